-- Test engine: multilingual texts (tblTasResourceStrings), questions with their saved versions, question categories
-- (basic, seminar, topic, learning target) with their questions and learning recommendations, and permissions.

CREATE TABLE tblTasResourceStrings (
  resource_id CHAR(36) NOT NULL,
  language_id INT NOT NULL,
  text LONGTEXT NULL,
  PRIMARY KEY (resource_id, language_id)
);

-- A question's row carries its newest version; tblTasQuestionVersions keeps the XML of every version saved.
CREATE TABLE tblTasQuestions (
  id CHAR(36) NOT NULL PRIMARY KEY,
  creation_id CHAR(36) NULL,
  mandator_id CHAR(36) NOT NULL,
  version INT NOT NULL DEFAULT 1,
  type INT NOT NULL DEFAULT 0,
  numberPrefix VARCHAR(50) NULL,
  numberSuffix INT NOT NULL DEFAULT 0,
  name_resource_id CHAR(36) NULL,
  desc_resource_id CHAR(36) NULL,
  lockedBy_user_id INT NULL,
  lockedTime DATETIME(3) NULL,
  locked BOOLEAN NOT NULL DEFAULT 0,
  pollOnly BOOLEAN NOT NULL DEFAULT 0,
  difficulty INT NOT NULL DEFAULT 0,
  lockedForPrinting BOOLEAN NOT NULL DEFAULT 0,
  questionXml LONGTEXT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  createdBy_user_id INT NULL,
  modified DATETIME(3) NULL,
  modifiedBy_user_id INT NULL,
  deleted DATETIME(3) NULL
);

CREATE TABLE tblTasQuestionVersions (
  question_id CHAR(36) NOT NULL,
  version INT NOT NULL,
  questionXml LONGTEXT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  PRIMARY KEY (question_id, version)
);

-- categoryType: QuestionCategoryTypes (0 basic, 1 seminar, 2 topic, 3 learning target); specialPurpose: QuestionCategorySpecialPurpose.
CREATE TABLE tblTasQuestionCategories (
  id CHAR(36) NOT NULL PRIMARY KEY,
  creation_id CHAR(36) NULL,
  mandator_id CHAR(36) NOT NULL,
  parent_id CHAR(36) NULL,
  categoryType INT NOT NULL DEFAULT 0,
  specialPurpose INT NOT NULL DEFAULT 0,
  name_resource_id CHAR(36) NULL,
  internal_name VARCHAR(400) NULL,
  shortDesc_resource_id CHAR(36) NULL,
  desc_resource_id CHAR(36) NULL,
  sort INT NOT NULL DEFAULT 0,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  createdBy_user_id INT NULL,
  modified DATETIME(3) NULL,
  modifiedBy_user_id INT NULL
);

CREATE TABLE tblTasQuestionCategorySeminars (
  questionCategory_id CHAR(36) NOT NULL PRIMARY KEY,
  lockedForTests INT NOT NULL DEFAULT 0,
  catalogName VARCHAR(400) NULL
);

CREATE TABLE tblTasQuestionCategoryTopics (
  questionCategory_id CHAR(36) NOT NULL PRIMARY KEY,
  subjectGroupQuestionCategory_id CHAR(36) NULL
);

CREATE TABLE tblTasQuestionCategoryLearningTargets (
  questionCategory_id CHAR(36) NOT NULL PRIMARY KEY,
  weighting INT NULL
);

CREATE TABLE tblTasLearningRecommendations (
  id CHAR(36) NOT NULL PRIMARY KEY,
  questionCategory_id CHAR(36) NOT NULL,
  wbt_id CHAR(36) NULL,
  sco_id VARCHAR(400) NULL,
  sort INT NOT NULL DEFAULT 0
);

CREATE TABLE tblTasQuestionCategoryQuestions (
  questionCategory_id CHAR(36) NOT NULL,
  question_id CHAR(36) NOT NULL,
  sort INT NOT NULL DEFAULT 0,
  PRIMARY KEY (questionCategory_id, question_id)
);

