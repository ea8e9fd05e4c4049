-- Items: the columns an item's save keeps, its main versions (tblItemVersions), finding, reading and deleting items.

ALTER TABLE tblItems
  ADD COLUMN titleForLearners VARCHAR(400) NULL,
  ADD COLUMN tag VARCHAR(400) NULL,
  ADD COLUMN tag2 VARCHAR(400) NULL,
  ADD COLUMN language_id INT NULL,
  ADD COLUMN learningType_id INT NULL,
  ADD COLUMN learningContent LONGTEXT NULL,
  ADD COLUMN hasEducationTimePrecondition BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN certificate_id CHAR(36) NULL,
  ADD COLUMN isAvailableForLearners BOOLEAN NOT NULL DEFAULT 1,
  ADD COLUMN isVisibleInEducationCard BOOLEAN NOT NULL DEFAULT 1,
  ADD COLUMN educationTime INT NOT NULL DEFAULT 0,
  ADD COLUMN canRescore BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN canRescoreAfterExpiration BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN overrideInitialMonths INT NULL,
  ADD COLUMN overrideSpanMonths INT NULL,
  ADD COLUMN overrideAlertSpanMonths INT NULL,
  ADD COLUMN override2ndAlertSpanWeeks INT NULL,
  ADD COLUMN requalificationPeriodType INT NULL,
  ADD COLUMN newCreditPointsSpanMonths INT NULL,
  ADD COLUMN firstReminderVariantTemplate_id CHAR(36) NULL,
  ADD COLUMN secondReminderVariantTemplate_id CHAR(36) NULL,
  ADD COLUMN expirationReminderVariantTemplate_id CHAR(36) NULL,
  ADD COLUMN beginReminderVariantTemplate_id CHAR(36) NULL,
  ADD COLUMN managerFirstReminderNotificationVariant_id CHAR(36) NULL,
  ADD COLUMN managerFirstReminderNotificationRecipients INT NULL,
  ADD COLUMN managerSecondReminderNotificationVariant_id CHAR(36) NULL,
  ADD COLUMN managerSecondReminderNotificationRecipients INT NULL,
  ADD COLUMN globalRight INT NULL,
  ADD COLUMN owner_id INT NULL,
  ADD COLUMN isReadonly BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN isLinkGenerated BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN isInfoLinkGenerated BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN contentOwner VARCHAR(400) NULL,
  ADD COLUMN image_file_id CHAR(36) NULL,
  ADD COLUMN trainerInfo LONGTEXT NULL,
  ADD COLUMN isRateable BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN showRatingFromOthers BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN isAvailableForEduCatalog BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN isRestrictedByTargetGroup BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN costs DECIMAL(18,2) NULL,
  ADD COLUMN cancellationPolicy LONGTEXT NULL,
  ADD COLUMN requirements LONGTEXT NULL,
  ADD COLUMN contact_id CHAR(36) NULL,
  ADD COLUMN isPermissionRequired BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN maximumParticipants INT NULL,
  ADD COLUMN ratingReminderWeeks INT NULL,
  ADD COLUMN infoUrl VARCHAR(2000) NULL,
  ADD COLUMN certificationType INT NULL,
  ADD COLUMN certYearlyInterval TINYINT UNSIGNED NULL,
  ADD COLUMN certYearlyStartYear SMALLINT NULL,
  ADD COLUMN createdBy_user_id INT NULL,
  ADD COLUMN modified DATETIME(3) NULL,
  ADD COLUMN modifiedBy_user_id INT NULL,
  ADD COLUMN deletedBy_user_id INT NULL;

-- Each main version of an item as it was saved: what the version list and a read of an older version show.
CREATE TABLE tblItemVersions (
  item_id CHAR(36) NOT NULL,
  version INT NOT NULL,
  title VARCHAR(400) NULL,
  titleForLearners VARCHAR(400) NULL,
  description TEXT NULL,
  tag VARCHAR(400) NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  createdBy_user_id INT NULL,
  PRIMARY KEY (item_id, version)
);

DELIMITER //

