-- Test engine: tests. A test is an item (tblItems, itemType 2) whose title, tag and texts the item keeps; tblTasTests
-- holds its settings for execution, results and printing. A test has grades, parts, each part question blocks, and
-- each block a tree of question pools drawing on question categories. Also the test's assignments to modules.

CREATE TABLE tblTasTests (
  test_id CHAR(36) NOT NULL PRIMARY KEY,
  creation_id CHAR(36) NULL,
  mandator_id CHAR(36) NOT NULL,
  certificateFooterLeft_resource_id CHAR(36) NULL,
  certificateFooterRight_resource_id CHAR(36) NULL,
  certificatePageNumbers INT NOT NULL DEFAULT 0,
  columnsPerPrintPage SMALLINT NOT NULL DEFAULT 1,
  considerExcludingQuestions INT NOT NULL DEFAULT 0,
  considerLearningTargets INT NOT NULL DEFAULT 0,
  enableResultPrinting INT NOT NULL DEFAULT 0,
  enableTestPartSelection INT NOT NULL DEFAULT 0,
  frozen INT NOT NULL DEFAULT 0,
  isTemplate INT NOT NULL DEFAULT 0,
  mainSubjectGroupThreshold INT NULL,
  maximumAnswerAttempts INT NULL,
  maximumExecutions INT NULL,
  mixAnswerPartOrder INT NOT NULL DEFAULT 0,
  mode INT NOT NULL DEFAULT 0,
  otherSubjectGroupsThreshold INT NULL,
  printCertificate INT NOT NULL DEFAULT 0,
  printerOnly INT NOT NULL DEFAULT 0,
  resultCalculationMode INT NOT NULL DEFAULT 0,
  printResultDetails INT NOT NULL DEFAULT 0,
  saveStatisticalInformations INT NOT NULL DEFAULT 0,
  showProgressBar INT NOT NULL DEFAULT 0,
  showResultBulb INT NOT NULL DEFAULT 0,
  showResults INT NOT NULL DEFAULT 0,
  showRevision INT NOT NULL DEFAULT 0,
  showSolution INT NOT NULL DEFAULT 0,
  summaryPassingThreshold INT NOT NULL DEFAULT 0,
  useGrading INT NOT NULL DEFAULT 0,
  timeLimit INT NULL,
  generateLearnwayRecommendations BOOLEAN NOT NULL DEFAULT 0,
  player_id INT NOT NULL DEFAULT 0,
  navigationLanguageId INT NULL,
  startPageText LONGTEXT NULL,
  resultPageText LONGTEXT NULL,
  useStandardStartPage BOOLEAN NOT NULL DEFAULT 1,
  useStandardResultPage BOOLEAN NOT NULL DEFAULT 1,
  showWrongQuestions BOOLEAN NOT NULL DEFAULT 0,
  checkLRbeforeExecution INT NOT NULL DEFAULT 0,
  resetScormData BOOLEAN NOT NULL DEFAULT 0,
  frozenTestSessionXml LONGTEXT NULL,
  frozenTestSession_id CHAR(36) NULL
);

CREATE TABLE tblTasTestGrades (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  test_id CHAR(36) NOT NULL,
  lowerThreshold INT NOT NULL,
  upperThreshold INT NOT NULL,
  name_resource_id CHAR(36) NOT NULL
);

CREATE TABLE tblTasTestParts (
  id CHAR(36) NOT NULL PRIMARY KEY,
  test_id CHAR(36) NOT NULL,
  timeLimit INT NULL,
  hasPause BOOLEAN NOT NULL DEFAULT 0,
  pauseTimeLimit INT NULL,
  pauseIsSkipable BOOLEAN NOT NULL DEFAULT 0,
  sort INT NOT NULL DEFAULT 0
);

CREATE TABLE tblTasQuestionBlocks (
  id CHAR(36) NOT NULL PRIMARY KEY,
  testpart_id CHAR(36) NOT NULL,
  topic_id CHAR(36) NOT NULL,
  subjectgroup_id CHAR(36) NULL,
  basepool_id CHAR(36) NOT NULL,
  sort INT NOT NULL DEFAULT 0
);

