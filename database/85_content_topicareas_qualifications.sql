-- Topic areas of the education catalog (tblTopicAreas: their texts are resources, their contact a tblContacts row with
-- their id) with the items and curricula filed under them, and qualifications: the objects (tblObjects, objectType 1)
-- whose versioned settings are kept in tblQualifications, with the items that count towards them and the target groups
-- they apply to, by version like the other versioned tables; and the education time users are credited with in them.

CREATE TABLE tblTopicAreas (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  title_id CHAR(36) NULL,
  titleForLearners_id CHAR(36) NULL,
  description_id CHAR(36) NULL,
  imageFile_id CHAR(36) NULL,
  tag VARCHAR(400) NULL,
  isLinkGenerated BOOLEAN NOT NULL DEFAULT 0,
  sortOrder INT NOT NULL DEFAULT 0,
  isMultiMandator BOOLEAN NOT NULL DEFAULT 0,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  createdBy_user_id INT NULL,
  modified DATETIME(3) NULL,
  modifiedBy_user_id INT NULL,
  deleted DATETIME(3) NULL,
  deletedBy_user_id INT NULL
);

CREATE TABLE tblTopicAreaItems (
  topicArea_id CHAR(36) NOT NULL,
  item_id CHAR(36) NOT NULL,
  sortOrder INT NOT NULL DEFAULT 0,
  PRIMARY KEY (topicArea_id, item_id)
);

CREATE TABLE tblTopicAreaCurriculumEduOffers (
  topicArea_id CHAR(36) NOT NULL,
  eduOffer_id CHAR(36) NOT NULL,
  sortOrder INT NOT NULL DEFAULT 0,
  PRIMARY KEY (topicArea_id, eduOffer_id)
);

CREATE TABLE tblQualifications (
  id CHAR(36) NOT NULL,
  version INT NOT NULL DEFAULT 1,
  isTempVersion BOOLEAN NOT NULL DEFAULT 0,
  codeKey VARCHAR(100) NULL,
  minTime INT NULL,
  minTimeYearly INT NULL,
  qualificationPeriodMonths INT NULL,
  qualificationPeriodBeginning TINYINT UNSIGNED NOT NULL DEFAULT 0,
  userQualificationPeriodsStarted BOOLEAN NOT NULL DEFAULT 0,
  rollingPeriodMonths INT NULL,
  saveEducationTimeFromTransitionalYear BOOLEAN NOT NULL DEFAULT 0,
  PRIMARY KEY (id, version)
);

CREATE TABLE tblQualificationItems (
  qualification_id CHAR(36) NOT NULL,
  version INT NOT NULL DEFAULT 1,
  isTempVersion BOOLEAN NOT NULL DEFAULT 0,
  item_id CHAR(36) NOT NULL,
  PRIMARY KEY (qualification_id, version, isTempVersion, item_id)
);

CREATE TABLE tblQualificationTargetGroups (
  qualification_id CHAR(36) NOT NULL,
  version INT NOT NULL DEFAULT 1,
  isTempVersion BOOLEAN NOT NULL DEFAULT 0,
  targetGroup_id INT NOT NULL,
  PRIMARY KEY (qualification_id, version, isTempVersion, targetGroup_id)
);

DELIMITER //

-- The topic area as Core.DTO.TopicArea reads it, with its contact.
CREATE PROCEDURE sp_GetTopicArea(IN p_id CHAR(36))
BEGIN
  SELECT t.id AS Id, t.mandator_id AS MandatorId, t.imageFile_id AS ImageFileId, t.title_id AS LocalizedTitleId,
    t.titleForLearners_id AS LocalizedTitleForLearnersId, t.description_id AS LocalizedDescriptionId,
    (SELECT c.id FROM tblContacts c WHERE c.topicArea_id = t.id LIMIT 1) AS ContactId, t.tag AS Tag, t.isLinkGenerated AS IsLinkGenerated,
    t.sortOrder AS SortOrder, t.created AS Created, fn_UserName(t.createdBy_user_id) AS CreatedBy, t.createdBy_user_id AS CreatedByUserId,
    t.modified AS Modified, fn_UserName(t.modifiedBy_user_id) AS ModifiedBy, t.modifiedBy_user_id AS ModifiedByUserId,
    t.deleted AS Deleted, fn_UserName(t.deletedBy_user_id) AS DeletedBy, t.deletedBy_user_id AS DeletedByUserId
  FROM tblTopicAreas t WHERE t.id = p_id;
END //

-- A new topic area of the current user's mandator (shared by the mandators with trainingsMultiMandator).
CREATE PROCEDURE sp_NewTopicArea(IN p_trainingsMultiMandator BOOLEAN, IN p_id CHAR(36), IN p_title_id CHAR(36), IN p_titleForLearners_id CHAR(36),
  IN p_description_id CHAR(36), IN p_imageFile_id CHAR(36), IN p_tag VARCHAR(400), IN p_isLinkGenerated BOOLEAN, IN p_sortOrder INT,
  IN p_current_user_id INT, OUT RETURN_VALUE INT)