-- Saves a new item (no item_id) or the next main version of one. With versionToUpdate other than the item's
-- main version nothing is saved: the main version is selected and RETURN_VALUE is -1. Else the item's id.
CREATE PROCEDURE sp_SaveItem(IN p_isAvailableForEduCatalog BOOLEAN, IN p_isRestrictedByTargetGroup BOOLEAN, IN p_costs DECIMAL(18,2),
  IN p_cancellationPolicy LONGTEXT, IN p_requirements LONGTEXT, IN p_contact_id CHAR(36), IN p_isPermissionRequired BOOLEAN,
  IN p_ratingReminderWeeks INT, IN p_infoUrl VARCHAR(2000), IN p_maximumParticipants INT, IN p_current_user_id INT, IN p_mandator_id CHAR(36),
  IN p_item_id CHAR(36), IN p_itemType_id INT, IN p_isExternal BOOLEAN, IN p_learningType_id INT, IN p_learningContent LONGTEXT,
  IN p_hasEducationTimePrecondition BOOLEAN, IN p_firstReminderVariantTemplate_id CHAR(36), IN p_secondReminderVariantTemplate_id CHAR(36),
  IN p_expirationReminderVariantTemplate_id CHAR(36), IN p_beginReminderVariantTemplate_id CHAR(36), IN p_certificate_id CHAR(36),
  IN p_tag VARCHAR(400), IN p_isAvailableForLearners BOOLEAN, IN p_isVisibleInEducationCard BOOLEAN, IN p_title VARCHAR(400),
  IN p_language_id INT, IN p_titleForLearners VARCHAR(400), IN p_description TEXT, IN p_educationTime INT, IN p_canRescore BOOLEAN,
  IN p_canRescoreAfterExpiration BOOLEAN, IN p_overrideInitialMonths INT, IN p_overrideSpanMonths INT, IN p_overrideAlertSpanMonths INT,
  IN p_override2ndAlertSpanWeeks INT, IN p_requalificationPeriodType INT, IN p_newCreditPointsSpanMonths INT, IN p_versionToUpdate INT,
  IN p_globalRight INT, IN p_owner_id INT, IN p_isReadonly BOOLEAN, IN p_isLinkGenerated BOOLEAN, IN p_isInfoLinkGenerated BOOLEAN,
  IN p_contentOwner VARCHAR(400), IN p_image_file_id CHAR(36), IN p_trainerInfo LONGTEXT, IN p_isRateable BOOLEAN,
  IN p_showRatingFromOthers BOOLEAN, IN p_deleteAfterYears INT, IN p_certificationType INT, IN p_certYearlyInterval TINYINT UNSIGNED,
  IN p_certYearlyStartYear SMALLINT, IN p_managerFirstReminderNotificationVariant_id CHAR(36),
  IN p_managerFirstReminderNotificationRecipients INT, IN p_managerSecondReminderNotificationVariant_id CHAR(36),
  IN p_managerSecondReminderNotificationRecipients INT, IN p_tag2 VARCHAR(400), OUT RETURN_VALUE INT)