-- locked and mandatoryQuestionsOnly are 0/1; sort 0 marks a root pool and the pools under it.
CREATE TABLE tblTasQuestionPools (
  id CHAR(36) NOT NULL PRIMARY KEY,
  parent_id CHAR(36) NULL,
  locked INT NOT NULL DEFAULT 0,
  mandatoryQuestionsOnly INT NOT NULL DEFAULT 0,
  userMin INT NULL,
  userMax INT NULL,
  percentageEasy INT NULL,
  percentageMiddle INT NULL,
  percentageHard INT NULL,
  questionCategory_id CHAR(36) NULL,
  sort INT NOT NULL DEFAULT 0
);

-- type: QuestionPool.AssignmentMode.
CREATE TABLE tblTasQuestionPoolQuestions (
  questionPool_id CHAR(36) NOT NULL,
  question_id CHAR(36) NOT NULL,
  type INT NOT NULL,
  sort INT NOT NULL DEFAULT 0,
  PRIMARY KEY (questionPool_id, question_id)
);

CREATE TABLE tblTasTestEduOffers (
  test_id CHAR(36) NOT NULL,
  eduOffer_id INT NOT NULL,
  PRIMARY KEY (test_id, eduOffer_id)
);

DELIMITER //

-- Saves the test's settings as the item's next main version (a new test becomes an item of type test with
-- version 1); version: the version saved.
CREATE PROCEDURE sp_SaveTasTest(IN p_test_id CHAR(36), IN p_creation_id CHAR(36), IN p_mandator_id CHAR(36),
  IN p_certificateFooterLeft_resource_id CHAR(36), IN p_certificateFooterRight_resource_id CHAR(36), IN p_certificatePageNumbers BOOLEAN,
  IN p_columnsPerPrintPage SMALLINT, IN p_considerExcludingQuestions BOOLEAN, IN p_considerLearningTargets BOOLEAN,
  IN p_enableResultPrinting BOOLEAN, IN p_enableTestPartSelection BOOLEAN, IN p_frozen BOOLEAN, IN p_isTemplate BOOLEAN,
  IN p_mainSubjectGroupThreshold INT, IN p_maximumAnswerAttempts INT, IN p_maximumExecutions INT, IN p_mixAnswerPartOrder INT, IN p_mode INT,
  IN p_otherSubjectGroupsThreshold INT, IN p_printCertificate BOOLEAN, IN p_printerOnly BOOLEAN, IN p_resultCalculationMode INT,
  IN p_printResultDetails INT, IN p_saveStatisticalInformations BOOLEAN, IN p_showProgressBar BOOLEAN, IN p_showResultBulb BOOLEAN,
  IN p_showResults BOOLEAN, IN p_showRevision BOOLEAN, IN p_showSolution BOOLEAN, IN p_summaryPassingThreshold INT, IN p_useGrading BOOLEAN,
  IN p_timeLimit INT, IN p_generateLearnwayRecommendations BOOLEAN, IN p_playerId INT, IN p_navigationLanguageId INT,
  IN p_startPageText LONGTEXT, IN p_resultPageText LONGTEXT, IN p_useStandardStartPage BOOLEAN, IN p_useStandardResultPage BOOLEAN,
  IN p_showWrongQuestions BOOLEAN, IN p_checkLRbeforeExecution INT, IN p_resetScormData BOOLEAN, IN p_current_user_id INT,
  OUT p_version INT, OUT RETURN_VALUE INT)
