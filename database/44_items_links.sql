-- The temporary version of an item that a versioned save writes before its commit, and web links (tblLinks, versioned
-- like their item): the address they open and the category they are filed under.

CREATE TABLE tblLinks (
  id CHAR(36) NOT NULL,
  version INT NOT NULL DEFAULT 1,
  isTempVersion BOOLEAN NOT NULL DEFAULT 0,
  mandator_id CHAR(36) NOT NULL,
  category_id CHAR(36) NULL,
  url VARCHAR(2000) NULL,
  PRIMARY KEY (id, version)
);

DELIMITER //

-- Writes the item's next version (after its main one, 1 for a new item) as its only temporary version; version: its number.
CREATE PROCEDURE sp_CreateItemTempVersion(IN p_id CHAR(36), INOUT p_version INT, IN p_mandator_id CHAR(36), IN p_learningContent LONGTEXT,
  IN p_tag VARCHAR(400), IN p_tag2 VARCHAR(400), IN p_title VARCHAR(400), IN p_titleForLearners VARCHAR(400), IN p_description TEXT,
  IN p_itemType_id INT, IN p_isExternal INT, IN p_isVisibleInEducationCard INT, IN p_isAvailableForLearners INT, IN p_language_id INT,
  IN p_educationTime INT, IN p_canRescore INT, IN p_canRescoreAfterExpiration INT, IN p_globalRight INT, IN p_isReadonly INT,
  IN p_isLinkGenerated INT, IN p_isInfoLinkGenerated INT, IN p_image_file_id CHAR(36), IN p_current_user_id INT, IN p_isRateable TINYINT UNSIGNED,
  IN p_showRatingFromOthers TINYINT UNSIGNED, IN p_isAvailableForEduCatalog BOOLEAN, IN p_isRestrictedByTargetGroup BOOLEAN,
  IN p_costs DECIMAL(18,2), IN p_cancellationPolicy LONGTEXT, IN p_requirements LONGTEXT, IN p_contact_id CHAR(36),
  IN p_isPermissionRequired BOOLEAN, IN p_maximumParticipants INT, IN p_ratingReminderWeeks INT, IN p_firstReminderVariantTemplate_id CHAR(36),
  IN p_managerFirstReminderNotificationVariant_id CHAR(36), IN p_managerFirstReminderNotificationRecipients INT,
  IN p_secondReminderVariantTemplate_id CHAR(36), IN p_managerSecondReminderNotificationVariant_id CHAR(36),
  IN p_managerSecondReminderNotificationRecipients INT, IN p_expirationReminderVariantTemplate_id CHAR(36),
  IN p_beginReminderVariantTemplate_id CHAR(36), IN p_contentOwner VARCHAR(400), IN p_infoUrl VARCHAR(2000), IN p_certificate_id CHAR(36),
  IN p_learningType_id INT, IN p_overrideInitialMonths INT, IN p_overrideSpanMonths INT, IN p_overrideAlertSpanMonths INT,
  IN p_override2ndAlertSpanWeeks INT, IN p_requalificationPeriodType INT, IN p_newCreditPointsSpanMonths INT, IN p_certificationType INT,
  IN p_certYearlyInterval TINYINT UNSIGNED, IN p_certYearlyStartYear SMALLINT, IN p_owner_id INT, IN p_trainerInfo LONGTEXT,
  IN p_deleteAfterYears INT, OUT RETURN_VALUE INT)
