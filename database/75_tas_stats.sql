-- Test engine: statistics of closed sessions (tblTasStatsTestSessions and the rows saved with them): a question's
-- answers and choices, its discrepancy (how those who answered it right did in the whole test against those who
-- answered it wrong), the questions of a test or category, the sessions of a user or target group, the learners'
-- status and activity in a test. Only committed statistics count.

-- The tests assigned to a user: directly (tblUserItemAssignments) or offered to a target group of the user
-- (tblItemEduCatalogTargetGroups; targetGroup_id NULL for a direct assignment).
CREATE VIEW vwTasUserAssignedTests AS
  SELECT a.user_id, a.item_id AS test_id, CAST(NULL AS SIGNED) AS targetGroup_id
  FROM tblUserItemAssignments a JOIN tblTasTests t ON t.test_id = a.item_id
  UNION
  SELECT g.user_id, c.item_id, c.targetGroup_id
  FROM tblItemEduCatalogTargetGroups c JOIN tblTargetGroupUsers g ON g.targetGroup_id = c.targetGroup_id
    JOIN tblTasTests t ON t.test_id = c.item_id
  WHERE (g.validFrom IS NULL OR g.validFrom <= NOW(3)) AND (g.validTo IS NULL OR g.validTo >= NOW(3));

-- Each committed session's answer to each question, with the session's result. The questions' statistics count the
-- visible sessions only (not those of exams that keep no statistical information).
CREATE VIEW vwTasStatsAnswers AS
  SELECT s.testsession_id, s.test_id, s.user_id, s.endDate, s.pctQuestions, s.passed, s.visible, q.question_id, q.correct, q.sortOrder
  FROM tblTasStatsTestSessions s JOIN tblTasStatsTestSessionQuestions q ON q.testsession_id = s.testsession_id
  WHERE s.committed = 1;

DELIMITER //

-- A question's answers in the sessions closed between dateFrom and dateTo (either may be NULL) that kept its choices:
-- how many sessions answered it, right and wrong, and how many chose its first to eighth answer (answerA_Count ...
-- answerH_Count).
CREATE PROCEDURE sp_GetTasStatsQuestionStatistic(IN p_question_id CHAR(36), IN p_dateFrom DATETIME(3), IN p_dateTo DATETIME(3))
BEGIN
  SELECT p_question_id AS question_id, COUNT(*) AS answered_Count, IFNULL(SUM(a.correct = 1), 0) AS correct_Count,
    IFNULL(SUM(a.correct <> 1), 0) AS incorrect_Count, IFNULL(SUM(c.a1), 0) AS answerA_Count, IFNULL(SUM(c.a2), 0) AS answerB_Count,
    IFNULL(SUM(c.a3), 0) AS answerC_Count, IFNULL(SUM(c.a4), 0) AS answerD_Count, IFNULL(SUM(c.a5), 0) AS answerE_Count,
    IFNULL(SUM(c.a6), 0) AS answerF_Count, IFNULL(SUM(c.a7), 0) AS answerG_Count, IFNULL(SUM(c.a8), 0) AS answerH_Count
  FROM vwTasStatsAnswers a
    JOIN (SELECT ch.testsession_id, MAX(ch.selected = 1 AND ch.answer_index = 1) AS a1, MAX(ch.selected = 1 AND ch.answer_index = 2) AS a2,
        MAX(ch.selected = 1 AND ch.answer_index = 3) AS a3, MAX(ch.selected = 1 AND ch.answer_index = 4) AS a4,
        MAX(ch.selected = 1 AND ch.answer_index = 5) AS a5, MAX(ch.selected = 1 AND ch.answer_index = 6) AS a6,
        MAX(ch.selected = 1 AND ch.answer_index = 7) AS a7, MAX(ch.selected = 1 AND ch.answer_index = 8) AS a8
      FROM tblTasStatsQuestionsChoice ch WHERE ch.question_id = p_question_id GROUP BY ch.testsession_id) c ON c.testsession_id = a.testsession_id
  WHERE a.question_id = p_question_id AND (p_dateFrom IS NULL OR a.endDate >= p_dateFrom) AND (p_dateTo IS NULL OR a.endDate <= p_dateTo);