BEGIN
  SELECT i.version + 1 INTO p_version FROM tblItems i WHERE i.id = p_test_id AND i.isTempVersion = 0 FOR UPDATE;
  IF p_version IS NULL THEN
    SET p_version = 1;
    INSERT INTO tblItems (id, mandator_id, itemType_id, version, createdBy_user_id, owner_id)
    VALUES (p_test_id, p_mandator_id, 2, 1, p_current_user_id, p_current_user_id);
  ELSE
    UPDATE tblItems SET version = p_version, modified = NOW(3), modifiedBy_user_id = p_current_user_id WHERE id = p_test_id AND isTempVersion = 0;
  END IF;
  REPLACE INTO tblItemVersions (item_id, version, title, titleForLearners, description, tag, createdBy_user_id)
  SELECT i.id, p_version, i.title, i.titleForLearners, i.description, i.tag, p_current_user_id FROM tblItems i WHERE i.id = p_test_id AND i.isTempVersion = 0;
  DELETE r FROM tblTasResourceStrings r JOIN tblTasTests t ON r.resource_id IN (t.certificateFooterLeft_resource_id, t.certificateFooterRight_resource_id)
  WHERE t.test_id = p_test_id;
  REPLACE INTO tblTasTests (test_id, creation_id, mandator_id, certificateFooterLeft_resource_id, certificateFooterRight_resource_id,
    certificatePageNumbers, columnsPerPrintPage, considerExcludingQuestions, considerLearningTargets, enableResultPrinting, enableTestPartSelection,
    frozen, isTemplate, mainSubjectGroupThreshold, maximumAnswerAttempts, maximumExecutions, mixAnswerPartOrder, mode, otherSubjectGroupsThreshold,
    printCertificate, printerOnly, resultCalculationMode, printResultDetails, saveStatisticalInformations, showProgressBar, showResultBulb,
    showResults, showRevision, showSolution, summaryPassingThreshold, useGrading, timeLimit, generateLearnwayRecommendations, player_id,
    navigationLanguageId, startPageText, resultPageText, useStandardStartPage, useStandardResultPage, showWrongQuestions, checkLRbeforeExecution,
    resetScormData, frozenTestSessionXml, frozenTestSession_id)
  SELECT p_test_id, p_creation_id, p_mandator_id, p_certificateFooterLeft_resource_id, p_certificateFooterRight_resource_id,
    IFNULL(p_certificatePageNumbers, 0), IFNULL(p_columnsPerPrintPage, 1), IFNULL(p_considerExcludingQuestions, 0), IFNULL(p_considerLearningTargets, 0),
    IFNULL(p_enableResultPrinting, 0), IFNULL(p_enableTestPartSelection, 0), IFNULL(p_frozen, 0), IFNULL(p_isTemplate, 0), p_mainSubjectGroupThreshold,
    p_maximumAnswerAttempts, p_maximumExecutions, IFNULL(p_mixAnswerPartOrder, 0), IFNULL(p_mode, 0), p_otherSubjectGroupsThreshold,
    IFNULL(p_printCertificate, 0), IFNULL(p_printerOnly, 0), IFNULL(p_resultCalculationMode, 0), IFNULL(p_printResultDetails, 0),
    IFNULL(p_saveStatisticalInformations, 0), IFNULL(p_showProgressBar, 0), IFNULL(p_showResultBulb, 0), IFNULL(p_showResults, 0),
    IFNULL(p_showRevision, 0), IFNULL(p_showSolution, 0), IFNULL(p_summaryPassingThreshold, 0), IFNULL(p_useGrading, 0), p_timeLimit,
    IFNULL(p_generateLearnwayRecommendations, 0), IFNULL(p_playerId, 0), p_navigationLanguageId, p_startPageText, p_resultPageText,
    IFNULL(p_useStandardStartPage, 1), IFNULL(p_useStandardResultPage, 1), IFNULL(p_showWrongQuestions, 0), IFNULL(p_checkLRbeforeExecution, 0),
    IFNULL(p_resetScormData, 0), t.frozenTestSessionXml, t.frozenTestSession_id
  FROM (SELECT 1) one LEFT JOIN tblTasTests t ON t.test_id = p_test_id;
  SET RETURN_VALUE = 0;
END //