BEGIN
  DECLARE v_created DATETIME(3);
  DECLARE v_createdBy, v_owner INT;
  DECLARE v_yearlyStatusReset, v_hasPrecondition BOOLEAN DEFAULT 0;
  SELECT i.version + 1, i.created, i.createdBy_user_id, i.owner_id, i.yearlyStatusReset, i.hasEducationTimePrecondition
    INTO p_version, v_created, v_createdBy, v_owner, v_yearlyStatusReset, v_hasPrecondition
  FROM tblItems i WHERE i.id = p_id AND i.isTempVersion = 0;
  IF v_created IS NULL THEN
    SET p_version = 1, v_created = NOW(3), v_createdBy = p_current_user_id;
  END IF;
  DELETE i FROM tblItems i WHERE i.id = p_id AND i.isTempVersion = 1;
  INSERT INTO tblItems (id, version, isTempVersion, mandator_id, itemType_id, title, titleForLearners, description, tag, tag2, language_id,
    learningType_id, learningContent, hasEducationTimePrecondition, certificate_id, isAvailableForLearners, isVisibleInEducationCard,
    educationTime, canRescore, canRescoreAfterExpiration, overrideInitialMonths, overrideSpanMonths, overrideAlertSpanMonths,
    override2ndAlertSpanWeeks, requalificationPeriodType, newCreditPointsSpanMonths, firstReminderVariantTemplate_id,
    secondReminderVariantTemplate_id, expirationReminderVariantTemplate_id, beginReminderVariantTemplate_id,
    managerFirstReminderNotificationVariant_id, managerFirstReminderNotificationRecipients, managerSecondReminderNotificationVariant_id,
    managerSecondReminderNotificationRecipients, globalRight, owner_id, isReadonly, isLinkGenerated, isInfoLinkGenerated, contentOwner,
    image_file_id, trainerInfo, isRateable, showRatingFromOthers, isAvailableForEduCatalog, isRestrictedByTargetGroup, costs,
    cancellationPolicy, requirements, contact_id, isPermissionRequired, maximumParticipants, ratingReminderWeeks, infoUrl,
    certificationType, certYearlyInterval, certYearlyStartYear, isExternal, yearlyStatusReset, statusDeleteAfterYears,
    created, createdBy_user_id, modified, modifiedBy_user_id)
  VALUES (p_id, p_version, 1, p_mandator_id, p_itemType_id, p_title, p_titleForLearners, p_description, p_tag, p_tag2, p_language_id,
    p_learningType_id, p_learningContent, v_hasPrecondition, NULLIF(p_certificate_id, '00000000-0000-0000-0000-000000000000'),
    IFNULL(p_isAvailableForLearners, 1), IFNULL(p_isVisibleInEducationCard, 1), IFNULL(p_educationTime, 0), IFNULL(p_canRescore, 0),
    IFNULL(p_canRescoreAfterExpiration, 0), p_overrideInitialMonths, p_overrideSpanMonths, p_overrideAlertSpanMonths,
    p_override2ndAlertSpanWeeks, p_requalificationPeriodType, p_newCreditPointsSpanMonths, p_firstReminderVariantTemplate_id,
    p_secondReminderVariantTemplate_id, p_expirationReminderVariantTemplate_id, p_beginReminderVariantTemplate_id,
    p_managerFirstReminderNotificationVariant_id, p_managerFirstReminderNotificationRecipients, p_managerSecondReminderNotificationVariant_id,
    p_managerSecondReminderNotificationRecipients, p_globalRight, IFNULL(p_owner_id, IFNULL(v_owner, p_current_user_id)), IFNULL(p_isReadonly, 0),
    IFNULL(p_isLinkGenerated, 0), IFNULL(p_isInfoLinkGenerated, 0), p_contentOwner, p_image_file_id, p_trainerInfo, IFNULL(p_isRateable, 0),
    IFNULL(p_showRatingFromOthers, 0), IFNULL(p_isAvailableForEduCatalog, 0), IFNULL(p_isRestrictedByTargetGroup, 0), p_costs,
    p_cancellationPolicy, p_requirements, p_contact_id, IFNULL(p_isPermissionRequired, 0), p_maximumParticipants, p_ratingReminderWeeks,
    p_infoUrl, p_certificationType, p_certYearlyInterval, p_certYearlyStartYear, IFNULL(p_isExternal, 0), v_yearlyStatusReset,
    p_deleteAfterYears, v_created, v_createdBy, NOW(3), p_current_user_id);
  REPLACE INTO tblItemVersions (item_id, version, title, titleForLearners, description, tag, createdBy_user_id)
  VALUES (p_id, p_version, p_title, p_titleForLearners, p_description, p_tag, p_current_user_id);
  SET RETURN_VALUE = 0;
END //

-- Writes the link's next version as its only temporary version; version: its number.
CREATE PROCEDURE sp_CreateLinkTempVersion(IN p_id CHAR(36), IN p_mandator_id CHAR(36), IN p_category_id CHAR(36), IN p_url VARCHAR(2000),
  INOUT p_version INT, OUT RETURN_VALUE INT)