proc: BEGIN
  DECLARE v_id CHAR(36) DEFAULT p_item_id;
  DECLARE v_version INT;
  IF p_certificate_id = '00000000-0000-0000-0000-000000000000' THEN
    SET p_certificate_id = NULL;
  END IF;
  IF v_id IS NULL THEN
    SET v_id = UUID(), v_version = 1;
    INSERT INTO tblItems (id, mandator_id, itemType_id, version, createdBy_user_id, owner_id) VALUES (v_id, p_mandator_id, p_itemType_id, 1, p_current_user_id, p_current_user_id);
  ELSE
    SELECT i.version INTO v_version FROM tblItems i WHERE i.id = v_id FOR UPDATE;
    IF v_version IS NULL THEN
      SET RETURN_VALUE = 1;
      LEAVE proc;
    END IF;
    IF p_versionToUpdate IS NOT NULL AND p_versionToUpdate <> v_version THEN
      SELECT v_version AS mainVersion;
      SET RETURN_VALUE = -1;
      LEAVE proc;
    END IF;
    SET v_version = v_version + 1;
  END IF;
  UPDATE tblItems i SET i.version = v_version, i.itemType_id = p_itemType_id, i.isExternal = IFNULL(p_isExternal, 0),
    i.learningType_id = p_learningType_id, i.learningContent = p_learningContent, i.hasEducationTimePrecondition = IFNULL(p_hasEducationTimePrecondition, 0),
    i.firstReminderVariantTemplate_id = p_firstReminderVariantTemplate_id, i.secondReminderVariantTemplate_id = p_secondReminderVariantTemplate_id,
    i.expirationReminderVariantTemplate_id = p_expirationReminderVariantTemplate_id, i.beginReminderVariantTemplate_id = p_beginReminderVariantTemplate_id,
    i.certificate_id = p_certificate_id, i.tag = p_tag, i.tag2 = p_tag2, i.isAvailableForLearners = IFNULL(p_isAvailableForLearners, 1),
    i.isVisibleInEducationCard = IFNULL(p_isVisibleInEducationCard, 1), i.title = p_title, i.language_id = p_language_id,
    i.titleForLearners = p_titleForLearners, i.description = p_description, i.educationTime = IFNULL(p_educationTime, 0),
    i.canRescore = IFNULL(p_canRescore, 0), i.canRescoreAfterExpiration = IFNULL(p_canRescoreAfterExpiration, 0),
    i.overrideInitialMonths = p_overrideInitialMonths, i.overrideSpanMonths = p_overrideSpanMonths, i.overrideAlertSpanMonths = p_overrideAlertSpanMonths,
    i.override2ndAlertSpanWeeks = p_override2ndAlertSpanWeeks, i.requalificationPeriodType = p_requalificationPeriodType,
    i.newCreditPointsSpanMonths = p_newCreditPointsSpanMonths, i.globalRight = IFNULL(p_globalRight, i.globalRight),
    i.owner_id = IFNULL(p_owner_id, i.owner_id), i.isReadonly = IFNULL(p_isReadonly, 0), i.isLinkGenerated = IFNULL(p_isLinkGenerated, 0),
    i.isInfoLinkGenerated = IFNULL(p_isInfoLinkGenerated, 0), i.contentOwner = p_contentOwner, i.image_file_id = p_image_file_id,
    i.trainerInfo = p_trainerInfo, i.isRateable = IFNULL(p_isRateable, 0), i.showRatingFromOthers = IFNULL(p_showRatingFromOthers, 0),
    i.statusDeleteAfterYears = p_deleteAfterYears, i.certificationType = p_certificationType, i.certYearlyInterval = p_certYearlyInterval,
    i.certYearlyStartYear = p_certYearlyStartYear, i.managerFirstReminderNotificationVariant_id = p_managerFirstReminderNotificationVariant_id,
    i.managerFirstReminderNotificationRecipients = p_managerFirstReminderNotificationRecipients,
    i.managerSecondReminderNotificationVariant_id = p_managerSecondReminderNotificationVariant_id,
    i.managerSecondReminderNotificationRecipients = p_managerSecondReminderNotificationRecipients,
    i.isAvailableForEduCatalog = IFNULL(p_isAvailableForEduCatalog, 0), i.isRestrictedByTargetGroup = IFNULL(p_isRestrictedByTargetGroup, 0),
    i.costs = p_costs, i.cancellationPolicy = p_cancellationPolicy, i.requirements = p_requirements, i.contact_id = p_contact_id,
    i.isPermissionRequired = IFNULL(p_isPermissionRequired, 0), i.maximumParticipants = p_maximumParticipants,
    i.ratingReminderWeeks = p_ratingReminderWeeks, i.infoUrl = p_infoUrl, i.modified = NOW(3), i.modifiedBy_user_id = p_current_user_id
  WHERE i.id = v_id;
  INSERT INTO tblItemVersions (item_id, version, title, titleForLearners, description, tag, createdBy_user_id)
  VALUES (v_id, v_version, p_title, p_titleForLearners, p_description, p_tag, p_current_user_id);
  SELECT v_id AS id;
  SET RETURN_VALUE = 0;
END //

-- An item with its names of users; with version its title, titles and description as that main version had them.
CREATE PROCEDURE sp_GetItemData(IN p_item_id CHAR(36), IN p_version INT, IN p_user_id INT, IN p_session_id CHAR(36))
BEGIN
  SELECT i.id, i.mandator_id, i.itemType_id, i.isExternal, i.yearlyStatusReset, i.created, i.deleted, i.tag, i.tag2, i.language_id,
    i.learningType_id, i.learningContent, i.hasEducationTimePrecondition, i.certificate_id, i.isAvailableForLearners,
    i.isVisibleInEducationCard, i.educationTime, i.canRescore, i.canRescoreAfterExpiration, i.overrideInitialMonths, i.overrideSpanMonths,
    i.overrideAlertSpanMonths, i.override2ndAlertSpanWeeks, i.requalificationPeriodType, i.newCreditPointsSpanMonths,
    i.firstReminderVariantTemplate_id, i.secondReminderVariantTemplate_id, i.expirationReminderVariantTemplate_id,
    i.beginReminderVariantTemplate_id, i.managerFirstReminderNotificationVariant_id, i.managerFirstReminderNotificationRecipients,
    i.managerSecondReminderNotificationVariant_id, i.managerSecondReminderNotificationRecipients, i.owner_id, i.isReadonly,
    i.isLinkGenerated, i.isInfoLinkGenerated, i.contentOwner, i.image_file_id, i.trainerInfo, i.isRateable, i.showRatingFromOthers,
    i.isAvailableForEduCatalog, i.isRestrictedByTargetGroup, i.costs, i.cancellationPolicy, i.requirements, i.contact_id,
    i.isPermissionRequired, i.maximumParticipants, i.ratingReminderWeeks, i.infoUrl, i.certificationType, i.certYearlyInterval,
    i.certYearlyStartYear, i.createdBy_user_id, i.modified, i.modifiedBy_user_id, i.deletedBy_user_id, IFNULL(v.title, i.title) AS title, IFNULL(v.titleForLearners, IFNULL(i.titleForLearners, i.title)) AS titleForLearners,
    IFNULL(v.titleForLearners, i.titleForLearners) AS titleForLearnersAdmin, IFNULL(v.description, i.description) AS description,
    IFNULL(v.version, i.version) AS version, i.globalRight AS right_global, i.statusDeleteAfterYears AS deleteAfterYears,
    fn_UserName(i.createdBy_user_id) AS createdBy, fn_UserName(i.modifiedBy_user_id) AS modifiedBy
  FROM tblItems i LEFT JOIN tblItemVersions v ON v.item_id = i.id AND v.version = p_version
  WHERE i.id = p_item_id AND (p_version IS NULL OR v.version IS NOT NULL);
