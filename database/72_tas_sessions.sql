-- Test engine: test sessions (a learner's run through a test, kept as XML), their questions with the answers given,
-- the statistics saved when a session is closed, the learner's status in a test and the state of group tests.

-- testSessionState: TestSession.TestSessionState (4 finished).
CREATE TABLE tblTasTestSessions (
  id CHAR(36) NOT NULL PRIMARY KEY,
  test_id CHAR(36) NOT NULL,
  test_version INT NULL,
  module_id CHAR(36) NULL,
  eduOffer_id CHAR(36) NULL,
  user_id INT NULL,
  testSessionState INT NOT NULL DEFAULT 0,
  testPartIndex INT NULL,
  lastPing DATETIME(3) NULL,
  timeLimit INT NULL,
  partTimeLimit INT NULL,
  testSessionXml LONGTEXT NULL,
  testSessionXmlBytes LONGBLOB NULL,
  trainer_id CHAR(36) NULL,
  training_id CHAR(36) NULL,
  startDate DATETIME(3) NULL,
  endDate DATETIME(3) NULL,
  createdReason_id INT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

-- answeredCorrectly: -1 not judged, 0 wrong, 1 right; state: TestSessionQuestion.QuestionState.
CREATE TABLE tblTasTestSessionQuestions (
  testSession_id CHAR(36) NOT NULL,
  testPart_id CHAR(36) NOT NULL,
  question_id CHAR(36) NOT NULL,
  version INT NULL,
  questionIndexWithinPart INT NOT NULL DEFAULT -1,
  unsortedQuestionIndexWithinPart INT NULL,
  answeredCount INT NOT NULL DEFAULT 0,
  answeredCorrectly INT NOT NULL DEFAULT -1,
  topic_id CHAR(36) NULL,
  subjectGroup_id CHAR(36) NULL,
  attempts INT NULL,
  marked BOOLEAN NOT NULL DEFAULT 0,
  state INT NOT NULL DEFAULT 0,
  notes LONGTEXT NULL,
  answerXml LONGTEXT NULL,
  createdReason_id INT NULL,
  modified DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  PRIMARY KEY (testSession_id, testPart_id, question_id)
);

-- A closed session's result (committed once its question rows are written).
CREATE TABLE tblTasStatsTestSessions (
  testsession_id CHAR(36) NOT NULL PRIMARY KEY,
  test_id CHAR(36) NOT NULL,
  test_version INT NULL,
  user_id INT NULL,
  passed INT NULL,
  endDate DATETIME(3) NULL,
  pctQuestions DECIMAL(9,4) NULL,
  visible INT NOT NULL DEFAULT 1,
  committed BOOLEAN NOT NULL DEFAULT 0
);

CREATE TABLE tblTasStatsTestSessionQuestions (
  testsession_id CHAR(36) NOT NULL,
  testpart_id CHAR(36) NULL,
  question_id CHAR(36) NOT NULL,
  correct INT NOT NULL DEFAULT 0,
  sortOrder INT NOT NULL DEFAULT 0,
  PRIMARY KEY (testsession_id, question_id)
);

CREATE TABLE tblTasStatsQuestionsChoice (
  testsession_id CHAR(36) NOT NULL,
  question_id CHAR(36) NOT NULL,
  questionpart_id CHAR(36) NOT NULL,
  answerpart_id CHAR(36) NOT NULL,
  selected INT NOT NULL DEFAULT 0,
  answer_index INT NOT NULL DEFAULT 0,
  answer_correct INT NOT NULL DEFAULT 0,
  PRIMARY KEY (testsession_id, question_id, questionpart_id, answerpart_id)
);

-- The learner's status in a test: the session it was last set from and its result.
CREATE TABLE tblTasUserTestStatus (
  user_id INT NOT NULL,
  test_id CHAR(36) NOT NULL,
  testsession_id CHAR(36) NULL,
  passed INT NULL,
  pctQuestions DECIMAL(9,4) NULL,
  createdReason_id INT NULL,
  modified DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  PRIMARY KEY (user_id, test_id)
);

-- The state a trainer has set for a group test in a module.
CREATE TABLE tblTasGroupTestStates (
  test_id CHAR(36) NOT NULL,
  module_id CHAR(36) NOT NULL,
  testSessionState INT NOT NULL DEFAULT 5,
  testPartIndex INT NOT NULL DEFAULT 0,
  questionIndex INT NOT NULL DEFAULT 0,
  PRIMARY KEY (test_id, module_id)
);

DELIMITER //

CREATE PROCEDURE sp_SaveTasTestSession(IN p_testSession_id CHAR(36), IN p_test_id CHAR(36), IN p_test_version INT, IN p_module_id CHAR(36),
  IN p_eduOffer_id CHAR(36), IN p_user_id INT, IN p_testSessionState INT, IN p_testPartIndex INT, IN p_lastPing DATETIME(3), IN p_timeLimit INT,
  IN p_partTimeLimit INT, IN p_testSessionXmlBytes LONGBLOB, IN p_testSessionXml LONGTEXT, IN p_trainer_id CHAR(36), IN p_training_id CHAR(36),
  IN p_startDate DATETIME(3), IN p_endDate DATETIME(3), IN p_createdReason_id INT)
BEGIN
  INSERT INTO tblTasTestSessions (id, test_id, test_version, module_id, eduOffer_id, user_id, testSessionState, testPartIndex, lastPing, timeLimit,
    partTimeLimit, testSessionXml, testSessionXmlBytes, trainer_id, training_id, startDate, endDate, createdReason_id)
  VALUES (p_testSession_id, p_test_id, p_test_version, NULLIF(p_module_id, '00000000-0000-0000-0000-000000000000'),
    NULLIF(p_eduOffer_id, '00000000-0000-0000-0000-000000000000'), p_user_id, IFNULL(p_testSessionState, 0), p_testPartIndex, p_lastPing, p_timeLimit,
    p_partTimeLimit, p_testSessionXml, p_testSessionXmlBytes, p_trainer_id, p_training_id, p_startDate, p_endDate, p_createdReason_id)
  ON DUPLICATE KEY UPDATE test_id = p_test_id, test_version = p_test_version, module_id = NULLIF(p_module_id, '00000000-0000-0000-0000-000000000000'),
    eduOffer_id = NULLIF(p_eduOffer_id, '00000000-0000-0000-0000-000000000000'), user_id = p_user_id, testSessionState = IFNULL(p_testSessionState, 0),
    testPartIndex = p_testPartIndex, lastPing = p_lastPing, timeLimit = p_timeLimit, partTimeLimit = p_partTimeLimit, testSessionXml = p_testSessionXml,
    testSessionXmlBytes = p_testSessionXmlBytes, trainer_id = p_trainer_id, training_id = p_training_id,
    startDate = IFNULL(p_startDate, startDate), endDate = IFNULL(p_endDate, endDate);
END //

-- RETURN_VALUE 1 when there is no such session.
CREATE PROCEDURE sp_GetTasTestSession(IN p_testSession_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  SET RETURN_VALUE = IF(EXISTS (SELECT 1 FROM tblTasTestSessions WHERE id = p_testSession_id), 0, 1);
  SELECT s.id AS ID, s.test_id, s.test_version, s.module_id, s.eduOffer_id, s.user_id, s.testSessionState, s.testPartIndex, s.lastPing,
    s.timeLimit, s.partTimeLimit, s.testSessionXml, s.testSessionXmlBytes, s.trainer_id, s.training_id, s.startDate, s.endDate
  FROM tblTasTestSessions s WHERE s.id = p_testSession_id;
END //

CREATE PROCEDURE sp_DeleteTasTestSessionPhysical(IN p_testSession_id CHAR(36))
BEGIN
  DELETE FROM tblTasTestSessionQuestions WHERE testSession_id = p_testSession_id;
  DELETE FROM tblTasTestSessions WHERE id = p_testSession_id;
END //

CREATE PROCEDURE sp_CompressTestsession(IN p_id CHAR(36), IN p_testSessionXmlBytes LONGBLOB)
BEGIN
  UPDATE tblTasTestSessions SET testSessionXmlBytes = p_testSessionXmlBytes, testSessionXml = '' WHERE id = p_id;
END //

-- Sessions older than daysThreshold days whose XML is not compressed yet.
CREATE PROCEDURE sp_GetUncompressedTasTestSessions(IN p_daysThreshold INT)
BEGIN
  SELECT s.id AS ID FROM tblTasTestSessions s
  WHERE s.testSessionXmlBytes IS NULL AND IFNULL(s.testSessionXml, '') <> '' AND s.created < NOW(3) - INTERVAL IFNULL(p_daysThreshold, 0) DAY;
END //

-- Session questions -------------------------------------------------------------------------------------------------

-- Saves the question of the session part; attempts, notes and answers not sent leave attempts as they were and
-- notes and answers empty.
CREATE PROCEDURE sp_SaveTasTestSessionQuestion(IN p_testSessionId CHAR(36), IN p_testPartId CHAR(36), IN p_questionId CHAR(36), IN p_version INT,
  IN p_questionIndexWithinPart INT, IN p_answeredCount INT, IN p_answeredCorrectly INT, IN p_topicId CHAR(36), IN p_subjectGroupId CHAR(36),
  IN p_unsortedQuestionIndexWithinPart INT, IN p_attempts INT, IN p_marked BOOLEAN, IN p_state INT, IN p_notes LONGTEXT, IN p_answerXml LONGTEXT,
  IN p_createdReason_id INT, OUT RETURN_VALUE INT)
BEGIN
  INSERT INTO tblTasTestSessionQuestions (testSession_id, testPart_id, question_id, version, questionIndexWithinPart, unsortedQuestionIndexWithinPart,
    answeredCount, answeredCorrectly, topic_id, subjectGroup_id, attempts, marked, state, notes, answerXml, createdReason_id)
  VALUES (p_testSessionId, p_testPartId, p_questionId, p_version, IFNULL(p_questionIndexWithinPart, -1), p_unsortedQuestionIndexWithinPart,
    IFNULL(p_answeredCount, 0), IFNULL(p_answeredCorrectly, -1), p_topicId, p_subjectGroupId, p_attempts, IFNULL(p_marked, 0), IFNULL(p_state, 0),
    p_notes, p_answerXml, p_createdReason_id)
  ON DUPLICATE KEY UPDATE version = p_version, questionIndexWithinPart = IFNULL(p_questionIndexWithinPart, -1),
    unsortedQuestionIndexWithinPart = p_unsortedQuestionIndexWithinPart, answeredCount = IFNULL(p_answeredCount, 0),
    answeredCorrectly = IFNULL(p_answeredCorrectly, -1), topic_id = p_topicId, subjectGroup_id = p_subjectGroupId,
    attempts = IFNULL(p_attempts, attempts), marked = IFNULL(p_marked, 0), state = IFNULL(p_state, 0), notes = p_notes, answerXml = p_answerXml,
    createdReason_id = IFNULL(p_createdReason_id, createdReason_id), modified = NOW(3);
  SET RETURN_VALUE = 0;
END //

CREATE PROCEDURE sp_GetTasTestSessionQuestionsAllByTestSessionPartId(IN p_testSessionId CHAR(36), IN p_testPartId CHAR(36))
BEGIN
  SELECT q.question_id AS questionId, q.version, q.questionIndexWithinPart, q.answeredCount,
    CASE WHEN q.answeredCorrectly IN (0, 1) THEN q.answeredCorrectly END AS answeredCorrectly, q.state
  FROM tblTasTestSessionQuestions q WHERE q.testSession_id = p_testSessionId AND q.testPart_id = p_testPartId
  ORDER BY q.questionIndexWithinPart;
END //

-- The session question rows with everything a session question is made from; RETURN_VALUE 1 when none matches.
CREATE PROCEDURE sp_GetTasTestSessionQuestionRows(IN p_testSessionId CHAR(36), IN p_testPartId CHAR(36), IN p_questionId CHAR(36), IN p_index INT,
  OUT RETURN_VALUE INT)
BEGIN
  SET RETURN_VALUE = IF(EXISTS (SELECT 1 FROM tblTasTestSessionQuestions q WHERE q.testSession_id = p_testSessionId
    AND (p_testPartId IS NULL OR q.testPart_id = p_testPartId) AND (p_questionId IS NULL OR q.question_id = p_questionId)
    AND (p_index IS NULL OR q.questionIndexWithinPart = p_index)), 0, 1);
  SELECT q.question_id AS questionId, q.version, q.topic_id AS topicId, q.testPart_id AS testPartId, q.subjectGroup_id AS subjectGroupId,
    q.questionIndexWithinPart, q.unsortedQuestionIndexWithinPart, q.attempts,
    CASE WHEN q.answeredCorrectly IN (0, 1) THEN q.answeredCorrectly END AS answeredCorrectly, q.answeredCount, q.marked, q.state, q.notes, q.answerXml
  FROM tblTasTestSessionQuestions q WHERE q.testSession_id = p_testSessionId
    AND (p_testPartId IS NULL OR q.testPart_id = p_testPartId) AND (p_questionId IS NULL OR q.question_id = p_questionId)
    AND (p_index IS NULL OR q.questionIndexWithinPart = p_index)
  ORDER BY q.modified DESC;
END //

CREATE PROCEDURE sp_GetTasTestSessionQuestionByTestSessionId(IN p_testSessionId CHAR(36), IN p_questionId CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  CALL sp_GetTasTestSessionQuestionRows(p_testSessionId, NULL, p_questionId, NULL, RETURN_VALUE);
END //

CREATE PROCEDURE sp_GetTasTestSessionQuestionByTestPartId(IN p_testSessionId CHAR(36), IN p_testPartId CHAR(36), IN p_questionId CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  CALL sp_GetTasTestSessionQuestionRows(p_testSessionId, p_testPartId, p_questionId, NULL, RETURN_VALUE);
END //

CREATE PROCEDURE sp_GetTasTestSessionQuestionByIndexWithinPart(IN p_testSessionId CHAR(36), IN p_testPartId CHAR(36), IN p_indexWithinPart INT,
  OUT RETURN_VALUE INT)
BEGIN
  CALL sp_GetTasTestSessionQuestionRows(p_testSessionId, p_testPartId, NULL, p_indexWithinPart, RETURN_VALUE);
END //

CREATE PROCEDURE sp_UpdateTestSessionQuestionOrder(IN p_testSessionId CHAR(36), IN p_testPartId CHAR(36), IN p_questionId CHAR(36),
  IN p_questionIndexWithinPart INT)
BEGIN
  UPDATE tblTasTestSessionQuestions SET questionIndexWithinPart = p_questionIndexWithinPart
  WHERE testSession_id = p_testSessionId AND testPart_id = p_testPartId AND question_id = p_questionId;
END //

-- Puts the part's questions back in the order they were drawn in.
CREATE PROCEDURE sp_UnsortTestSessionPart(IN p_testSessionId CHAR(36), IN p_testPartId CHAR(36))
BEGIN
  UPDATE tblTasTestSessionQuestions SET questionIndexWithinPart = unsortedQuestionIndexWithinPart
  WHERE testSession_id = p_testSessionId AND testPart_id = p_testPartId AND unsortedQuestionIndexWithinPart IS NOT NULL;
END //

-- RETURN_VALUE: the number of open sessions asking the question.
CREATE PROCEDURE sp_GetTasOpenTestSessionCountByQuestionId(IN p_question_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  SELECT COUNT(DISTINCT s.id) INTO RETURN_VALUE FROM tblTasTestSessions s JOIN tblTasTestSessionQuestions q ON q.testSession_id = s.id
  WHERE q.question_id = p_question_id AND s.testSessionState <> 4;
END //

CREATE PROCEDURE sp_GetTasOpenTestSessionIdByQuestionId(IN p_question_id CHAR(36))
BEGIN
  SELECT DISTINCT s.id, s.test_id, s.user_id FROM tblTasTestSessions s JOIN tblTasTestSessionQuestions q ON q.testSession_id = s.id
  WHERE q.question_id = p_question_id AND s.testSessionState <> 4;
END //

-- A learner's sessions ---------------------------------------------------------------------------------------------

CREATE PROCEDURE sp_GetTasNotFinishedTestSessionsByUser(IN p_user_id INT, IN p_test_id CHAR(36), IN p_module_id CHAR(36), IN p_training_id CHAR(36),
  IN p_trainer_id CHAR(36), IN p_sortAscending BOOLEAN)
BEGIN
  SELECT s.id, s.test_id, s.module_id, s.user_id, s.testSessionState, s.startDate, s.lastPing FROM tblTasTestSessions s
  WHERE s.user_id = p_user_id AND s.test_id = p_test_id AND s.testSessionState <> 4
    AND (p_module_id IS NULL OR s.module_id = p_module_id) AND (p_training_id IS NULL OR s.training_id = p_training_id)
    AND (p_trainer_id IS NULL OR s.trainer_id = p_trainer_id)
  ORDER BY CASE WHEN p_sortAscending THEN s.created END ASC, s.created DESC;
END //

CREATE PROCEDURE sp_GetTasLastTestSessionByUser(IN p_user_id INT, IN p_test_id CHAR(36), IN p_module_id CHAR(36))
BEGIN
  SELECT s.id, s.test_id, s.module_id, s.user_id, s.testSessionState, s.startDate, s.endDate FROM tblTasTestSessions s
  WHERE s.user_id = p_user_id AND s.test_id = p_test_id AND (p_module_id IS NULL OR s.module_id = p_module_id)
  ORDER BY s.created DESC LIMIT 1;
END //

-- The sessions the filters give (the listing of results and of feedback answers), with the learner's name.
CREATE PROCEDURE sp_GetTasTestSessionsByUser(IN p_current_user_id INT, IN p_mandator_id CHAR(36), IN p_user_id INT, IN p_test_id CHAR(36),
  IN p_module_id CHAR(36), IN p_training_id CHAR(36), IN p_title_id CHAR(36), IN p_trainingStart DATETIME(3), IN p_trainingEnd DATETIME(3),
  IN p_sortAscending BOOLEAN, IN p_childManagersOnly BOOLEAN, IN p_isAuthorizedForAllTgsContent BOOLEAN, IN p_isTrainerFeedback BOOLEAN,
  IN p_isEventFeedback BOOLEAN)
BEGIN
  SELECT s.id, s.test_id, s.test_version, s.module_id, s.user_id, fn_UserName(s.user_id) AS userName, s.testSessionState, s.startDate, s.endDate,
    s.training_id, s.trainer_id, i.title, st.passed, st.pctQuestions
  FROM tblTasTestSessions s JOIN tblItems i ON i.id = s.test_id AND i.isTempVersion = 0
    LEFT JOIN tblTasStatsTestSessions st ON st.testsession_id = s.id
  WHERE (p_mandator_id IS NULL OR i.mandator_id = p_mandator_id) AND (p_user_id IS NULL OR s.user_id = p_user_id)
    AND (p_test_id IS NULL OR s.test_id = p_test_id) AND (p_module_id IS NULL OR s.module_id = p_module_id)
    AND (p_training_id IS NULL OR s.training_id = p_training_id)
    AND (p_trainingStart IS NULL OR s.startDate >= p_trainingStart) AND (p_trainingEnd IS NULL OR s.startDate <= p_trainingEnd)
    AND (NOT EXISTS (SELECT 1 FROM orgUnitIds) OR EXISTS (SELECT 1 FROM tblUserOrganisationUnits uo JOIN orgUnitIds o ON o.value = uo.organisationUnit_id
      WHERE uo.user_id = s.user_id))
  ORDER BY CASE WHEN p_sortAscending THEN s.startDate END ASC, s.startDate DESC;
END //

-- RETURN_VALUE: how often the learner finished the test.
CREATE PROCEDURE fn_GetTestExecutionCount(IN p_test_id CHAR(36), IN p_user_id INT, OUT RETURN_VALUE INT)
BEGIN
  SELECT COUNT(*) INTO RETURN_VALUE FROM tblTasTestSessions s WHERE s.test_id = p_test_id AND s.user_id = p_user_id AND s.testSessionState = 4;
END //

-- RETURN_VALUE: how often the learner finished the feedback test within a training.
CREATE PROCEDURE fn_GetTrainingFeedbackExecutionCount(IN p_test_id CHAR(36), IN p_user_id INT, OUT RETURN_VALUE INT)
BEGIN
  SELECT COUNT(*) INTO RETURN_VALUE FROM tblTasTestSessions s
  WHERE s.test_id = p_test_id AND s.user_id = p_user_id AND s.testSessionState = 4 AND s.training_id IS NOT NULL;
END //

-- Group tests ------------------------------------------------------------------------------------------------------

CREATE PROCEDURE sp_GetTasGroupTestState(IN p_test_id CHAR(36), IN p_module_id CHAR(36))
BEGIN
  SELECT g.testSessionState, g.testPartIndex, g.questionIndex FROM tblTasGroupTestStates g WHERE g.test_id = p_test_id AND g.module_id = p_module_id;
END //

CREATE PROCEDURE sp_RemoveTasGroupTestState(IN p_test_id CHAR(36), IN p_module_id CHAR(36))
BEGIN
  DELETE FROM tblTasGroupTestStates WHERE test_id = p_test_id AND module_id = p_module_id;
END //

CREATE PROCEDURE sp_RemoveTasGroupTestSessions(IN p_test_id CHAR(36), IN p_module_id CHAR(36))
BEGIN
  DELETE q FROM tblTasTestSessionQuestions q JOIN tblTasTestSessions s ON s.id = q.testSession_id WHERE s.test_id = p_test_id AND s.module_id = p_module_id;
  DELETE FROM tblTasTestSessions WHERE test_id = p_test_id AND module_id = p_module_id;
END //

-- Statistics -------------------------------------------------------------------------------------------------------

CREATE PROCEDURE sp_SaveTasStatsTestSession(IN p_testsession_id CHAR(36), IN p_test_id CHAR(36), IN p_test_version INT, IN p_user_id INT,
  IN p_passed INT, IN p_endDate DATETIME(3), IN p_pctQuestions DECIMAL(9,4), IN p_visible INT)
BEGIN
  DELETE FROM tblTasStatsTestSessionQuestions WHERE testsession_id = p_testsession_id;
  DELETE FROM tblTasStatsQuestionsChoice WHERE testsession_id = p_testsession_id;
  REPLACE INTO tblTasStatsTestSessions (testsession_id, test_id, test_version, user_id, passed, endDate, pctQuestions, visible, committed)
  VALUES (p_testsession_id, p_test_id, p_test_version, p_user_id, p_passed, p_endDate, p_pctQuestions, IFNULL(p_visible, 1), 0);
END //

-- RETURN_VALUE 3 when the session has no statistics row.
CREATE PROCEDURE sp_SaveTasStatsTestSessionQuestions(IN p_testsession_id CHAR(36), IN p_testpart_id CHAR(36), IN p_question_id CHAR(36), IN p_correct INT,
  IN p_sortOrder INT, OUT RETURN_VALUE INT)
proc: BEGIN
  IF NOT EXISTS (SELECT 1 FROM tblTasStatsTestSessions WHERE testsession_id = p_testsession_id) THEN
    SET RETURN_VALUE = 3;
    LEAVE proc;
  END IF;
  REPLACE INTO tblTasStatsTestSessionQuestions (testsession_id, testpart_id, question_id, correct, sortOrder)
  VALUES (p_testsession_id, p_testpart_id, p_question_id, IFNULL(p_correct, 0), IFNULL(p_sortOrder, 0));
  SET RETURN_VALUE = 0;
END //

-- Counts a right or wrong answer to the question; RETURN_VALUE 2 when the question has no statistics yet and no name
-- was sent to make them with.
CREATE PROCEDURE sp_UpdateTasStatsQuestions(IN p_question_id CHAR(36), IN p_name_resource_id CHAR(36), IN p_questiontype_id INT, IN p_correct INT,
  OUT RETURN_VALUE INT)
proc: BEGIN
  IF NOT EXISTS (SELECT 1 FROM tblTasStatsQuestions WHERE question_id = p_question_id) THEN
    IF p_name_resource_id IS NULL THEN
      SET RETURN_VALUE = 2;
      LEAVE proc;
    END IF;
    INSERT INTO tblTasStatsQuestions (question_id, name_resource_id, questiontype_id) VALUES (p_question_id, p_name_resource_id, p_questiontype_id);
  END IF;
  UPDATE tblTasStatsQuestions SET correct = correct + IF(p_correct = 1, 1, 0), incorrect = incorrect + IF(p_correct = 1, 0, 1)
  WHERE question_id = p_question_id;
  SET RETURN_VALUE = 0;
END //

CREATE PROCEDURE sp_UpdateTasStatsQuestionsChoice(IN p_testsession_id CHAR(36), IN p_question_id CHAR(36), IN p_questionpart_id CHAR(36),
  IN p_answerpart_id CHAR(36), IN p_selected INT, IN p_answer_index INT, IN p_answer_correct INT)
BEGIN
  REPLACE INTO tblTasStatsQuestionsChoice (testsession_id, question_id, questionpart_id, answerpart_id, selected, answer_index, answer_correct)
  VALUES (p_testsession_id, p_question_id, p_questionpart_id, p_answerpart_id, IFNULL(p_selected, 0), IFNULL(p_answer_index, 0), IFNULL(p_answer_correct, 0));
END //

-- Also keeps the session's learning recommendations (77_tas_upkeep.sql).
CREATE PROCEDURE sp_CommitTestStats(IN p_testsession_id CHAR(36))
BEGIN
  UPDATE tblTasStatsTestSessions SET committed = 1 WHERE testsession_id = p_testsession_id;
  CALL sp_TasFillTestSessionLearningRecommendations(p_testsession_id);
END //

-- RETURN_VALUE: 1 when the choice was selected in the session.
CREATE PROCEDURE sp_GetTasStatsQuestionChoice(IN p_testsession_id CHAR(36), IN p_question_id CHAR(36), IN p_questionpart_id CHAR(36),
  IN p_answerpart_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  SELECT IFNULL(MAX(c.selected), 0) INTO RETURN_VALUE FROM tblTasStatsQuestionsChoice c
  WHERE c.testsession_id = p_testsession_id AND c.question_id = p_question_id AND c.questionpart_id = p_questionpart_id AND c.answerpart_id = p_answerpart_id;
END //

-- Sets the learner's status in the test from the session (without user nothing is kept).
CREATE PROCEDURE sp_UpdateUserTestStatus(IN p_user_id INT, IN p_test_id CHAR(36), IN p_testsession_id CHAR(36), IN p_passed INT,
  IN p_pctQuestions DECIMAL(9,4), IN p_createdReason_id INT, OUT RETURN_VALUE INT)
proc: BEGIN
  IF p_user_id IS NULL THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  REPLACE INTO tblTasUserTestStatus (user_id, test_id, testsession_id, passed, pctQuestions, createdReason_id)
  VALUES (p_user_id, p_test_id, p_testsession_id, p_passed, p_pctQuestions, p_createdReason_id);
  SET RETURN_VALUE = 0;
END //

DELIMITER ;