-- The test with its item's data, in its main version or (version) as that main version was saved.
CREATE PROCEDURE sp_GetTasTest(IN p_test_id CHAR(36), IN p_current_user_id INT, IN p_version INT, IN p_frozen_test_session BOOLEAN)
BEGIN
  SELECT i.id, t.creation_id, IFNULL(v.version, i.version) AS version, IFNULL(v.created, i.created) AS versionCreated, i.created,
    fn_UserName(i.createdBy_user_id) AS createdBy, i.createdBy_user_id, i.modified, fn_UserName(i.modifiedBy_user_id) AS modifiedBy,
    i.modifiedBy_user_id, i.deleted, fn_UserName(i.deletedBy_user_id) AS deletedBy, i.deletedBy_user_id, i.mandator_id,
    i.certificate_id AS certificateLayout_id, t.certificatePageNumbers, t.columnsPerPrintPage, t.certificateFooterLeft_resource_id,
    t.certificateFooterRight_resource_id, t.considerExcludingQuestions, t.considerLearningTargets,
    IFNULL(v.title, i.title) AS title, IFNULL(v.titleForLearners, IFNULL(i.titleForLearners, i.title)) AS titleForLearners,
    IFNULL(v.description, i.description) AS description, IFNULL(v.tag, i.tag) AS tag, i.isVisibleInEducationCard, i.educationTime, i.canRescore,
    i.learningType_id, i.itemType_id, i.learningContent, t.enableResultPrinting, t.enableTestPartSelection, t.frozen, t.isTemplate,
    t.mainSubjectGroupThreshold, t.maximumAnswerAttempts, t.maximumExecutions, t.mixAnswerPartOrder, t.mode, t.otherSubjectGroupsThreshold,
    t.printCertificate, t.printerOnly, t.printResultDetails, t.resultCalculationMode, t.saveStatisticalInformations, t.showProgressBar,
    t.showResultBulb, t.showResults, t.showRevision, t.showSolution, t.summaryPassingThreshold, t.useGrading, i.overrideInitialMonths,
    i.overrideSpanMonths, i.overrideAlertSpanMonths, i.requalificationPeriodType, i.newCreditPointsSpanMonths, t.timeLimit,
    t.generateLearnwayRecommendations, t.player_id, t.navigationLanguageId, t.startPageText, t.resultPageText, t.useStandardStartPage,
    t.useStandardResultPage, t.checkLRbeforeExecution, t.showWrongQuestions, t.resetScormData, i.trainerInfo,
    IF(IFNULL(p_frozen_test_session, 0), NULL, t.frozenTestSessionXml) AS frozenTestSessionXml,
    IF(IFNULL(p_frozen_test_session, 0), NULL, t.frozenTestSession_id) AS frozenTestSessionId,
    IFNULL(i.globalRight, 0) AS RightGlobal, IFNULL(i.owner_id, 0) AS OwnerId, i.isLinkGenerated, i.isInfoLinkGenerated
  FROM tblItems i JOIN tblTasTests t ON t.test_id = i.id LEFT JOIN tblItemVersions v ON v.item_id = i.id AND v.version = p_version
  WHERE i.id = p_test_id AND i.isTempVersion = 0 AND (p_version IS NULL OR v.version IS NOT NULL);
END //

CREATE PROCEDURE sp_GetTasTestInfo(IN p_test_id CHAR(36))
BEGIN
  SELECT i.id, i.mandator_id, i.version, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners, i.tag, i.deleted, t.mode, t.timeLimit,
    t.summaryPassingThreshold, t.maximumExecutions, t.frozen
  FROM tblItems i JOIN tblTasTests t ON t.test_id = i.id WHERE i.id = p_test_id AND i.isTempVersion = 0;
END //

CREATE PROCEDURE sp_GetTasTestIdByCreationId(IN p_mandator_id CHAR(36), IN p_creation_id CHAR(36))
BEGIN
  SELECT t.test_id AS id FROM tblTasTests t JOIN tblItems i ON i.id = t.test_id AND i.isTempVersion = 0
  WHERE t.mandator_id = p_mandator_id AND t.creation_id = p_creation_id AND i.deleted IS NULL;