END //

-- result: how often the answer part was chosen in the sessions closed between dateFrom and dateTo.
CREATE PROCEDURE sp_GetTasStatsAnswerPartSelectedCount(IN p_answer_partId CHAR(36), IN p_dateFrom DATETIME(3), IN p_dateTo DATETIME(3),
  OUT result INT)
BEGIN
  SELECT COUNT(*) INTO result FROM tblTasStatsQuestionsChoice ch
    JOIN tblTasStatsTestSessions s ON s.testsession_id = ch.testsession_id AND s.committed = 1
  WHERE ch.answerpart_id = p_answer_partId AND ch.selected = 1
    AND (p_dateFrom IS NULL OR s.endDate >= p_dateFrom) AND (p_dateTo IS NULL OR s.endDate <= p_dateTo);
END //

-- The discrepancy analysis of the questions in the temporary table tasDiscrepancyQuestions: per question how often it
-- was answered, right and wrong, its solution rate (percent), the average result (percent) of the sessions that
-- answered it right and of those that answered it wrong, and their difference (discrepancy; NULL while either side is
-- missing). A good question is answered right by those who do well in the whole test.
CREATE PROCEDURE sp_TasDiscrepancyAnalysis()
BEGIN
  SELECT q.question_id, tq.numberSuffix, tq.type AS questionType, tq.name_resource_id,
    COUNT(a.testsession_id) AS answeredCount, IFNULL(SUM(a.correct = 1), 0) AS correctCount, IFNULL(SUM(a.correct <> 1), 0) AS incorrectCount,
    CAST(100 * SUM(a.correct = 1) / COUNT(a.testsession_id) AS DECIMAL(9,4)) AS solutionRate,
    CAST(AVG(CASE WHEN a.correct = 1 THEN a.pctQuestions END) AS DECIMAL(9,4)) AS avgPctCorrect,
    CAST(AVG(CASE WHEN a.correct <> 1 THEN a.pctQuestions END) AS DECIMAL(9,4)) AS avgPctIncorrect,
    CAST(AVG(CASE WHEN a.correct = 1 THEN a.pctQuestions END) - AVG(CASE WHEN a.correct <> 1 THEN a.pctQuestions END) AS DECIMAL(9,4)) AS discrepancy
  FROM tasDiscrepancyQuestions q JOIN tblTasQuestions tq ON tq.id = q.question_id
    LEFT JOIN vwTasStatsAnswers a ON a.question_id = q.question_id AND a.visible = 1
  GROUP BY q.question_id, tq.numberSuffix, tq.type, tq.name_resource_id
  ORDER BY tq.numberSuffix;
END //

CREATE PROCEDURE sp_GetDiscrepancyAnalysisForQuestion(IN p_question_id CHAR(36))
BEGIN
  DROP TEMPORARY TABLE IF EXISTS tasDiscrepancyQuestions;
  CREATE TEMPORARY TABLE tasDiscrepancyQuestions (question_id CHAR(36) NOT NULL PRIMARY KEY);
  INSERT INTO tasDiscrepancyQuestions VALUES (p_question_id);
  CALL sp_TasDiscrepancyAnalysis();
  DROP TEMPORARY TABLE tasDiscrepancyQuestions;
END //

-- The analysis of each question in the category and the categories below it.
CREATE PROCEDURE sp_GetDiscrepancyAnalysisForQuestionCategory(IN p_questionCategory_id CHAR(36))
BEGIN
  DROP TEMPORARY TABLE IF EXISTS tasDiscrepancyQuestions;
  CREATE TEMPORARY TABLE tasDiscrepancyQuestions (question_id CHAR(36) NOT NULL PRIMARY KEY);
  INSERT IGNORE INTO tasDiscrepancyQuestions
    WITH RECURSIVE tree AS (SELECT p_questionCategory_id AS id UNION SELECT c.id FROM tblTasQuestionCategories c JOIN tree ON c.parent_id = tree.id)
    SELECT cq.question_id FROM tree JOIN tblTasQuestionCategoryQuestions cq ON cq.questionCategory_id = tree.id;
  CALL sp_TasDiscrepancyAnalysis();
  DROP TEMPORARY TABLE tasDiscrepancyQuestions;