-- A user's permission on a question or category, and whether it holds for what lies below it.
CREATE TABLE tblTasPermissions (
  object_id CHAR(36) NOT NULL,
  user_id INT NOT NULL,
  permitted BOOLEAN NOT NULL DEFAULT 0,
  permitted_at_children BOOLEAN NOT NULL DEFAULT 0,
  PRIMARY KEY (object_id, user_id)
);

-- How often a question was answered right and wrong in sessions whose statistics were saved.
CREATE TABLE tblTasStatsQuestions (
  question_id CHAR(36) NOT NULL PRIMARY KEY,
  name_resource_id CHAR(36) NULL,
  questiontype_id INT NULL,
  correct INT NOT NULL DEFAULT 0,
  incorrect INT NOT NULL DEFAULT 0
);

DELIMITER //

CREATE PROCEDURE sp_SaveResourceString(IN p_resource_id CHAR(36), IN p_language_id INT, IN p_text LONGTEXT, OUT RETURN_VALUE INT)
BEGIN
  REPLACE INTO tblTasResourceStrings (resource_id, language_id, text) VALUES (p_resource_id, p_language_id, p_text);
  SET RETURN_VALUE = 0;
END //

CREATE PROCEDURE sp_GetResourceStrings(IN p_resource_id CHAR(36))
BEGIN
  SELECT r.language_id AS Language_ID, IFNULL(r.text, '') AS Text FROM tblTasResourceStrings r WHERE r.resource_id = p_resource_id ORDER BY r.language_id;
END //

CREATE PROCEDURE sp_DeleteResourceStringPhysical(IN p_resource_id CHAR(36))
BEGIN
  DELETE FROM tblTasResourceStrings WHERE resource_id = p_resource_id;
END //

-- A new question gets version 1, a saved one its next version; version: the version stored.
CREATE PROCEDURE sp_SaveTasQuestion(IN p_type INT, IN p_question_id CHAR(36), IN p_creation_id CHAR(36), IN p_numberPrefix VARCHAR(50),
  IN p_numberSuffix INT, IN p_name_resource_id CHAR(36), IN p_desc_resource_id CHAR(36), IN p_mandator_id CHAR(36), IN p_lockedBy_user_id INT,
  IN p_lockedTime DATETIME(3), IN p_locked BOOLEAN, IN p_pollOnly BOOLEAN, IN p_difficulty INT, IN p_lockedForPrinting BOOLEAN,
  IN p_questionXml LONGTEXT, IN p_current_user_id INT, OUT p_version INT, OUT RETURN_VALUE INT)
BEGIN
  DECLARE v_old_name CHAR(36);
  DECLARE v_old_desc CHAR(36);
  SELECT q.version + 1, q.name_resource_id, q.desc_resource_id INTO p_version, v_old_name, v_old_desc
  FROM tblTasQuestions q WHERE q.id = p_question_id FOR UPDATE;
  IF p_version IS NULL THEN
    SET p_version = 1;
    INSERT INTO tblTasQuestions (id, creation_id, mandator_id, version, createdBy_user_id) VALUES (p_question_id, p_creation_id, p_mandator_id, 1, p_current_user_id);
  ELSE
    DELETE FROM tblTasResourceStrings WHERE resource_id IN (v_old_name, v_old_desc);
  END IF;
  UPDATE tblTasQuestions q SET q.version = p_version, q.creation_id = IFNULL(p_creation_id, q.creation_id), q.type = IFNULL(p_type, 0),
    q.numberPrefix = p_numberPrefix, q.numberSuffix = IFNULL(p_numberSuffix, 0), q.name_resource_id = p_name_resource_id,
    q.desc_resource_id = p_desc_resource_id, q.lockedBy_user_id = p_lockedBy_user_id, q.lockedTime = p_lockedTime,
    q.locked = IFNULL(p_locked, 0), q.pollOnly = IFNULL(p_pollOnly, 0), q.difficulty = IFNULL(p_difficulty, 0),
    q.lockedForPrinting = IFNULL(p_lockedForPrinting, 0), q.questionXml = p_questionXml, q.modified = NOW(3), q.modifiedBy_user_id = p_current_user_id
  WHERE q.id = p_question_id;
  INSERT INTO tblTasQuestionVersions (question_id, version, questionXml) VALUES (p_question_id, p_version, p_questionXml);
  SET RETURN_VALUE = 0;
