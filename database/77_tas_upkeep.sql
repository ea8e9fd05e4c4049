-- Test engine: session upkeep (group tests moved on, unused and old open sessions, sessions whose statistics are
-- missing) and the learning recommendations of closed sessions.

-- The learning targets (question categories of type 3) holding a question that a session of a test generating
-- learning recommendations left unanswered or answered wrong, each with its recommendations (wbt_id and sco_id NULL
-- where it has none). Kept when the session's statistics are committed (sp_CommitTestStats) and renewed by
-- sp_UpdateTestSessonLearningRecommendations.
CREATE TABLE tblTasTestSessionLearningRecommendations (
  testSession_id CHAR(36) NOT NULL,
  questionCategory_id CHAR(36) NOT NULL,
  wbt_id CHAR(36) NULL,
  sco_id VARCHAR(400) NULL,
  sort INT NOT NULL DEFAULT 0,
  KEY (testSession_id)
);

DELIMITER //

-- Group tests ------------------------------------------------------------------------------------------------------

-- Moves the open sessions of the group test in the module on to the test part testelement_id (the state the trainer
-- set is kept in tblTasGroupTestStates; the first question of the part).
CREATE PROCEDURE sp_ApplyTasProceedTestSessions(IN p_module_id CHAR(36), IN p_test_id CHAR(36), IN p_testelement_id CHAR(36))
proc: BEGIN
  DECLARE partIndex INT;
  SELECT COUNT(*) INTO partIndex FROM tblTasTestParts p JOIN tblTasTestParts e ON e.id = p_testelement_id AND e.test_id = p.test_id
  WHERE p.test_id = p_test_id AND p.sort < e.sort;
  IF NOT EXISTS (SELECT 1 FROM tblTasTestParts WHERE id = p_testelement_id AND test_id = p_test_id) THEN
    LEAVE proc;
  END IF;
  INSERT INTO tblTasGroupTestStates (test_id, module_id, testSessionState, testPartIndex, questionIndex)
  VALUES (p_test_id, p_module_id, 2, partIndex, 0)
  ON DUPLICATE KEY UPDATE testSessionState = 2, testPartIndex = partIndex, questionIndex = 0;
  UPDATE tblTasTestSessions SET testPartIndex = partIndex, testSessionState = 2, lastPing = NOW(3)
  WHERE test_id = p_test_id AND module_id = p_module_id AND testSessionState <> 4;
END //

-- The open sessions of the group test in the module.
CREATE PROCEDURE sp_GetGroupTestsActiveTestSessions(IN p_module_id CHAR(36), IN p_test_id CHAR(36))
BEGIN
  SELECT s.id, s.user_id, s.testSessionState FROM tblTasTestSessions s
  WHERE s.test_id = p_test_id AND s.module_id = p_module_id AND s.testSessionState <> 4
  ORDER BY s.created;
END //

-- Unused and old sessions -------------------------------------------------------------------------------------------

-- Deletes the sessions made before today that were never started (still Ready, no question answered);
-- RETURN_VALUE: how many.
CREATE PROCEDURE sp_DeleteUnusedTestSessionsPhysical(OUT RETURN_VALUE INT)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS tasUnusedSessions;
  CREATE TEMPORARY TABLE tasUnusedSessions AS
    SELECT s.id FROM tblTasTestSessions s
    WHERE s.testSessionState IN (0, 1) AND s.created < CURDATE()
      AND NOT EXISTS (SELECT 1 FROM tblTasTestSessionQuestions q WHERE q.testSession_id = s.id AND q.answeredCount > 0);
  DELETE q FROM tblTasTestSessionQuestions q JOIN tasUnusedSessions u ON u.id = q.testSession_id;
  DELETE s FROM tblTasTestSessions s JOIN tasUnusedSessions u ON u.id = s.id;
  SET RETURN_VALUE = ROW_COUNT();
  DROP TEMPORARY TABLE tasUnusedSessions;
END //

-- The sessions not finished whose last sign of life (last ping, else start, else creation) is more than ageDays old.
CREATE PROCEDURE sp_GetOldOpenTestSessions(IN p_ageDays INT)
BEGIN
  SELECT s.id, s.test_id, s.module_id, s.user_id, s.testSessionState, s.startDate, s.lastPing FROM tblTasTestSessions s
  WHERE s.testSessionState <> 4 AND COALESCE(s.lastPing, s.startDate, s.created) < NOW(3) - INTERVAL IFNULL(p_ageDays, 0) DAY
  ORDER BY s.created;
END //

-- Missing statistics ------------------------------------------------------------------------------------------------