END //

-- A user's closed sessions (the newest first, or the oldest with sortAscending), of visible statistics unless visible
-- is VisibleState.All (0). With assigned only those of tests assigned to the user (through targetGroup_id or one of
-- targetGroupIds where given); with test_id that test's. withoutExpired leaves out the sessions whose result has
-- expired (the test's certification span, overrideSpanMonths above 0, has run out since).
CREATE PROCEDURE sp_GetTasStatsTestSessionsAssignedToUser(IN p_user_id INT, IN p_assigned BOOLEAN, IN p_targetGroup_id INT,
  IN p_isAuthorizedForAllTgsContent BOOLEAN, IN p_test_id CHAR(36), IN p_sortAscending BOOLEAN, IN p_language_id INT,
  IN p_withoutExpired BOOLEAN, IN p_visible INT)
BEGIN
  DECLARE hasList BOOLEAN DEFAULT EXISTS (SELECT 1 FROM targetGroupIds);
  SELECT s.testsession_id, s.testsession_id AS id, s.test_id, s.test_version, s.user_id, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners,
    t.mode, s.passed, s.pctQuestions, s.endDate, ts.startDate, s.visible
  FROM tblTasStatsTestSessions s JOIN tblTasTests t ON t.test_id = s.test_id
    JOIN tblItems i ON i.id = s.test_id AND i.isTempVersion = 0
    LEFT JOIN tblTasTestSessions ts ON ts.id = s.testsession_id
  WHERE s.user_id = p_user_id AND s.committed = 1 AND (IFNULL(p_visible, 1) = 0 OR s.visible = 1)
    AND (p_test_id IS NULL OR s.test_id = p_test_id)
    AND (NOT IFNULL(p_withoutExpired, 0) OR IFNULL(i.overrideSpanMonths, 0) = 0 OR s.endDate + INTERVAL i.overrideSpanMonths MONTH >= NOW(3))
    AND (NOT IFNULL(p_assigned, 0) OR EXISTS (SELECT 1 FROM vwTasUserAssignedTests a WHERE a.user_id = s.user_id AND a.test_id = s.test_id
      AND (p_targetGroup_id IS NULL OR a.targetGroup_id = p_targetGroup_id)
      AND (NOT hasList OR a.targetGroup_id IN (SELECT l.value FROM targetGroupIds l))))
  ORDER BY CASE WHEN p_sortAscending THEN s.endDate END ASC, s.endDate DESC;
END //

-- The learners' status in the tests of the mandator (tblTasUserTestStatus: the last result), filtered by user, test,
-- target groups and organisation units (the learner in one of them where the list has any); with assigned also the
-- tests assigned to a learner that he has no status in yet (passed and testsession_id NULL).
CREATE PROCEDURE sp_GetUserTestStatus(IN p_current_user_id INT, IN p_mandator_id CHAR(36), IN p_user_id INT, IN p_test_id CHAR(36),
  IN p_childManagersOnly BOOLEAN, IN p_isAuthorizedForAllTgsContent BOOLEAN, IN p_assigned BOOLEAN)
BEGIN
  DECLARE hasTargetGroups BOOLEAN DEFAULT EXISTS (SELECT 1 FROM targetGroupIds);
  DECLARE hasOrgUnits BOOLEAN DEFAULT EXISTS (SELECT 1 FROM orgUnitIds);
  SELECT p.user_id, u.descUserCn AS logon, u.firstname, u.lastname, fn_UserName(p.user_id) AS userName, p.test_id, i.title,
    IFNULL(i.titleForLearners, i.title) AS titleForLearners, st.testsession_id, st.passed, st.pctQuestions, st.modified,
    (SELECT COUNT(*) FROM tblTasTestSessions s WHERE s.user_id = p.user_id AND s.test_id = p.test_id AND s.testSessionState = 4) AS executionCount
  FROM (SELECT x.user_id, x.test_id FROM tblTasUserTestStatus x
        UNION SELECT a.user_id, a.test_id FROM vwTasUserAssignedTests a WHERE IFNULL(p_assigned, 0)) p
    JOIN tblUsers u ON u.user_id = p.user_id
    JOIN tblItems i ON i.id = p.test_id AND i.isTempVersion = 0
    LEFT JOIN tblTasUserTestStatus st ON st.user_id = p.user_id AND st.test_id = p.test_id
  WHERE (p_mandator_id IS NULL OR i.mandator_id = p_mandator_id) AND (p_user_id IS NULL OR p.user_id = p_user_id)
    AND (p_test_id IS NULL OR p.test_id = p_test_id) AND u.deleted IS NULL
    AND (NOT hasTargetGroups OR EXISTS (SELECT 1 FROM tblTargetGroupUsers g JOIN targetGroupIds l ON l.value = g.targetGroup_id WHERE g.user_id = p.user_id))
    AND (NOT hasOrgUnits OR EXISTS (SELECT 1 FROM tblUserOrganisationUnits uo JOIN orgUnitIds o ON o.value = uo.organisationUnit_id
      WHERE uo.user_id = p.user_id))
  ORDER BY u.lastname, u.firstname, p.user_id, i.title;
END //

-- Per question of the visible sessions of the test (or of the one session, visible or not; of the user's sessions
-- where given): how often it was answered, right and wrong, and its solution rate (percent); with addQuestionInfo also
-- its number, type and name resource. By the order the questions were asked in (reversed unless sortAscending).
CREATE PROCEDURE sp_GetTasStatsTestSessionQuestionStatisticsByTest(IN p_test_id CHAR(36), IN p_user_id INT, IN p_testSession_id CHAR(36),
  IN p_sortAscending BOOLEAN, IN p_addQuestionInfo BOOLEAN)
BEGIN
  SELECT a.question_id, COUNT(*) AS answeredCount, SUM(a.correct = 1) AS correctCount, SUM(a.correct <> 1) AS incorrectCount,
    CAST(100 * SUM(a.correct = 1) / COUNT(*) AS DECIMAL(9,4)) AS solutionRate,
    IF(p_addQuestionInfo, q.numberSuffix, NULL) AS numberSuffix, IF(p_addQuestionInfo, q.type, NULL) AS questionType,
    IF(p_addQuestionInfo, q.name_resource_id, NULL) AS name_resource_id
  FROM vwTasStatsAnswers a JOIN tblTasQuestions q ON q.id = a.question_id
  WHERE (p_test_id IS NULL OR a.test_id = p_test_id) AND (p_testSession_id IS NULL OR a.testsession_id = p_testSession_id)
    AND (p_user_id IS NULL OR a.user_id = p_user_id) AND (a.visible = 1 OR p_testSession_id IS NOT NULL)
  GROUP BY a.question_id, q.numberSuffix, q.type, q.name_resource_id
  ORDER BY CASE WHEN p_sortAscending THEN MIN(a.sortOrder) END ASC, MIN(a.sortOrder) DESC;
END //

-- Per test of testIDs (every test where the list is not sent or empty) and question: how often it was answered, right
-- and wrong, and its solution rate, by the learners in one of targetGroupIDs and orgUnitIDs (where those are given).
CREATE PROCEDURE sp_GetTasStatsTestSessionQuestionStatistics(IN p_current_user_id INT, IN p_childManagersOnly BOOLEAN)
BEGIN
  DECLARE hasTests, hasTargetGroups, hasOrgUnits BOOLEAN;
  CREATE TEMPORARY TABLE IF NOT EXISTS testIDs LIKE typeGuidList;
  CREATE TEMPORARY TABLE IF NOT EXISTS targetGroupIDs LIKE typeIntList;
  CREATE TEMPORARY TABLE IF NOT EXISTS orgUnitIDs LIKE typeGuidList;
  SET hasTests = EXISTS (SELECT 1 FROM testIDs), hasTargetGroups = EXISTS (SELECT 1 FROM targetGroupIDs),
    hasOrgUnits = EXISTS (SELECT 1 FROM orgUnitIDs);
  SELECT a.test_id, i.title, a.question_id, q.numberSuffix, q.type AS questionType, COUNT(*) AS answeredCount,
    SUM(a.correct = 1) AS correctCount, SUM(a.correct <> 1) AS incorrectCount,
    CAST(100 * SUM(a.correct = 1) / COUNT(*) AS DECIMAL(9,4)) AS solutionRate
  FROM vwTasStatsAnswers a JOIN tblTasQuestions q ON q.id = a.question_id
    JOIN tblItems i ON i.id = a.test_id AND i.isTempVersion = 0
  WHERE a.visible = 1 AND (NOT hasTests OR a.test_id IN (SELECT t.value FROM testIDs t))
    AND (NOT hasTargetGroups OR EXISTS (SELECT 1 FROM tblTargetGroupUsers g JOIN targetGroupIDs l ON l.value = g.targetGroup_id
      WHERE g.user_id = a.user_id))
    AND (NOT hasOrgUnits OR EXISTS (SELECT 1 FROM tblUserOrganisationUnits uo JOIN orgUnitIDs o ON o.value = uo.organisationUnit_id
      WHERE uo.user_id = a.user_id))
  GROUP BY a.test_id, i.title, a.question_id, q.numberSuffix, q.type
  ORDER BY i.title, a.test_id, MIN(a.sortOrder);
END //

-- The closed sessions' statistics (of the one session where given), with the test's title and the learner's name.
CREATE PROCEDURE sp_GetTasStatsTestSessions(IN p_testSession_id CHAR(36), IN p_language_id INT)
BEGIN
  SELECT s.testsession_id, s.testsession_id AS id, s.test_id, s.test_version, s.user_id, fn_UserName(s.user_id) AS userName, i.title,
    IFNULL(i.titleForLearners, i.title) AS titleForLearners, s.passed, s.pctQuestions, s.endDate, s.visible, s.committed
  FROM tblTasStatsTestSessions s LEFT JOIN tblItems i ON i.id = s.test_id AND i.isTempVersion = 0
  WHERE p_testSession_id IS NULL OR s.testsession_id = p_testSession_id
  ORDER BY s.endDate DESC;
END //

-- Removes a session's statistics with the learning recommendations kept with them and, where they were visible, takes
-- its answers off the question counters.
CREATE PROCEDURE sp_DeleteTasStatsTestSessionPhysical(IN p_testSession_id CHAR(36))
BEGIN
  UPDATE tblTasStatsQuestions sq JOIN tblTasStatsTestSessionQuestions q ON q.question_id = sq.question_id AND q.testsession_id = p_testSession_id
    JOIN tblTasStatsTestSessions s ON s.testsession_id = q.testsession_id AND s.visible = 1
  SET sq.correct = GREATEST(sq.correct - (q.correct = 1), 0), sq.incorrect = GREATEST(sq.incorrect - (q.correct <> 1), 0);
  DELETE FROM tblTasTestSessionLearningRecommendations WHERE testSession_id = p_testSession_id;
  DELETE FROM tblTasStatsQuestionsChoice WHERE testsession_id = p_testSession_id;
  DELETE FROM tblTasStatsTestSessionQuestions WHERE testsession_id = p_testSession_id;
  DELETE FROM tblTasStatsTestSessions WHERE testsession_id = p_testSession_id;
END //

-- The users of a module: those assigned to it and those who ran a test in it.
CREATE PROCEDURE sp_GetUsersByModule(IN p_module_id CHAR(36))
BEGIN
  SELECT u.user_id, u.descUserCn AS logon, u.firstname, u.lastname, u.email, u.Language_ID
  FROM tblUsers u
  WHERE u.deleted IS NULL AND (EXISTS (SELECT 1 FROM tblUserItemAssignments a WHERE a.user_id = u.user_id AND a.item_id = p_module_id)
    OR EXISTS (SELECT 1 FROM tblTasTestSessions s WHERE s.user_id = u.user_id AND s.module_id = p_module_id))
  ORDER BY u.lastname, u.firstname, u.user_id;
END //

-- The closed sessions of the learners in the target group (targetGroup_id, or one of targetGroupIds) and organisation
-- units (where given), of the mandator's tests (the one test where given), closed between start and end; with assigned
-- only of tests assigned to the learner; with visible set only the visible (or, false, the hidden) ones.
CREATE PROCEDURE sp_GetTasStatsTestSessionsAssignedToTargetGroup(IN p_current_user_id INT, IN p_mandator_id CHAR(36), IN p_targetGroup_id INT,
  IN p_test_id CHAR(36), IN p_start DATETIME(3), IN p_end DATETIME(3), IN p_assigned BOOLEAN, IN p_sortAscending BOOLEAN,
  IN p_childManagersOnly BOOLEAN, IN p_isAuthorizedForAllTgsContent BOOLEAN, IN p_visible BOOLEAN)
BEGIN
  DECLARE hasTargetGroups BOOLEAN DEFAULT EXISTS (SELECT 1 FROM targetGroupIds);
  DECLARE hasOrgUnits BOOLEAN DEFAULT EXISTS (SELECT 1 FROM orgUnitIds);
  SELECT s.testsession_id, s.testsession_id AS id, s.test_id, s.user_id, u.descUserCn AS logon, u.firstname, u.lastname, i.title,
    s.passed, s.pctQuestions, s.endDate, s.visible
  FROM tblTasStatsTestSessions s JOIN tblItems i ON i.id = s.test_id AND i.isTempVersion = 0 JOIN tblUsers u ON u.user_id = s.user_id
  WHERE s.committed = 1 AND (p_mandator_id IS NULL OR i.mandator_id = p_mandator_id) AND (p_test_id IS NULL OR s.test_id = p_test_id)
    AND (p_targetGroup_id IS NULL OR EXISTS (SELECT 1 FROM tblTargetGroupUsers g WHERE g.targetGroup_id = p_targetGroup_id AND g.user_id = s.user_id))
    AND (NOT hasTargetGroups OR EXISTS (SELECT 1 FROM tblTargetGroupUsers g JOIN targetGroupIds l ON l.value = g.targetGroup_id WHERE g.user_id = s.user_id))
    AND (NOT hasOrgUnits OR EXISTS (SELECT 1 FROM tblUserOrganisationUnits uo JOIN orgUnitIds o ON o.value = uo.organisationUnit_id
      WHERE uo.user_id = s.user_id))
    AND (p_start IS NULL OR s.endDate >= p_start) AND (p_end IS NULL OR s.endDate <= p_end)
    AND (p_visible IS NULL OR s.visible = p_visible)
    AND (NOT IFNULL(p_assigned, 0) OR EXISTS (SELECT 1 FROM vwTasUserAssignedTests a WHERE a.user_id = s.user_id AND a.test_id = s.test_id))
  ORDER BY CASE WHEN p_sortAscending THEN s.endDate END ASC, s.endDate DESC;
END //

-- One page (cursorPos: the first row, from 1; recordsPerPage NULL: all) of the learners who ran the test, found by
-- their names (pattern1 in the first or last name, pattern2 in the other), division and office, in the target groups
-- and organisation units where given: their sessions, finished ones, first start, last end and last result.
-- recordsInDatabase: all learners found. sortField: logon, firstname, lastname, division, office, sessionCount,
-- lastEndDate or pctQuestions (then, and else, by name). The counts are computed in the last SELECT, so that they go
-- back as int as on SQL Server (not as the temporary table's bigint and decimal).
CREATE PROCEDURE sp_GetUserTestActivity(IN p_current_user_id INT, IN p_test_id CHAR(36), IN p_pattern1 VARCHAR(400), IN p_pattern2 VARCHAR(400),
  IN p_cursorPos INT, IN p_recordsPerPage INT, INOUT recordsInDatabase INT, IN p_childManagersOnly BOOLEAN,
  IN p_isAuthorizedForAllTgsContent BOOLEAN, IN p_division VARCHAR(400), IN p_office VARCHAR(400), IN p_sortField VARCHAR(100),
  IN p_isSortDescending BOOLEAN)
BEGIN
  DECLARE hasTargetGroups BOOLEAN DEFAULT EXISTS (SELECT 1 FROM targetGroupIds);
  DECLARE hasOrgUnits BOOLEAN DEFAULT EXISTS (SELECT 1 FROM orgUnitIds);
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(p_cursorPos, 1), 1) - 1;
  DECLARE takeRows INT DEFAULT IFNULL(p_recordsPerPage, 2147483647);
  DROP TEMPORARY TABLE IF EXISTS tasUserTestActivity;
  CREATE TEMPORARY TABLE tasUserTestActivity AS
    SELECT u.user_id, u.descUserCn AS logon, u.firstname, u.lastname, u.division, u.office,
      COUNT(*) AS sessionCount, SUM(s.testSessionState = 4) AS finishedCount, MIN(s.startDate) AS firstStartDate, MAX(s.endDate) AS lastEndDate,
      st.passed, st.pctQuestions
    FROM tblTasTestSessions s JOIN tblUsers u ON u.user_id = s.user_id
      LEFT JOIN tblTasUserTestStatus st ON st.user_id = s.user_id AND st.test_id = s.test_id
    WHERE s.test_id = p_test_id AND u.deleted IS NULL
      AND (p_pattern1 IS NULL OR u.firstname LIKE fn_LikePattern(p_pattern1) OR u.lastname LIKE fn_LikePattern(p_pattern1) OR u.descUserCn LIKE fn_LikePattern(p_pattern1))
      AND (p_pattern2 IS NULL OR u.firstname LIKE fn_LikePattern(p_pattern2) OR u.lastname LIKE fn_LikePattern(p_pattern2))
      AND (p_division IS NULL OR u.division LIKE fn_LikePattern(p_division)) AND (p_office IS NULL OR u.office LIKE fn_LikePattern(p_office))
      AND (NOT hasTargetGroups OR EXISTS (SELECT 1 FROM tblTargetGroupUsers g JOIN targetGroupIds l ON l.value = g.targetGroup_id WHERE g.user_id = u.user_id))
      AND (NOT hasOrgUnits OR EXISTS (SELECT 1 FROM tblUserOrganisationUnits uo JOIN orgUnitIds o ON o.value = uo.organisationUnit_id
        WHERE uo.user_id = u.user_id))
    GROUP BY u.user_id, u.descUserCn, u.firstname, u.lastname, u.division, u.office, st.passed, st.pctQuestions;
  SELECT COUNT(*) INTO recordsInDatabase FROM tasUserTestActivity;
  SELECT a.user_id, a.logon, a.firstname, a.lastname, a.division, a.office, a.sessionCount + 0 AS sessionCount, a.finishedCount + 0 AS finishedCount,
    a.firstStartDate, a.lastEndDate, a.passed, a.pctQuestions
  FROM tasUserTestActivity a
  ORDER BY
    CASE WHEN NOT IFNULL(p_isSortDescending, 0) THEN CASE p_sortField WHEN 'logon' THEN a.logon WHEN 'firstname' THEN a.firstname
      WHEN 'division' THEN a.division WHEN 'office' THEN a.office WHEN 'lastname' THEN a.lastname END END ASC,
    CASE WHEN IFNULL(p_isSortDescending, 0) THEN CASE p_sortField WHEN 'logon' THEN a.logon WHEN 'firstname' THEN a.firstname
      WHEN 'division' THEN a.division WHEN 'office' THEN a.office WHEN 'lastname' THEN a.lastname END END DESC,
    CASE WHEN NOT IFNULL(p_isSortDescending, 0) THEN CASE p_sortField WHEN 'sessionCount' THEN a.sessionCount WHEN 'pctQuestions' THEN a.pctQuestions END END ASC,
    CASE WHEN IFNULL(p_isSortDescending, 0) THEN CASE p_sortField WHEN 'sessionCount' THEN a.sessionCount WHEN 'pctQuestions' THEN a.pctQuestions END END DESC,
    CASE WHEN NOT IFNULL(p_isSortDescending, 0) AND p_sortField = 'lastEndDate' THEN a.lastEndDate END ASC,
    CASE WHEN IFNULL(p_isSortDescending, 0) AND p_sortField = 'lastEndDate' THEN a.lastEndDate END DESC,
    a.lastname, a.firstname, a.user_id
  LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE tasUserTestActivity;
END //

-- Per question of the category and the categories below it: how often it was answered in the sessions closed between
-- dateFrom and dateTo, right and wrong, and its solution rate (percent).
CREATE PROCEDURE sp_GetQuestionCategoryStatistics(IN p_questionCategory_id CHAR(36), IN p_dateFrom DATETIME(3), IN p_dateTo DATETIME(3))
BEGIN
  WITH RECURSIVE tree AS (SELECT p_questionCategory_id AS id UNION SELECT c.id FROM tblTasQuestionCategories c JOIN tree ON c.parent_id = tree.id)
  SELECT q.id AS question_id, q.numberSuffix, q.type AS questionType, q.name_resource_id, COUNT(a.testsession_id) AS answeredCount,
    IFNULL(SUM(a.correct = 1), 0) AS correctCount, IFNULL(SUM(a.correct <> 1), 0) AS incorrectCount,
    CAST(100 * SUM(a.correct = 1) / COUNT(a.testsession_id) AS DECIMAL(9,4)) AS solutionRate
  FROM (SELECT DISTINCT cq.question_id FROM tree JOIN tblTasQuestionCategoryQuestions cq ON cq.questionCategory_id = tree.id) x
    JOIN tblTasQuestions q ON q.id = x.question_id
    LEFT JOIN vwTasStatsAnswers a ON a.question_id = q.id AND a.visible = 1 AND (p_dateFrom IS NULL OR a.endDate >= p_dateFrom) AND (p_dateTo IS NULL OR a.endDate <= p_dateTo)
  WHERE q.deleted IS NULL
  GROUP BY q.id, q.numberSuffix, q.type, q.name_resource_id
  ORDER BY q.numberSuffix;
END //

-- The questions of the type in the category and the categories below it that were answered in a session closed
-- between dateFrom and dateTo.
CREATE PROCEDURE sp_GetTasStatsQuestionsIdsByType(IN p_questionCategory_id CHAR(36), IN p_questionType INT, IN p_dateFrom DATETIME(3),
  IN p_dateTo DATETIME(3))
BEGIN
  WITH RECURSIVE tree AS (SELECT p_questionCategory_id AS id UNION SELECT c.id FROM tblTasQuestionCategories c JOIN tree ON c.parent_id = tree.id)
  SELECT DISTINCT q.id AS question_id, q.numberSuffix
  FROM tree JOIN tblTasQuestionCategoryQuestions cq ON cq.questionCategory_id = tree.id JOIN tblTasQuestions q ON q.id = cq.question_id
  WHERE q.type = p_questionType AND EXISTS (SELECT 1 FROM vwTasStatsAnswers a WHERE a.question_id = q.id AND a.visible = 1
    AND (p_dateFrom IS NULL OR a.endDate >= p_dateFrom) AND (p_dateTo IS NULL OR a.endDate <= p_dateTo))
  ORDER BY q.numberSuffix;
END //

DELIMITER ;