END //

-- The question in its newest version (version -1 or NULL) or in the version asked for; RETURN_VALUE 1 when there is none.
CREATE PROCEDURE sp_GetTasQuestion(IN p_question_id CHAR(36), IN p_version INT, OUT RETURN_VALUE INT)
BEGIN
  SELECT q.id, q.mandator_id, q.type, q.numberPrefix, q.numberSuffix, q.name_resource_id, q.desc_resource_id, q.lockedBy_user_id, q.lockedTime,
    q.locked, q.pollOnly, q.difficulty, q.lockedForPrinting, IFNULL(v.questionXml, q.questionXml) AS questionXml, IFNULL(v.version, q.version) AS version,
    q.created, q.createdBy_user_id, q.modified, q.modifiedBy_user_id, q.deleted
  FROM tblTasQuestions q LEFT JOIN tblTasQuestionVersions v ON v.question_id = q.id AND v.version = p_version
  WHERE q.id = p_question_id AND (p_version IS NULL OR p_version < 0 OR v.version IS NOT NULL);
  SET RETURN_VALUE = IF(FOUND_ROWS() > 0, 0, 1);
END //

CREATE PROCEDURE sp_GetTasLockedQuestionIds(IN p_mandator_id CHAR(36))
BEGIN
  SELECT q.id FROM tblTasQuestions q WHERE q.mandator_id = p_mandator_id AND q.locked = 1 AND q.deleted IS NULL;
END //

CREATE PROCEDURE sp_GetTasQuestionsByMandator(IN p_mandator_id CHAR(36))
BEGIN
  SELECT q.id, q.version, q.type, q.numberPrefix, q.numberSuffix, q.difficulty, q.locked, q.pollOnly, q.name_resource_id, q.modified, q.modifiedBy_user_id
  FROM tblTasQuestions q WHERE q.mandator_id = p_mandator_id AND q.deleted IS NULL ORDER BY q.numberSuffix;
END //

CREATE PROCEDURE sp_GetTasQuestionCategoryQuestions(IN p_category_id CHAR(36))
BEGIN
  SELECT q.id, q.version, q.type, q.numberPrefix, q.numberSuffix, q.difficulty, q.locked, q.pollOnly, q.name_resource_id, cq.sort
  FROM tblTasQuestionCategoryQuestions cq JOIN tblTasQuestions q ON q.id = cq.question_id
  WHERE cq.questionCategory_id = p_category_id ORDER BY cq.sort;
END //

-- The categories holding the question, with their type.
CREATE PROCEDURE sp_GetTasQuestionParentQuestionCategory(IN p_question_id CHAR(36))
BEGIN
  SELECT c.id, c.categoryType FROM tblTasQuestionCategoryQuestions cq JOIN tblTasQuestionCategories c ON c.id = cq.questionCategory_id
  WHERE cq.question_id = p_question_id ORDER BY c.specialPurpose, c.sort;
END //

-- The mandator's questions (not deleted) matching every filter given; name matches the question's name in the language.
CREATE PROCEDURE sp_SearchTasQuestions(IN p_mandatorId CHAR(36), IN p_number INT, IN p_locked BOOLEAN, IN p_difficulty INT, IN p_questionType INT,
  IN p_modifierId INT, IN p_lastModificationBegin DATETIME(3), IN p_lastModificationEnd DATETIME(3), IN p_pollOnly BOOLEAN, IN p_languageId INT,
  IN p_name VARCHAR(4000))