proc: BEGIN
  DECLARE v_mandator_id CHAR(36) DEFAULT (SELECT u.mandator_id FROM tblUsers u WHERE u.user_id = p_current_user_id);
  IF v_mandator_id IS NULL THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  INSERT INTO tblTopicAreas (id, mandator_id, title_id, titleForLearners_id, description_id, imageFile_id, tag, isLinkGenerated, sortOrder,
    isMultiMandator, createdBy_user_id, modified, modifiedBy_user_id)
  VALUES (p_id, v_mandator_id, p_title_id, p_titleForLearners_id, p_description_id, p_imageFile_id, p_tag, IFNULL(p_isLinkGenerated, 0),
    IFNULL(p_sortOrder, 0), IFNULL(p_trainingsMultiMandator, 0), p_current_user_id, NOW(3), p_current_user_id);
  SET RETURN_VALUE = 0;
END //

-- Updates the topic area; 1: there is none.
CREATE PROCEDURE sp_UpdateTopicArea(IN p_id CHAR(36), IN p_title_id CHAR(36), IN p_titleForLearners_id CHAR(36), IN p_description_id CHAR(36),
  IN p_imageFile_id CHAR(36), IN p_tag VARCHAR(400), IN p_isLinkGenerated BOOLEAN, IN p_sortOrder INT, IN p_current_user_id INT,
  OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblTopicAreas t SET t.title_id = p_title_id, t.titleForLearners_id = p_titleForLearners_id, t.description_id = p_description_id,
    t.imageFile_id = p_imageFile_id, t.tag = p_tag, t.isLinkGenerated = IFNULL(p_isLinkGenerated, 0), t.sortOrder = IFNULL(p_sortOrder, 0),
    t.modified = NOW(3), t.modifiedBy_user_id = p_current_user_id
  WHERE t.id = p_id;
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblTopicAreas t WHERE t.id = p_id), 0, 1);
END //

-- How many other topic areas (not deleted) use the tag.
CREATE PROCEDURE sp_GetTopicAreaTagCount(IN p_id CHAR(36), IN p_tag VARCHAR(400))
BEGIN
  SELECT COUNT(*) AS tagCount FROM tblTopicAreas t WHERE t.tag = p_tag AND t.id <> IFNULL(p_id, '') AND t.deleted IS NULL;
END //

-- The mandator's items (not deleted) filed under the topic area, with their sort order.
CREATE PROCEDURE sp_GetTopicAreaItems(IN p_topicArea_id CHAR(36), IN p_mandator_id CHAR(36))
BEGIN
  SELECT a.item_id AS id, a.sortOrder
  FROM tblTopicAreaItems a JOIN tblItems i ON i.id = a.item_id AND i.isTempVersion = 0
  WHERE a.topicArea_id = p_topicArea_id AND i.mandator_id = p_mandator_id AND i.deleted IS NULL
  ORDER BY a.sortOrder, i.title;
END //

-- The mandator's curricula (not deleted) filed under the topic area, with their sort order.
CREATE PROCEDURE sp_GetTopicAreaCurriculumEduOffers(IN p_topicArea_id CHAR(36), IN p_mandator_id CHAR(36))
BEGIN
  SELECT a.eduOffer_id AS id, a.sortOrder
  FROM tblTopicAreaCurriculumEduOffers a JOIN tblItems i ON i.id = a.eduOffer_id AND i.isTempVersion = 0
  WHERE a.topicArea_id = p_topicArea_id AND i.mandator_id = p_mandator_id AND i.deleted IS NULL
  ORDER BY a.sortOrder, i.title;
END //

-- Files the given items (assignments: item id and sort order) under the topic area in place of the mandator's ones there.
CREATE PROCEDURE sp_AssignItemsToTopicArea(IN p_topicArea_id CHAR(36), IN p_mandator_id CHAR(36))
BEGIN
  DELETE a FROM tblTopicAreaItems a JOIN tblItems i ON i.id = a.item_id AND i.isTempVersion = 0
  WHERE a.topicArea_id = p_topicArea_id AND i.mandator_id = p_mandator_id;
  INSERT INTO tblTopicAreaItems (topicArea_id, item_id, sortOrder)
  SELECT p_topicArea_id, n.`key`, MIN(IFNULL(n.value, 0)) FROM assignments n WHERE n.`key` IS NOT NULL GROUP BY n.`key`
  ON DUPLICATE KEY UPDATE sortOrder = VALUES(sortOrder);
END //