END //

CREATE PROCEDURE sp_GetTasTestIdByTag(IN p_mandator_id CHAR(36), IN p_tag VARCHAR(400))
BEGIN
  SELECT t.test_id AS id FROM tblTasTests t JOIN tblItems i ON i.id = t.test_id AND i.isTempVersion = 0
  WHERE t.mandator_id = p_mandator_id AND i.tag = p_tag AND i.deleted IS NULL;
END //

CREATE PROCEDURE sp_SaveTasTestFrozenTestSession(IN p_test_id CHAR(36), IN p_frozenTestSessionId CHAR(36))
BEGIN
  UPDATE tblTasTests SET frozenTestSession_id = p_frozenTestSessionId WHERE test_id = p_test_id;
END //

-- The permission each organisation unit holds on an item in its main version or the version asked for; RETURN_VALUE 1
-- when the item has no such version.
CREATE PROCEDURE sp_GetAssignedItemOrganisationUnitsPermissions(IN p_itemId CHAR(36), IN p_version INT, IN p_mandatorId CHAR(36), OUT RETURN_VALUE INT)
proc: BEGIN
  DECLARE v_version INT;
  SELECT i.version INTO v_version FROM tblItems i WHERE i.id = p_itemId AND i.isTempVersion = 0 AND (p_mandatorId IS NULL OR i.mandator_id = p_mandatorId);
  IF v_version IS NULL OR (p_version IS NOT NULL AND p_version > v_version) THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  SELECT p.organisationUnit_id, p.permission FROM tblItemsOUPermissions p
  WHERE p.item_id = p_itemId AND p.isTempVersion = 0
    AND p.version = (SELECT MAX(p2.version) FROM tblItemsOUPermissions p2 WHERE p2.item_id = p_itemId AND p2.isTempVersion = 0
      AND p2.version <= IFNULL(p_version, v_version));
  SET RETURN_VALUE = 0;
END //

-- Removes the test with its parts, blocks, pools, grades and sessions; RETURN_VALUE 1 when there is no such test.
CREATE PROCEDURE sp_DeleteTasTestPhysical(IN p_id CHAR(36), OUT RETURN_VALUE INT)
proc: BEGIN
  IF NOT EXISTS (SELECT 1 FROM tblTasTests WHERE test_id = p_id) THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  CALL sp_DeleteTasTestAllPartsPhysical(p_id);
  DELETE FROM tblTasTestGrades WHERE test_id = p_id;
  DELETE q FROM tblTasTestSessionQuestions q JOIN tblTasTestSessions s ON s.id = q.testSession_id WHERE s.test_id = p_id;
  DELETE FROM tblTasTestSessions WHERE test_id = p_id;
  DELETE FROM tblTasTests WHERE test_id = p_id;
  DELETE FROM tblItemVersions WHERE item_id = p_id;
  DELETE FROM tblItems WHERE id = p_id;
  SET RETURN_VALUE = 0;
END //

-- Grades -----------------------------------------------------------------------------------------------------------

CREATE PROCEDURE sp_GetTasTestGrades(IN p_test_id CHAR(36))
BEGIN
  SELECT g.lowerThreshold, g.upperThreshold, g.name_resource_id FROM tblTasTestGrades g WHERE g.test_id = p_test_id ORDER BY g.id;
END //

CREATE PROCEDURE sp_DeleteTasTestGradesPhysical(IN p_test_id CHAR(36))
BEGIN
  DELETE r FROM tblTasResourceStrings r JOIN tblTasTestGrades g ON g.name_resource_id = r.resource_id WHERE g.test_id = p_test_id;
  DELETE FROM tblTasTestGrades WHERE test_id = p_test_id;
END //

-- version: the test's version.
CREATE PROCEDURE sp_SaveTasTestGrade(IN p_test_id CHAR(36), IN p_lowerThreshold INT, IN p_upperThreshold INT, IN p_name_resource_id CHAR(36),
  INOUT p_version INT, IN p_updateVersion INT)