BEGIN
  SELECT q.id FROM tblTasQuestions q
  WHERE q.mandator_id = p_mandatorId AND q.deleted IS NULL
    AND (p_number IS NULL OR q.numberSuffix = p_number)
    AND (p_locked IS NULL OR q.locked = p_locked)
    AND (p_difficulty IS NULL OR q.difficulty = p_difficulty)
    AND (p_questionType IS NULL OR q.type = p_questionType)
    AND (p_modifierId IS NULL OR q.modifiedBy_user_id = p_modifierId)
    AND (p_lastModificationBegin IS NULL OR q.modified >= p_lastModificationBegin)
    AND (p_lastModificationEnd IS NULL OR q.modified <= p_lastModificationEnd)
    AND (p_pollOnly IS NULL OR q.pollOnly = p_pollOnly)
    AND (p_name IS NULL OR EXISTS (SELECT 1 FROM tblTasResourceStrings r WHERE r.resource_id = q.name_resource_id
      AND r.language_id = p_languageId AND r.text LIKE CONCAT('%', p_name, '%')))
  ORDER BY q.numberSuffix;
END //

CREATE PROCEDURE sp_GetTasQuestionIdsByNumber(IN p_mandator_id CHAR(36), IN p_numberSuffix INT)
BEGIN
  SELECT q.id FROM tblTasQuestions q WHERE q.mandator_id = p_mandator_id AND q.numberSuffix = p_numberSuffix AND q.deleted IS NULL;
END //