-- Files the given curricula (assignments: curriculum id and sort order) under the topic area in place of the mandator's ones.
CREATE PROCEDURE sp_AssignCurriculumEduOffersToTopicArea(IN p_topicArea_id CHAR(36), IN p_mandator_id CHAR(36))
BEGIN
  DELETE a FROM tblTopicAreaCurriculumEduOffers a JOIN tblItems i ON i.id = a.eduOffer_id AND i.isTempVersion = 0
  WHERE a.topicArea_id = p_topicArea_id AND i.mandator_id = p_mandator_id;
  INSERT INTO tblTopicAreaCurriculumEduOffers (topicArea_id, eduOffer_id, sortOrder)
  SELECT p_topicArea_id, n.`key`, MIN(IFNULL(n.value, 0)) FROM assignments n WHERE n.`key` IS NOT NULL GROUP BY n.`key`
  ON DUPLICATE KEY UPDATE sortOrder = VALUES(sortOrder);
END //

-- The mandator's qualifications (not deleted) the item counts towards in their main version: id and title.
CREATE PROCEDURE sp_GetQualificationsByItem(IN p_mandator_id CHAR(36), IN p_item_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  SELECT o.id, o.title, o.titleForLearners
  FROM tblQualificationItems q JOIN tblObjects o ON o.id = q.qualification_id AND o.isTempVersion = 0
  WHERE q.item_id = p_item_id AND q.isTempVersion = 0 AND o.objectType_id = 1 AND o.mandator_id = p_mandator_id AND o.deleted IS NULL
  ORDER BY o.title;
  SET RETURN_VALUE = 0;
END //

-- Makes the item count towards the qualification in its main version (that of its items, else of the qualification).
-- 1: there is no such qualification.
CREATE PROCEDURE sp_AssignItemToQualification(IN p_qualification_id CHAR(36), IN p_item_id CHAR(36), IN p_current_user_id INT, OUT RETURN_VALUE INT)
proc: BEGIN
  DECLARE v_version INT DEFAULT IFNULL((SELECT MAX(q.version) FROM tblQualificationItems q WHERE q.qualification_id = p_qualification_id AND q.isTempVersion = 0),
    (SELECT MAX(o.version) FROM tblObjects o WHERE o.id = p_qualification_id AND o.isTempVersion = 0 AND o.objectType_id = 1));
  IF v_version IS NULL THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  INSERT IGNORE INTO tblQualificationItems (qualification_id, version, isTempVersion, item_id) VALUES (p_qualification_id, v_version, 0, p_item_id);
  UPDATE tblObjects o SET o.modified = NOW(3), o.modifiedBy_user_id = p_current_user_id WHERE o.id = p_qualification_id AND o.isTempVersion = 0;
  SET RETURN_VALUE = 0;
END //

-- The item no longer counts towards the qualification.
CREATE PROCEDURE sp_RemoveItemFromQualification(IN p_qualification_id CHAR(36), IN p_item_id CHAR(36), IN p_current_user_id INT, OUT RETURN_VALUE INT)
BEGIN
  DELETE q FROM tblQualificationItems q WHERE q.qualification_id = p_qualification_id AND q.item_id = p_item_id AND q.isTempVersion = 0;
  IF ROW_COUNT() > 0 THEN
    UPDATE tblObjects o SET o.modified = NOW(3), o.modifiedBy_user_id = p_current_user_id WHERE o.id = p_qualification_id AND o.isTempVersion = 0;
  END IF;
  SET RETURN_VALUE = 0;
END //

-- The education time the user is credited with in the qualification: each passed status (not pre-deleted) in an item
-- that counts towards it, ended (else started) within [fromDate, untilDate), with the item's education time; with
-- onlyExternal only those of external items. By date.
CREATE PROCEDURE sp_GetUsersCreditPoints(IN p_user_id INT, IN p_fromDate DATETIME(3), IN p_untilDate DATETIME(3), IN p_qualification_id CHAR(36),
  IN p_onlyExternal BOOLEAN)
BEGIN
  SELECT s.id AS status_id, i.id AS item_id, IFNULL(i.titleForLearners, i.title) AS titleForLearners, i.itemType_id, s.startDate, s.endDate,
    i.educationTime, i.isExternal
  FROM tblUserItemStatus s
  JOIN tblItems i ON i.id = s.item_id AND i.isTempVersion = 0
  WHERE s.user_id = p_user_id AND s.progressState = 4 AND s.preDeleted IS NULL
    AND EXISTS(SELECT 1 FROM tblQualificationItems q WHERE q.qualification_id = p_qualification_id AND q.item_id = i.id AND q.isTempVersion = 0)
    AND IFNULL(s.endDate, s.startDate) >= p_fromDate AND IFNULL(s.endDate, s.startDate) < p_untilDate
    AND (IFNULL(p_onlyExternal, 0) = 0 OR i.isExternal = 1)
  ORDER BY IFNULL(s.endDate, s.startDate), titleForLearners;
END //

DELIMITER ;