BEGIN
  INSERT INTO tblTasTestGrades (test_id, lowerThreshold, upperThreshold, name_resource_id) VALUES (p_test_id, p_lowerThreshold, p_upperThreshold, p_name_resource_id);
  SELECT i.version INTO p_version FROM tblItems i WHERE i.id = p_test_id AND i.isTempVersion = 0;
END //

-- Parts and blocks -------------------------------------------------------------------------------------------------

CREATE PROCEDURE sp_GetTasTestParts(IN p_test_id CHAR(36))
BEGIN
  SELECT p.id, p.timeLimit, p.pauseTimeLimit, p.pauseIsSkipable, p.hasPause FROM tblTasTestParts p WHERE p.test_id = p_test_id ORDER BY p.sort;
END //

CREATE PROCEDURE sp_SaveTasTestPart(IN p_id CHAR(36), IN p_test_id CHAR(36), IN p_timeLimit INT, IN p_hasPause BOOLEAN, IN p_pauseTimeLimit INT,
  IN p_pauseIsSkipable BOOLEAN, IN p_sort INT)
BEGIN
  REPLACE INTO tblTasTestParts (id, test_id, timeLimit, hasPause, pauseTimeLimit, pauseIsSkipable, sort)
  VALUES (p_id, p_test_id, p_timeLimit, IFNULL(p_hasPause, 0), p_pauseTimeLimit, IFNULL(p_pauseIsSkipable, 0), IFNULL(p_sort, 0));
END //

CREATE PROCEDURE sp_GetTasQuestionBlocks(IN p_testpart_id CHAR(36))
BEGIN
  SELECT b.id, b.topic_id, b.subjectgroup_id, b.basepool_id FROM tblTasQuestionBlocks b WHERE b.testpart_id = p_testpart_id ORDER BY b.sort;
END //

CREATE PROCEDURE sp_SaveTasQuestionBlock(IN p_id CHAR(36), IN p_testpart_id CHAR(36), IN p_topic_id CHAR(36), IN p_subjectgroup_id CHAR(36),
  IN p_basepool_id CHAR(36), IN p_sort INT)
BEGIN
  REPLACE INTO tblTasQuestionBlocks (id, testpart_id, topic_id, subjectgroup_id, basepool_id, sort)
  VALUES (p_id, p_testpart_id, IFNULL(p_topic_id, '00000000-0000-0000-0000-000000000000'), p_subjectgroup_id, p_basepool_id, IFNULL(p_sort, 0));
END //

CREATE PROCEDURE sp_DeleteTasQuestionBlockPhysical(IN p_id CHAR(36))
BEGIN
  DELETE FROM tblTasQuestionBlocks WHERE id = p_id;
END //

CREATE PROCEDURE sp_DeleteTasTestPartPhysical(IN p_id CHAR(36))
BEGIN
  DELETE FROM tblTasQuestionBlocks WHERE testpart_id = p_id;
  DELETE FROM tblTasTestParts WHERE id = p_id;
END //

-- Removes every part of the test with its blocks and their pool trees.
CREATE PROCEDURE sp_DeleteTasTestAllPartsPhysical(IN p_test_id CHAR(36))
BEGIN
  DECLARE v_done BOOLEAN DEFAULT 0;
  DECLARE v_pool CHAR(36);
  DECLARE pools CURSOR FOR SELECT b.basepool_id FROM tblTasQuestionBlocks b JOIN tblTasTestParts p ON p.id = b.testpart_id WHERE p.test_id = p_test_id;
  DECLARE CONTINUE HANDLER FOR NOT FOUND SET v_done = 1;
  OPEN pools;
  next_pool: LOOP
    FETCH pools INTO v_pool;
    IF v_done THEN
      LEAVE next_pool;
    END IF;
    CALL sp_DeleteTasQuestionPoolPhysical(v_pool);
  END LOOP;
  CLOSE pools;
  DELETE b FROM tblTasQuestionBlocks b JOIN tblTasTestParts p ON p.id = b.testpart_id WHERE p.test_id = p_test_id;
  DELETE FROM tblTasTestParts WHERE test_id = p_test_id;