END //

CREATE PROCEDURE sp_GetItemInfoBase(IN p_item_id CHAR(36), IN p_version INT)
BEGIN
  CALL sp_GetItemData(p_item_id, p_version, NULL, NULL);
END //

-- The main versions of an item, newest first.
CREATE PROCEDURE sp_GetItemVersions(IN p_item_id CHAR(36))
BEGIN
  SELECT v.item_id, v.version, v.title, v.titleForLearners, v.created, fn_UserName(v.createdBy_user_id) AS createdBy,
    CAST(v.version = i.version AS UNSIGNED) AS isMainVersion
  FROM tblItemVersions v JOIN tblItems i ON i.id = v.item_id
  WHERE v.item_id = p_item_id ORDER BY v.version DESC;
END //

-- The item's main version saved last at or before created (its newest without created).
CREATE PROCEDURE sp_GetLastValidMainVersion(IN p_item_id CHAR(36), IN p_created DATETIME(3))
BEGIN
  SELECT v.version AS itemVersion FROM tblItemVersions v
  WHERE v.item_id = p_item_id AND (p_created IS NULL OR v.created <= p_created)
  ORDER BY v.version DESC LIMIT 1;
END //

CREATE PROCEDURE sp_GetItemTitle(IN p_item_id CHAR(36), IN p_version INT)
BEGIN
  SELECT IFNULL(v.title, i.title) FROM tblItems i LEFT JOIN tblItemVersions v ON v.item_id = i.id AND v.version = p_version
  WHERE i.id = p_item_id;
END //

CREATE PROCEDURE sp_GetItemMandator(IN p_item_id CHAR(36), IN p_version INT)
BEGIN
  SELECT i.mandator_id FROM tblItems i WHERE i.id = p_item_id;
END //

-- The mandator's items (not deleted) with the tag, in either of its tag columns.
CREATE PROCEDURE sp_GetItemByTag(IN p_mandator_id CHAR(36), IN p_tag VARCHAR(400))
BEGIN
  SELECT i.id FROM tblItems i WHERE i.mandator_id = p_mandator_id AND i.deleted IS NULL AND (i.tag = p_tag OR i.tag2 = p_tag);
END //

CREATE PROCEDURE sp_GetItemByTitle(IN p_mandator_id CHAR(36), IN p_title VARCHAR(400), IN p_itemType INT)
BEGIN
  SELECT i.id FROM tblItems i WHERE i.mandator_id = p_mandator_id AND i.deleted IS NULL AND i.title = p_title AND i.itemType_id = p_itemType;
END //

-- 1: another item of the mandator, not deleted, has the tag.
CREATE PROCEDURE sp_IsItemUniqueTag(IN p_mandator_id CHAR(36), IN p_tag VARCHAR(400), IN p_excluded_id CHAR(36), IN p_version INT, OUT RETURN_VALUE INT)
BEGIN
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblItems i WHERE i.mandator_id = p_mandator_id AND i.deleted IS NULL AND i.tag = p_tag
    AND i.id <> IFNULL(p_excluded_id, '')), 1, 0);
END //

-- Marks an item deleted. 1: no such item, or it is deleted already.
CREATE PROCEDURE sp_DeleteItem(IN p_current_user_id INT, IN p_item_id CHAR(36), IN p_combineModules INT, OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblItems i SET i.deleted = NOW(3), i.deletedBy_user_id = p_current_user_id WHERE i.id = p_item_id AND i.deleted IS NULL;
  SET RETURN_VALUE = IF(ROW_COUNT() = 1, 0, 1);
END //

-- The users with a booking request for the item, to be told of its deletion.
CREATE PROCEDURE sp_GetUsersRequestingItem(IN p_item_id CHAR(36))
BEGIN
  SELECT DISTINCT u.user_id, u.Language_ID, u.mandator_id, u.descUserCn
  FROM tblUserItemRequests r JOIN tblUsers u ON u.user_id = r.user_id WHERE r.item_id = p_item_id;
END //

DELIMITER ;
