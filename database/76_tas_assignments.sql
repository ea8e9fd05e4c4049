-- Test engine: tests by module, target group and learner, a test's modules and the curricula of a module's tests.

DELIMITER //

-- The module's tests of the mode (tblModuleItems), by their order in the module (reversed unless sortAscending); with
-- fillUserCount userCount: the learners who ran the test in the module.
CREATE PROCEDURE sp_GetTasTestsByModule(IN p_module_id CHAR(36), IN p_testMode INT, IN p_sortAscending BOOLEAN, IN p_fillUserCount BOOLEAN)
BEGIN
  SELECT i.id, i.id AS test_id, i.version, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners, i.tag, t.mode,
    mi.module_id, mi.sortOrder, mi.availableFrom, mi.availableTo, mi.hidden, mi.manualStart, mi.showInAppointments,
    IF(p_fillUserCount, (SELECT COUNT(DISTINCT s.user_id) FROM tblTasTestSessions s WHERE s.test_id = i.id AND s.module_id = p_module_id), NULL) AS userCount
  FROM tblModuleItems mi JOIN tblTasTests t ON t.test_id = mi.item_id JOIN tblItems i ON i.id = mi.item_id AND i.isTempVersion = 0
  WHERE mi.module_id = p_module_id AND mi.isTempVersion = 0 AND t.mode = p_testMode AND i.deleted IS NULL
  ORDER BY CASE WHEN IFNULL(p_sortAscending, 1) THEN mi.sortOrder END ASC, mi.sortOrder DESC, i.title;
END //

-- The module's exams and exercises open to learners (not hidden), with the learner's finished runs, last session and
-- status (passed, pctQuestions of tblTasUserTestStatus).
CREATE PROCEDURE sp_GetExercisesExamsBySeminarAndUser(IN p_module_id CHAR(36), IN p_user_id INT, IN p_language_id INT)
BEGIN
  SELECT i.id, i.id AS test_id, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners, t.mode, t.maximumExecutions,
    mi.sortOrder, mi.availableFrom, mi.availableTo, mi.manualStart,
    (SELECT COUNT(*) FROM tblTasTestSessions s WHERE s.test_id = i.id AND s.user_id = p_user_id AND s.testSessionState = 4) AS executionCount,
    (SELECT s.id FROM tblTasTestSessions s WHERE s.test_id = i.id AND s.user_id = p_user_id ORDER BY s.created DESC LIMIT 1) AS lastTestSession_id,
    (SELECT s.testSessionState FROM tblTasTestSessions s WHERE s.test_id = i.id AND s.user_id = p_user_id ORDER BY s.created DESC LIMIT 1) AS lastTestSessionState,
    st.passed, st.pctQuestions
  FROM tblModuleItems mi JOIN tblTasTests t ON t.test_id = mi.item_id JOIN tblItems i ON i.id = mi.item_id AND i.isTempVersion = 0
    LEFT JOIN tblTasUserTestStatus st ON st.test_id = i.id AND st.user_id = p_user_id
  WHERE mi.module_id = p_module_id AND mi.isTempVersion = 0 AND mi.hidden = 0 AND t.mode IN (0, 1) AND i.deleted IS NULL
  ORDER BY mi.sortOrder, i.title;
END //

-- The tests offered to the target group (tblItemEduCatalogTargetGroups).
CREATE PROCEDURE sp_GetTasTestsByTargetGroup(IN p_targetGroupId INT)
BEGIN
  SELECT i.id, i.id AS test_id, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners, i.tag, t.mode
  FROM tblItemEduCatalogTargetGroups c JOIN tblTasTests t ON t.test_id = c.item_id JOIN tblItems i ON i.id = c.item_id AND i.isTempVersion = 0
  WHERE c.targetGroup_id = p_targetGroupId AND i.deleted IS NULL
  ORDER BY i.title;
END //

-- The tests assigned to the learner (vwTasUserAssignedTests), with his finished runs and status; unless
-- ignoreMaximumTestExecutions without those he has run as often as the test allows (maximumExecutions).
CREATE PROCEDURE sp_GetTestsByLearner(IN p_user_id INT, IN p_ignoreMaximumTestExecutions BOOLEAN)
BEGIN
  SELECT x.* FROM (
    SELECT i.id, i.id AS test_id, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners, i.tag, t.mode, t.maximumExecutions,
      (SELECT COUNT(*) FROM tblTasTestSessions s WHERE s.test_id = i.id AND s.user_id = p_user_id AND s.testSessionState = 4) AS executionCount,
      st.passed, st.pctQuestions
    FROM (SELECT DISTINCT a.test_id FROM vwTasUserAssignedTests a WHERE a.user_id = p_user_id) a
      JOIN tblTasTests t ON t.test_id = a.test_id JOIN tblItems i ON i.id = a.test_id AND i.isTempVersion = 0
      LEFT JOIN tblTasUserTestStatus st ON st.test_id = i.id AND st.user_id = p_user_id
    WHERE i.deleted IS NULL) x
  WHERE IFNULL(p_ignoreMaximumTestExecutions, 0) OR x.maximumExecutions IS NULL OR x.maximumExecutions <= 0 OR x.executionCount < x.maximumExecutions
  ORDER BY x.title;
END //

-- The modules the test is in, with its settings there; with test_table also the test's title and tag.
CREATE PROCEDURE sp_GetTasAssignedTestModules(IN p_test_id CHAR(36), IN p_test_table BOOLEAN)
BEGIN
  SELECT mi.module_id, m.title, IFNULL(m.titleForLearners, m.title) AS titleForLearners, m.isCurriculum, mi.item_id AS test_id,
    mi.sortOrder, mi.availableFrom, mi.availableTo, mi.hidden, mi.manualStart, mi.showInAppointments,
    IF(p_test_table, i.title, NULL) AS testTitle, IF(p_test_table, i.tag, NULL) AS testTag
  FROM tblModuleItems mi JOIN tblModules m ON m.id = mi.module_id AND m.isTempVersion = 0
    LEFT JOIN tblItems i ON i.id = mi.item_id AND i.isTempVersion = 0
  WHERE mi.item_id = p_test_id AND mi.isTempVersion = 0
  ORDER BY m.title;
END //

-- The curricula (tblTasTestEduOffers) that the module's tests are assigned to, with the test.
CREATE PROCEDURE sp_GetTasAssignedModuleEduOffers(IN p_module_id CHAR(36))
BEGIN
  SELECT e.eduOffer_id, e.test_id
  FROM tblModuleItems mi JOIN tblTasTestEduOffers e ON e.test_id = mi.item_id
  WHERE mi.module_id = p_module_id AND mi.isTempVersion = 0
  ORDER BY e.eduOffer_id, mi.sortOrder;
END //

DELIMITER ;