END //

-- Pools ------------------------------------------------------------------------------------------------------------

CREATE PROCEDURE sp_SaveTasQuestionPool(IN p_id CHAR(36), IN p_parent_id CHAR(36), IN p_locked INT, IN p_mandatoryQuestionsOnly INT, IN p_userMin INT,
  IN p_userMax INT, IN p_percentageEasy INT, IN p_percentageMiddle INT, IN p_percentageHard INT, IN p_questionCategory_id CHAR(36), IN p_sort INT)
BEGIN
  REPLACE INTO tblTasQuestionPools (id, parent_id, locked, mandatoryQuestionsOnly, userMin, userMax, percentageEasy, percentageMiddle, percentageHard,
    questionCategory_id, sort)
  VALUES (p_id, p_parent_id, IFNULL(p_locked, 0), IFNULL(p_mandatoryQuestionsOnly, 0), p_userMin, p_userMax, p_percentageEasy, p_percentageMiddle,
    p_percentageHard, p_questionCategory_id, IFNULL(p_sort, 0));
END //

CREATE PROCEDURE sp_RemoveTasQuestionsFromQuestionPool(IN p_questionPool_id CHAR(36))
BEGIN
  DELETE FROM tblTasQuestionPoolQuestions WHERE questionPool_id = p_questionPool_id;
END //

CREATE PROCEDURE sp_ApplyTasQuestionToQuestionPool(IN p_question_id CHAR(36), IN p_questionPool_id CHAR(36), IN p_type INT, IN p_sort INT, OUT RETURN_VALUE INT)
BEGIN
  REPLACE INTO tblTasQuestionPoolQuestions (questionPool_id, question_id, type, sort) VALUES (p_questionPool_id, p_question_id, p_type, IFNULL(p_sort, 0));
  SET RETURN_VALUE = 0;
END //

-- Removes the pool and every pool below it with their question assignments.
CREATE PROCEDURE sp_DeleteTasQuestionPoolPhysical(IN p_questionPool_id CHAR(36))
BEGIN
  DROP TEMPORARY TABLE IF EXISTS tasPoolTree;
  CREATE TEMPORARY TABLE tasPoolTree AS
  WITH RECURSIVE tree AS (
    SELECT p_questionPool_id AS id
    UNION ALL
    SELECT p.id FROM tblTasQuestionPools p JOIN tree ON p.parent_id = tree.id)
  SELECT id FROM tree;
  DELETE q FROM tblTasQuestionPoolQuestions q JOIN tasPoolTree t ON t.id = q.questionPool_id;
  DELETE p FROM tblTasQuestionPools p JOIN tasPoolTree t ON t.id = p.id;
  DROP TEMPORARY TABLE tasPoolTree;
END //

-- The pool tree (root first, each parent before its children), the questions of the pools' categories (each once), and the
-- questions assigned to the pools.
CREATE PROCEDURE sp_GetTasQuestionPoolFull(IN p_questionPool_id CHAR(36))
BEGIN
  DROP TEMPORARY TABLE IF EXISTS tasPoolTree;
  CREATE TEMPORARY TABLE tasPoolTree AS
  WITH RECURSIVE tree AS (
    SELECT p.id, 0 AS level, p.sort FROM tblTasQuestionPools p WHERE p.id = p_questionPool_id
    UNION ALL
    SELECT p.id, tree.level + 1, p.sort FROM tblTasQuestionPools p JOIN tree ON p.parent_id = tree.id)
  SELECT id, level, sort AS seq FROM tree;
  SELECT p.id, p.parent_id, p.locked, p.mandatoryQuestionsOnly, p.userMin, p.userMax, p.percentageEasy, p.percentageMiddle, p.percentageHard,
    p.questionCategory_id, p.sort
  FROM tasPoolTree t JOIN tblTasQuestionPools p ON p.id = t.id ORDER BY t.level, t.seq;
  SELECT cq.questionCategory_id AS category_id, cq.question_id, q.pollOnly, q.difficulty
  FROM (SELECT DISTINCT p.questionCategory_id FROM tasPoolTree t JOIN tblTasQuestionPools p ON p.id = t.id) c
    JOIN tblTasQuestionCategoryQuestions cq ON cq.questionCategory_id = c.questionCategory_id
    JOIN tblTasQuestions q ON q.id = cq.question_id AND q.deleted IS NULL
  ORDER BY cq.questionCategory_id, cq.sort;
  SELECT pq.questionPool_id, pq.question_id, pq.type FROM tasPoolTree t JOIN tblTasQuestionPoolQuestions pq ON pq.questionPool_id = t.id
  ORDER BY pq.questionPool_id, pq.sort;
  DROP TEMPORARY TABLE tasPoolTree;