-- The finished sessions (of the mandator's tests where given) that have no statistics.
CREATE PROCEDURE sp_GetClosedTestSessionsWithoutStats(IN p_mandatorId CHAR(36))
BEGIN
  SELECT s.id, s.test_id, s.user_id, s.endDate FROM tblTasTestSessions s JOIN tblTasTests t ON t.test_id = s.test_id
  WHERE s.testSessionState = 4 AND (p_mandatorId IS NULL OR t.mandator_id = p_mandatorId)
    AND NOT EXISTS (SELECT 1 FROM tblTasStatsTestSessions st WHERE st.testsession_id = s.id)
  ORDER BY s.endDate;
END //

-- The sessions (of the mandator's tests where given) whose statistics have no question rows.
CREATE PROCEDURE sp_GetStatsTestSessionsWithMissingQuestionStats(IN p_mandatorId CHAR(36))
BEGIN
  SELECT st.testsession_id AS id, st.testsession_id, st.test_id, st.user_id, st.endDate
  FROM tblTasStatsTestSessions st JOIN tblTasTests t ON t.test_id = st.test_id
    JOIN tblTasTestSessions s ON s.id = st.testsession_id
  WHERE (p_mandatorId IS NULL OR t.mandator_id = p_mandatorId)
    AND NOT EXISTS (SELECT 1 FROM tblTasStatsTestSessionQuestions q WHERE q.testsession_id = st.testsession_id)
  ORDER BY st.endDate;
END //

-- Learning recommendations ------------------------------------------------------------------------------------------

-- Keeps the session's learning targets and recommendations (see tblTasTestSessionLearningRecommendations).
CREATE PROCEDURE sp_TasFillTestSessionLearningRecommendations(IN p_testSession_id CHAR(36))
BEGIN
  DELETE FROM tblTasTestSessionLearningRecommendations WHERE testSession_id = p_testSession_id;
  INSERT INTO tblTasTestSessionLearningRecommendations (testSession_id, questionCategory_id, wbt_id, sco_id, sort)
  SELECT DISTINCT s.id, c.id, r.wbt_id, r.sco_id, IFNULL(r.sort, 0)
  FROM tblTasTestSessions s JOIN tblTasTests t ON t.test_id = s.test_id AND t.generateLearnwayRecommendations = 1
    JOIN tblTasTestSessionQuestions q ON q.testSession_id = s.id AND q.answeredCorrectly <> 1
    JOIN tblTasQuestionCategoryQuestions cq ON cq.question_id = q.question_id
    JOIN tblTasQuestionCategories c ON c.id = cq.questionCategory_id AND c.categoryType = 3
    LEFT JOIN tblTasLearningRecommendations r ON r.questionCategory_id = c.id
  WHERE s.id = p_testSession_id;
END //

-- Renews the learning recommendations of the mandator's closed sessions (with statistics) from their answers and the
-- learning targets' recommendations as they are now; RETURN_VALUE: the sessions that have any.
CREATE PROCEDURE sp_UpdateTestSessonLearningRecommendations(IN p_mandatorId CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  DECLARE done BOOLEAN DEFAULT 0;
  DECLARE sessionId CHAR(36);
  DECLARE sessions CURSOR FOR SELECT st.testsession_id FROM tblTasStatsTestSessions st JOIN tblTasTests t ON t.test_id = st.test_id
    WHERE t.mandator_id = p_mandatorId;
  DECLARE CONTINUE HANDLER FOR NOT FOUND SET done = 1;
  OPEN sessions;
  sessionLoop: LOOP
    FETCH sessions INTO sessionId;
    IF done THEN
      LEAVE sessionLoop;
    END IF;
    CALL sp_TasFillTestSessionLearningRecommendations(sessionId);
  END LOOP;
  CLOSE sessions;
  SELECT COUNT(DISTINCT r.testSession_id) INTO RETURN_VALUE FROM tblTasTestSessionLearningRecommendations r
    JOIN tblTasStatsTestSessions st ON st.testsession_id = r.testSession_id JOIN tblTasTests t ON t.test_id = st.test_id
  WHERE t.mandator_id = p_mandatorId;
END //

-- The session's recommendations (wbt and sco), whether the learner (the given one, else the session's) passed the wbt
-- and whether it is locked for him.
CREATE PROCEDURE sp_GetLearningRecommendationsByTestSession(IN p_testSession_id CHAR(36), IN p_user_id INT)
BEGIN
  SELECT r.wbt_id AS wbt_Id, r.sco_id AS sco_Id, r.questionCategory_id,
    IF(EXISTS (SELECT 1 FROM tblUserItemStatus us WHERE us.user_id = IFNULL(p_user_id, s.user_id) AND us.item_id = r.wbt_id
      AND us.progressState = 4 AND us.preDeleted IS NULL), 1, 0) AS passed,
    IF(EXISTS (SELECT 1 FROM tblUserItemLocks l WHERE l.user_id = IFNULL(p_user_id, s.user_id) AND l.item_id = r.wbt_id), 1, 0) AS isModuleItemBlocked
  FROM tblTasTestSessionLearningRecommendations r JOIN tblTasTestSessions s ON s.id = r.testSession_id
  WHERE r.testSession_id = p_testSession_id AND r.wbt_id IS NOT NULL
  ORDER BY r.questionCategory_id, r.sort;
END //

CREATE PROCEDURE sp_GetLearningTargetIdsByTestSession(IN p_testSession_id CHAR(36))
BEGIN
  SELECT DISTINCT r.questionCategory_id FROM tblTasTestSessionLearningRecommendations r WHERE r.testSession_id = p_testSession_id;
END //

-- The recommendations of the learning targets holding a question the test's pools draw on.
CREATE PROCEDURE sp_GetLearningRecommendationsByTest(IN p_test_id CHAR(36))
BEGIN
  WITH RECURSIVE tree AS (
    SELECT b.basepool_id AS id FROM tblTasTestParts tp JOIN tblTasQuestionBlocks b ON b.testpart_id = tp.id WHERE tp.test_id = p_test_id
    UNION
    SELECT c.id FROM tblTasQuestionPools c JOIN tree ON c.parent_id = tree.id),
  questions AS (
    SELECT pq.question_id FROM tree JOIN tblTasQuestionPoolQuestions pq ON pq.questionPool_id = tree.id
    UNION
    SELECT cq.question_id FROM tree JOIN tblTasQuestionPools p ON p.id = tree.id JOIN tblTasQuestionCategoryQuestions cq ON cq.questionCategory_id = p.questionCategory_id)
  SELECT DISTINCT r.wbt_id AS wbt_Id, r.sco_id AS sco_Id, r.questionCategory_id, r.sort
  FROM questions q JOIN tblTasQuestionCategoryQuestions cq ON cq.question_id = q.question_id
    JOIN tblTasQuestionCategories c ON c.id = cq.questionCategory_id AND c.categoryType = 3
    JOIN tblTasLearningRecommendations r ON r.questionCategory_id = c.id
  ORDER BY r.questionCategory_id, r.sort;
END //

-- RETURN_VALUE 1 when the learner's last closed session of the test (with all: any of them) has learning
-- recommendations, else 0.
CREATE PROCEDURE fn_ExistLRforUser(IN p_test_id CHAR(36), IN p_user_id INT, IN p_all BOOLEAN, OUT RETURN_VALUE INT)
BEGIN
  SET RETURN_VALUE = IF(EXISTS (SELECT 1 FROM tblTasTestSessionLearningRecommendations r
    WHERE r.wbt_id IS NOT NULL AND r.testSession_id IN (
      SELECT st.testsession_id FROM tblTasStatsTestSessions st WHERE st.test_id = p_test_id AND st.user_id = p_user_id
        AND (IFNULL(p_all, 0) OR st.endDate = (SELECT MAX(x.endDate) FROM tblTasStatsTestSessions x WHERE x.test_id = p_test_id AND x.user_id = p_user_id)))), 1, 0);
END //

-- The tests whose last closed session of the learner left learning recommendations (without those he passed where
-- excludePassedTests), the newest first, at most recordsPerPage: status 2 (StatusLevel.Success) when he passed every
-- recommended wbt, 1 (InfoMedium) when he began one, else 0; startDate and endDate of the session.
CREATE PROCEDURE sp_GetLearningRecommendationsByUser(IN p_user_id INT, IN p_language_id INT, IN p_recordsPerPage INT, IN p_excludePassedTests INT)
BEGIN
  DECLARE takeRows INT DEFAULT IFNULL(p_recordsPerPage, 2147483647);
  SELECT st.test_id, st.testsession_id, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners, s.startDate, st.endDate, st.passed,
    CASE WHEN NOT EXISTS (SELECT 1 FROM tblTasTestSessionLearningRecommendations r WHERE r.testSession_id = st.testsession_id AND r.wbt_id IS NOT NULL
        AND NOT EXISTS (SELECT 1 FROM tblUserItemStatus us WHERE us.user_id = p_user_id AND us.item_id = r.wbt_id AND us.progressState = 4 AND us.preDeleted IS NULL)) THEN 2
      WHEN EXISTS (SELECT 1 FROM tblTasTestSessionLearningRecommendations r JOIN tblUserItemStatus us ON us.item_id = r.wbt_id AND us.user_id = p_user_id
        AND us.preDeleted IS NULL WHERE r.testSession_id = st.testsession_id) THEN 1
      ELSE 0 END AS status
  FROM tblTasStatsTestSessions st JOIN tblItems i ON i.id = st.test_id AND i.isTempVersion = 0
    LEFT JOIN tblTasTestSessions s ON s.id = st.testsession_id
  WHERE st.user_id = p_user_id AND i.deleted IS NULL
    AND st.endDate = (SELECT MAX(x.endDate) FROM tblTasStatsTestSessions x WHERE x.test_id = st.test_id AND x.user_id = p_user_id)
    AND EXISTS (SELECT 1 FROM tblTasTestSessionLearningRecommendations r WHERE r.testSession_id = st.testsession_id AND r.wbt_id IS NOT NULL)
    AND NOT (IFNULL(p_excludePassedTests, 0) = 1 AND EXISTS (SELECT 1 FROM tblTasUserTestStatus ut WHERE ut.user_id = p_user_id
      AND ut.test_id = st.test_id AND ut.passed = 1))
  ORDER BY st.endDate DESC
  LIMIT takeRows;
END //

DELIMITER ;