BEGIN
  SELECT IFNULL(MAX(l.version), 0) + 1 INTO p_version FROM tblLinks l WHERE l.id = p_id AND l.isTempVersion = 0;
  DELETE l FROM tblLinks l WHERE l.id = p_id AND l.isTempVersion = 1;
  INSERT INTO tblLinks (id, version, isTempVersion, mandator_id, category_id, url) VALUES (p_id, p_version, 1, p_mandator_id, p_category_id, p_url);
  SET RETURN_VALUE = 0;
END //

-- Links with their item's columns: the one of id (its main version, or the item version given), else one page (pageIndex
-- from 0) of the user's mandator's links whose title has titleSearch and whose last editor's names have the
-- patterns. Deleted links only withDeleted. RecordsInDatabase: all that match.
CREATE PROCEDURE sp_GetLinksWithUser(IN p_id CHAR(36), IN p_userId INT, IN p_withDeleted BOOLEAN, IN p_version INT,
  IN p_titleSearch VARCHAR(400), IN p_modifiedByFirstnameSearch VARCHAR(400), IN p_modifiedByLastnameSearch VARCHAR(400),
  IN p_sortOrder INT, IN p_pageIndex INT, IN p_recordsPerPage INT, OUT RecordsInDatabase INT)
BEGIN
  DECLARE takeRows INT DEFAULT IFNULL(p_recordsPerPage, 2147483647);
  DECLARE skipRows INT DEFAULT IF(p_recordsPerPage IS NULL, 0, GREATEST(IFNULL(p_pageIndex, 0), 0) * p_recordsPerPage);
  DROP TEMPORARY TABLE IF EXISTS linkList;
  CREATE TEMPORARY TABLE linkList AS
    SELECT i.id AS Id, IFNULL(v.version, i.version) AS Version, i.mandator_id AS MandatorId, IFNULL(v.title, i.title) AS Title,
      IFNULL(v.titleForLearners, i.titleForLearners) AS TitleForLearners, IFNULL(v.description, i.description) AS Description,
      i.tag AS Tag, i.language_id AS LanguageId, l.url AS Url, l.category_id AS CategoryId, i.isAvailableForLearners AS IsAvailableForLearners,
      i.created AS Created, fn_UserName(i.createdBy_user_id) AS CreatedBy, i.createdBy_user_id AS CreatedByUserId,
      i.modified AS Modified, fn_UserName(i.modifiedBy_user_id) AS ModifiedBy, i.deleted AS Deleted, u.firstname, u.lastname
    FROM tblItems i
    JOIN tblLinks l ON l.id = i.id AND l.isTempVersion = 0
    LEFT JOIN tblItemVersions v ON v.item_id = i.id AND v.version = p_version
    LEFT JOIN tblUsers u ON u.user_id = i.modifiedBy_user_id
    WHERE i.isTempVersion = 0 AND (IFNULL(p_withDeleted, 0) = 1 OR i.deleted IS NULL)
      AND (p_id IS NULL OR i.id = p_id) AND (p_version IS NULL OR v.version IS NOT NULL)
      AND (p_id IS NOT NULL OR i.mandator_id = (SELECT x.mandator_id FROM tblUsers x WHERE x.user_id = p_userId))
      AND (p_titleSearch IS NULL OR i.title LIKE CONCAT('%', p_titleSearch, '%'))
      AND (p_modifiedByFirstnameSearch IS NULL OR u.firstname LIKE CONCAT('%', fn_LikePattern(p_modifiedByFirstnameSearch), '%'))
      AND (p_modifiedByLastnameSearch IS NULL OR u.lastname LIKE CONCAT('%', fn_LikePattern(p_modifiedByLastnameSearch), '%'));
  SELECT COUNT(*) INTO RecordsInDatabase FROM linkList;
  SELECT * FROM linkList ORDER BY Title LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE linkList;
END //

-- A link's information for its info page.
CREATE PROCEDURE sp_GetItemInfoLink(IN p_item_id CHAR(36))
BEGIN
  SELECT i.id, i.itemType_id, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners, i.description, i.tag, l.url, l.category_id,
    i.image_file_id, i.modified
  FROM tblItems i JOIN tblLinks l ON l.id = i.id AND l.isTempVersion = 0
  WHERE i.id = p_item_id AND i.isTempVersion = 0 AND i.deleted IS NULL;
END //

DELIMITER ;