END //

-- Module assignments -----------------------------------------------------------------------------------------------

-- The test's assignment to the module (without module: to any module).
CREATE PROCEDURE sp_GetTasTestToModuleAssignment(IN p_test_id CHAR(36), IN p_module_id CHAR(36), IN p_user_id INT)
BEGIN
  SELECT mi.module_id, mi.item_id AS test_id, mi.availableFrom, mi.availableTo, mi.hidden, mi.manualStart, mi.sortOrder, mi.showInAppointments
  FROM tblModuleItems mi
  WHERE mi.item_id = p_test_id AND mi.isTempVersion = 0
    AND (p_module_id IS NULL OR p_module_id = '00000000-0000-0000-0000-000000000000' OR mi.module_id = p_module_id)
  ORDER BY mi.sortOrder LIMIT 1;
END //

-- RETURN_VALUE 1 when the test is started by hand in the module (a group test), else 0.
CREATE PROCEDURE fn_IsTestGroupTest(IN p_test_id CHAR(36), IN p_module_id CHAR(36), IN p_user_id INT, OUT RETURN_VALUE INT)
BEGIN
  SET RETURN_VALUE = IF(EXISTS (SELECT 1 FROM tblModuleItems mi WHERE mi.item_id = p_test_id AND mi.isTempVersion = 0 AND mi.manualStart <> 0
    AND (p_module_id IS NULL OR mi.module_id = p_module_id)), 1, 0);
END //

CREATE PROCEDURE sp_ApplyTestToSeminar(IN p_test_id CHAR(36), IN p_module_id CHAR(36), IN p_availableFrom DATETIME(3), IN p_availableTo DATETIME(3),
  IN p_showInAppointments BOOLEAN, IN p_manualStart INT, IN p_sortOrder INT, IN p_hidden INT)
BEGIN
  DELETE FROM tblModuleItems WHERE module_id = p_module_id AND item_id = p_test_id AND isTempVersion = 0;
  INSERT INTO tblModuleItems (module_id, item_id, sortOrder, hidden, manualStart, availableFrom, availableTo, showInAppointments)
  VALUES (p_module_id, p_test_id, IFNULL(p_sortOrder, 0), IFNULL(p_hidden, 0), IFNULL(p_manualStart, 0), p_availableFrom, p_availableTo,
    IFNULL(p_showInAppointments, 0));
END //

CREATE PROCEDURE sp_RemoveTestFromSeminar(IN p_test_id CHAR(36), IN p_module_id CHAR(36))
BEGIN
  DELETE FROM tblModuleItems WHERE module_id = p_module_id AND item_id = p_test_id;
END //

CREATE PROCEDURE sp_ApplyTestToEduOffer(IN p_test_id CHAR(36), IN p_eduOffer_id INT)
BEGIN
  REPLACE INTO tblTasTestEduOffers (test_id, eduOffer_id) VALUES (p_test_id, p_eduOffer_id);
END //

CREATE PROCEDURE sp_RemoveTestsFromEduOffer(IN p_eduOffer_id INT)
BEGIN
  DELETE FROM tblTasTestEduOffers WHERE eduOffer_id = p_eduOffer_id;
END //

DELIMITER ;