-- RETURN_VALUE: the number after the mandator's highest question number.
CREATE PROCEDURE sp_GetTasNextFreeQuestionNumber(IN p_mandator_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  SELECT IFNULL(MAX(q.numberSuffix), 0) + 1 INTO RETURN_VALUE FROM tblTasQuestions q WHERE q.mandator_id = p_mandator_id;
END //

CREATE PROCEDURE sp_LockQuestionByUser(IN p_question_id CHAR(36), IN p_lockedTime DATETIME(3), IN p_lockedByUser INT)
BEGIN
  UPDATE tblTasQuestions SET lockedTime = p_lockedTime, lockedBy_user_id = p_lockedByUser WHERE id = p_question_id;
END //

CREATE PROCEDURE sp_UnlockQuestionsByUser(IN p_userId INT)
BEGIN
  UPDATE tblTasQuestions SET lockedTime = NULL, lockedBy_user_id = NULL WHERE lockedBy_user_id = p_userId;
END //

-- Marks the question deleted, or with deletePermanently removes it with its versions and category links.
CREATE PROCEDURE sp_DeleteTasQuestion(IN p_question_id CHAR(36), IN p_deletePermanently INT)
BEGIN
  IF IFNULL(p_deletePermanently, 0) = 0 THEN
    UPDATE tblTasQuestions SET deleted = IFNULL(deleted, NOW(3)) WHERE id = p_question_id;
  ELSE
    DELETE FROM tblTasQuestionCategoryQuestions WHERE question_id = p_question_id;
    DELETE FROM tblTasQuestionVersions WHERE question_id = p_question_id;
    DELETE FROM tblTasQuestions WHERE id = p_question_id;
  END IF;
END //

-- Removes the mandator's deleted questions that no session refers to.
CREATE PROCEDURE sp_RemoveDeletedQuestions(IN p_mandator_id CHAR(36))
BEGIN
  DELETE cq FROM tblTasQuestionCategoryQuestions cq JOIN tblTasQuestions q ON q.id = cq.question_id
  WHERE q.mandator_id = p_mandator_id AND q.deleted IS NOT NULL;
  DELETE v FROM tblTasQuestionVersions v JOIN tblTasQuestions q ON q.id = v.question_id
  WHERE q.mandator_id = p_mandator_id AND q.deleted IS NOT NULL;
  DELETE FROM tblTasQuestions WHERE mandator_id = p_mandator_id AND deleted IS NOT NULL;
END //

CREATE PROCEDURE sp_GetDeletedQuestions(IN p_mandator_id CHAR(36))
BEGIN
  SELECT q.id, q.version, q.numberPrefix, q.numberSuffix, q.name_resource_id, q.deleted FROM tblTasQuestions q
  WHERE q.mandator_id = p_mandator_id AND q.deleted IS NOT NULL ORDER BY q.deleted DESC;
END //

-- RETURN_VALUE 1 when the question has no statistics.
CREATE PROCEDURE sp_GetTasQuestionStatistics(IN p_question_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  SELECT s.correct, s.incorrect, IFNULL(s.name_resource_id, q.name_resource_id) AS name_resource_id
  FROM tblTasStatsQuestions s LEFT JOIN tblTasQuestions q ON q.id = s.question_id WHERE s.question_id = p_question_id;
  SET RETURN_VALUE = IF(FOUND_ROWS() > 0, 0, 1);
END //

CREATE PROCEDURE sp_RemoveTasQuestionStatistics(IN p_question_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  DELETE FROM tblTasStatsQuestions WHERE question_id = p_question_id;
  SET RETURN_VALUE = 0;
END //

CREATE PROCEDURE sp_GetTasQuestionIdByCreationId(IN p_mandator_id CHAR(36), IN p_creation_id CHAR(36))
BEGIN
  SELECT q.id FROM tblTasQuestions q WHERE q.mandator_id = p_mandator_id AND q.creation_id = p_creation_id AND q.deleted IS NULL;
END //

-- Categories ------------------------------------------------------------------------------------------------------

CREATE PROCEDURE sp_SaveTasQuestionCategory(IN p_category_id CHAR(36), IN p_creation_id CHAR(36), IN p_mandator_id CHAR(36), IN p_categoryType INT,
  IN p_specialPurpose INT, IN p_name_resource_id CHAR(36), IN p_internal_name VARCHAR(400), IN p_shortDesc_resource_id CHAR(36),
  IN p_desc_resource_id CHAR(36), IN p_user_id INT, IN p_parent_id CHAR(36), IN p_sort INT)
BEGIN
  DELETE r FROM tblTasResourceStrings r JOIN tblTasQuestionCategories c ON r.resource_id IN (c.name_resource_id, c.shortDesc_resource_id, c.desc_resource_id)
  WHERE c.id = p_category_id;
  INSERT INTO tblTasQuestionCategories (id, creation_id, mandator_id, parent_id, categoryType, specialPurpose, name_resource_id, internal_name,
    shortDesc_resource_id, desc_resource_id, sort, createdBy_user_id)
  VALUES (p_category_id, p_creation_id, p_mandator_id, p_parent_id, IFNULL(p_categoryType, 0), IFNULL(p_specialPurpose, 0), p_name_resource_id,
    p_internal_name, p_shortDesc_resource_id, p_desc_resource_id, IFNULL(p_sort, 0), p_user_id)
  ON DUPLICATE KEY UPDATE creation_id = IFNULL(p_creation_id, creation_id), parent_id = p_parent_id, categoryType = IFNULL(p_categoryType, 0),
    specialPurpose = IFNULL(p_specialPurpose, 0), name_resource_id = p_name_resource_id, internal_name = p_internal_name,
    shortDesc_resource_id = p_shortDesc_resource_id, desc_resource_id = p_desc_resource_id, sort = IFNULL(p_sort, 0),
    modified = NOW(3), modifiedBy_user_id = p_user_id;
END //

CREATE PROCEDURE sp_SaveTasQuestionCategorySeminar(IN p_category_id CHAR(36), IN p_lockedForTests INT, IN p_catalogName VARCHAR(400))
BEGIN
  REPLACE INTO tblTasQuestionCategorySeminars (questionCategory_id, lockedForTests, catalogName) VALUES (p_category_id, IFNULL(p_lockedForTests, 0), p_catalogName);
END //

CREATE PROCEDURE sp_SaveTasQuestionCategoryTopic(IN p_category_id CHAR(36), IN p_subjectGroupQuestionCategory_id CHAR(36))
BEGIN
  REPLACE INTO tblTasQuestionCategoryTopics (questionCategory_id, subjectGroupQuestionCategory_id) VALUES (p_category_id, p_subjectGroupQuestionCategory_id);
END //

CREATE PROCEDURE sp_SaveTasQuestionCategoryLearningTarget(IN p_category_id CHAR(36), IN p_weighting INT)
BEGIN
  REPLACE INTO tblTasQuestionCategoryLearningTargets (questionCategory_id, weighting) VALUES (p_category_id, p_weighting);
END //

CREATE PROCEDURE sp_RemoveTasLearningRecommendationsFromLearningTarget(IN p_questionCategory_id CHAR(36))
BEGIN
  DELETE FROM tblTasLearningRecommendations WHERE questionCategory_id = p_questionCategory_id;
END //

CREATE PROCEDURE sp_ApplyTasLearningRecommendationToLearningTarget(IN p_recommendation_id CHAR(36), IN p_questionCategory_id CHAR(36),
  IN p_wbt_id CHAR(36), IN p_sco_id VARCHAR(400), IN p_sort INT)
BEGIN
  REPLACE INTO tblTasLearningRecommendations (id, questionCategory_id, wbt_id, sco_id, sort)
  VALUES (p_recommendation_id, p_questionCategory_id, p_wbt_id, p_sco_id, IFNULL(p_sort, 0));
END //

CREATE PROCEDURE sp_RemoveTasQuestionsFromCategory(IN p_questionCategory_id CHAR(36))
BEGIN
  DELETE FROM tblTasQuestionCategoryQuestions WHERE questionCategory_id = p_questionCategory_id;
END //

CREATE PROCEDURE sp_ApplyTasQuestionToCategory(IN p_questionCategory_id CHAR(36), IN p_question_id CHAR(36), IN p_sort INT)
BEGIN
  REPLACE INTO tblTasQuestionCategoryQuestions (questionCategory_id, question_id, sort) VALUES (p_questionCategory_id, p_question_id, IFNULL(p_sort, 0));
END //

-- The category and its subtree down to depth levels (-1: all), parents before children; then the seminar, topic and
-- learning target rows, the learning recommendations and the questions of those categories.
CREATE PROCEDURE sp_GetTasQuestionCategoryFull(IN p_category_id CHAR(36), IN p_depth INT)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS tasCategoryTree;
  CREATE TEMPORARY TABLE tasCategoryTree AS
  WITH RECURSIVE tree AS (
    SELECT c.id, 0 AS level, c.sort AS seq FROM tblTasQuestionCategories c WHERE c.id = p_category_id
    UNION ALL
    SELECT c.id, tree.level + 1, c.sort FROM tblTasQuestionCategories c JOIN tree ON c.parent_id = tree.id
    WHERE p_depth IS NULL OR p_depth < 0 OR tree.level < p_depth)
  SELECT id, level, seq FROM tree;
  SELECT c.id, c.creation_id, c.mandator_id, c.parent_id, c.categoryType, c.specialPurpose, c.name_resource_id, c.internal_name,
    c.shortDesc_resource_id, c.desc_resource_id, c.createdBy_user_id, c.modifiedBy_user_id, c.created, c.modified,
    (SELECT COUNT(*) FROM tblTasQuestionCategories ch WHERE ch.parent_id = c.id) AS children
  FROM tasCategoryTree t JOIN tblTasQuestionCategories c ON c.id = t.id ORDER BY t.level, t.seq;
  SELECT s.questionCategory_id, s.lockedForTests, s.catalogName AS CatalogName FROM tblTasQuestionCategorySeminars s JOIN tasCategoryTree t ON t.id = s.questionCategory_id;
  SELECT p.questionCategory_id, p.subjectGroupQuestionCategory_id FROM tblTasQuestionCategoryTopics p JOIN tasCategoryTree t ON t.id = p.questionCategory_id;
  SELECT l.questionCategory_id, l.weighting FROM tblTasQuestionCategoryLearningTargets l JOIN tasCategoryTree t ON t.id = l.questionCategory_id;
  SELECT r.id, r.questionCategory_id AS category_id, r.wbt_id, r.sco_id FROM tblTasLearningRecommendations r JOIN tasCategoryTree t ON t.id = r.questionCategory_id
  ORDER BY r.questionCategory_id, r.sort;
  SELECT cq.questionCategory_id AS category_id, cq.question_id, q.pollOnly
  FROM tblTasQuestionCategoryQuestions cq JOIN tasCategoryTree t ON t.id = cq.questionCategory_id JOIN tblTasQuestions q ON q.id = cq.question_id
  ORDER BY cq.questionCategory_id, cq.sort;
  DROP TEMPORARY TABLE tasCategoryTree;
END //

CREATE PROCEDURE sp_GetTasQuestionCategorySpecialPurpose(IN p_mandator_id CHAR(36), IN p_specialPurpose INT)
BEGIN
  SELECT c.id FROM tblTasQuestionCategories c WHERE c.mandator_id = p_mandator_id AND c.specialPurpose = p_specialPurpose ORDER BY c.created;
END //

CREATE PROCEDURE sp_GetTasQuestionCategoryIdByCreationId(IN p_mandator_id CHAR(36), IN p_creation_id CHAR(36))
BEGIN
  SELECT c.id FROM tblTasQuestionCategories c WHERE c.mandator_id = p_mandator_id AND c.creation_id = p_creation_id;
END //

CREATE PROCEDURE sp_DeleteTasQuestionCategorySeminarPhysical(IN p_category_id CHAR(36))
BEGIN
  DELETE FROM tblTasQuestionCategorySeminars WHERE questionCategory_id = p_category_id;
END //

CREATE PROCEDURE sp_DeleteTasQuestionCategoryTopicPhysical(IN p_category_id CHAR(36))
BEGIN
  DELETE FROM tblTasQuestionCategoryTopics WHERE questionCategory_id = p_category_id;
END //

CREATE PROCEDURE sp_DeleteTasQuestionCategoryLearningTargetPhysical(IN p_category_id CHAR(36))
BEGIN
  DELETE FROM tblTasLearningRecommendations WHERE questionCategory_id = p_category_id;
  DELETE FROM tblTasQuestionCategoryLearningTargets WHERE questionCategory_id = p_category_id;
END //

CREATE PROCEDURE sp_DeleteTasQuestionCategoryPhysical(IN p_category_id CHAR(36))
BEGIN
  DELETE r FROM tblTasResourceStrings r JOIN tblTasQuestionCategories c ON r.resource_id IN (c.name_resource_id, c.shortDesc_resource_id, c.desc_resource_id)
  WHERE c.id = p_category_id;
  DELETE FROM tblTasPermissions WHERE object_id = p_category_id;
  DELETE FROM tblTasQuestionCategories WHERE id = p_category_id;
END //

-- Permissions -----------------------------------------------------------------------------------------------------

CREATE PROCEDURE sp_GetTasPermissionsByObjectId(IN p_object_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  SELECT p.user_id AS userId, p.permitted AS allowed, p.permitted_at_children AS allowed_at_children FROM tblTasPermissions p
  WHERE p.object_id = p_object_id ORDER BY p.user_id;
  SET RETURN_VALUE = 0;
END //

CREATE PROCEDURE sp_SaveTasPermission(IN p_object_id CHAR(36), IN p_user_id INT, IN p_permitted BOOLEAN, IN p_permitted_at_children BOOLEAN)
BEGIN
  REPLACE INTO tblTasPermissions (object_id, user_id, permitted, permitted_at_children)
  VALUES (p_object_id, p_user_id, IFNULL(p_permitted, 0), IFNULL(p_permitted_at_children, 0));
END //

-- RETURN_VALUE: the number of entries removed.
CREATE PROCEDURE sp_DeleteTasPermissionPhysical(IN p_object_id CHAR(36), IN p_user_id INT, OUT RETURN_VALUE INT)
BEGIN
  DELETE FROM tblTasPermissions WHERE object_id = p_object_id AND user_id = p_user_id;
  SET RETURN_VALUE = ROW_COUNT();
END //

DELIMITER ;
