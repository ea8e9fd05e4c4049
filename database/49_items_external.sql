-- External items (trainings taken outside, entered by an administrator): their dates, target, organizer, course units
-- and place (tblExternalItems, versioned like their item), and the item row as the item models read it.

CREATE TABLE tblExternalItems (
  id CHAR(36) NOT NULL,
  version INT NOT NULL DEFAULT 1,
  isTempVersion BOOLEAN NOT NULL DEFAULT 0,
  startDate DATETIME(3) NULL,
  endDate DATETIME(3) NULL,
  target LONGTEXT NULL,
  organizer VARCHAR(1000) NULL,
  courseunits VARCHAR(1000) NULL,
  location VARCHAR(1000) NULL,
  externalItemCategory_id CHAR(36) NULL,
  PRIMARY KEY (id, version)
);

-- The target groups and organisation units an item is offered to in the education catalog.
CREATE TABLE tblItemEduCatalogTargetGroups (
  item_id CHAR(36) NOT NULL,
  targetGroup_id INT NOT NULL,
  PRIMARY KEY (item_id, targetGroup_id)
);

CREATE TABLE tblItemEduCatalogOrgUnits (
  item_id CHAR(36) NOT NULL,
  organisationUnit_id CHAR(36) NOT NULL,
  PRIMARY KEY (item_id, organisationUnit_id)
);

DELIMITER //

-- The item in the given version (its main version where version is NULL) as Core.DTO.Item reads it.
CREATE PROCEDURE sp_GetItem(IN p_id CHAR(36), IN p_version INT, IN p_current_user_id INT)
BEGIN
  SELECT i.id AS Id, i.mandator_id AS MandatorId, IFNULL(v.version, i.version) AS Version, i.itemType_id AS ItemTypeId, i.isExternal AS IsExternal,
    i.learningType_id AS LearningTypeId, i.learningContent AS LearningContent, i.certificate_id AS CertificateId,
    i.isAvailableForLearners AS IsAvailableForLearners, i.isVisibleInEducationCard AS IsVisibleInEducationCard, IFNULL(v.title, i.title) AS Title,
    IFNULL(v.titleForLearners, i.titleForLearners) AS TitleForLearners, IFNULL(v.tag, i.tag) AS Tag, i.tag2 AS Tag2,
    IFNULL(v.description, i.description) AS Description, i.language_id AS LanguageId, i.educationTime AS EducationTime, i.canRescore AS CanRescore,
    i.canRescoreAfterExpiration AS CanRescoreAfterExpiration, i.hasEducationTimePrecondition AS HasEducationTimePrecondition,
    i.overrideInitialMonths AS OverrideInitialMonths, i.overrideSpanMonths AS OverrideSpanMonths, i.overrideAlertSpanMonths AS OverrideAlertSpanMonths,
    i.override2ndAlertSpanWeeks AS Override2ndAlertSpanWeeks, i.requalificationPeriodType AS RequalificationPeriodType,
    i.newCreditPointsSpanMonths AS RequalificationSpanMonths, i.firstReminderVariantTemplate_id AS FirstReminderVariantTemplateId,
    i.secondReminderVariantTemplate_id AS SecondReminderVariantTemplateId, i.expirationReminderVariantTemplate_id AS ExpirationReminderVariantTemplateId,
    i.beginReminderVariantTemplate_id AS BeginReminderVariantTemplateId, i.globalRight AS RightGlobal, i.owner_id AS OwnerId, i.isReadonly AS IsReadonly,
    i.isLinkGenerated AS IsLinkGenerated, i.isInfoLinkGenerated AS IsInfoLinkGenerated, i.image_file_id AS ImageFileId, i.trainerInfo AS TrainerInfo,
    i.isRateable AS IsRateable, i.showRatingFromOthers AS ShowRatingFromOthers, i.isAvailableForEduCatalog AS IsAvailableForEduCatalog,
    i.isRestrictedByTargetGroup AS IsRestrictedByTargetGroup, i.costs AS Costs, i.cancellationPolicy AS CancellationPolicy,
    i.requirements AS Requirements, i.contact_id AS ContactId, i.isPermissionRequired AS IsPermissionRequired,
    i.maximumParticipants AS MaximumParticipants, i.ratingReminderWeeks AS RatingReminderWeeks, i.statusDeleteAfterYears AS DeleteAfterYears,
    IFNULL(i.certificationType, 0) AS CertificationType, i.certYearlyInterval AS CertYearlyInterval, i.certYearlyStartYear AS CertYearlyStartYear,
    i.managerFirstReminderNotificationVariant_id AS ManagerFirstReminderNotificationVariantId,
    i.managerFirstReminderNotificationRecipients AS ManagerFirstReminderNotificationRecipients,
    i.managerSecondReminderNotificationVariant_id AS ManagerSecondReminderNotificationVariantId,
    i.managerSecondReminderNotificationRecipients AS ManagerSecondReminderNotificationRecipients, i.contentOwner AS ContentOwner,
    i.infoUrl AS InfoUrl, i.created AS Created, fn_UserName(i.createdBy_user_id) AS CreatedBy, i.createdBy_user_id AS CreatedByUserId,
    i.modified AS Modified, fn_UserName(i.modifiedBy_user_id) AS ModifiedBy
  FROM tblItems i LEFT JOIN tblItemVersions v ON v.item_id = i.id AND v.version = p_version
  WHERE i.id = p_id AND i.isTempVersion = 0 AND i.deleted IS NULL AND (p_version IS NULL OR v.version IS NOT NULL);
END //

-- Sets the target groups (availableTargetGroup_ids) and organisation units (availableOrgUnits_ids) that the item is offered
-- to in the education catalog.
CREATE PROCEDURE sp_SaveAvailabilityForEduCatalog(IN p_item_id CHAR(36))
BEGIN
  DELETE t FROM tblItemEduCatalogTargetGroups t WHERE t.item_id = p_item_id;
  INSERT INTO tblItemEduCatalogTargetGroups (item_id, targetGroup_id)
  SELECT DISTINCT p_item_id, l.value FROM availableTargetGroup_ids l WHERE l.value IS NOT NULL;
  DELETE o FROM tblItemEduCatalogOrgUnits o WHERE o.item_id = p_item_id;
  INSERT INTO tblItemEduCatalogOrgUnits (item_id, organisationUnit_id)
  SELECT DISTINCT p_item_id, l.value FROM availableOrgUnits_ids l WHERE l.value IS NOT NULL;
END //

CREATE PROCEDURE sp_GetAvailabilityForEduCatalog(IN p_item_id CHAR(36))
BEGIN
  SELECT t.targetGroup_id, (SELECT g.title FROM tblTargetGroups g WHERE g.id = t.targetGroup_id AND g.isTempVersion = 0 LIMIT 1) AS targetGroupName
  FROM tblItemEduCatalogTargetGroups t WHERE t.item_id = p_item_id ORDER BY t.targetGroup_id;
END //

CREATE PROCEDURE sp_GetAvailabilityForOrgUnitsEduCatalog(IN p_item_id CHAR(36))
BEGIN
  SELECT o.organisationUnit_id FROM tblItemEduCatalogOrgUnits o WHERE o.item_id = p_item_id ORDER BY o.organisationUnit_id;
END //

-- Writes the external item's next version as its only temporary version; version: its number.
CREATE PROCEDURE sp_CreateExternalItemTempVersion(IN p_id CHAR(36), IN p_target LONGTEXT, IN p_startdate DATETIME(3), IN p_enddate DATETIME(3),
  IN p_location VARCHAR(1000), IN p_courseunits VARCHAR(1000), IN p_organizer VARCHAR(1000), IN p_externalItemCategory_id CHAR(36),
  INOUT p_version INT, OUT RETURN_VALUE INT)
BEGIN
  SELECT IFNULL(MAX(e.version), 0) + 1 INTO p_version FROM tblExternalItems e WHERE e.id = p_id AND e.isTempVersion = 0;
  DELETE e FROM tblExternalItems e WHERE e.id = p_id AND e.isTempVersion = 1;
  INSERT INTO tblExternalItems (id, version, isTempVersion, startDate, endDate, target, organizer, courseunits, location, externalItemCategory_id)
  VALUES (p_id, p_version, 1, p_startdate, p_enddate, p_target, p_organizer, p_courseunits, p_location, p_externalItemCategory_id);
  SET RETURN_VALUE = 0;
END //

-- The external item with its item's columns (the table keeps its main version only).
CREATE PROCEDURE sp_GetExternalItemForUser(IN p_id CHAR(36), IN p_user_id INT, IN p_version INT)
BEGIN
  SELECT e.id AS Id, e.version AS Version, e.startDate AS StartDate, e.endDate AS EndDate, e.target AS Target, e.organizer AS Organizer,
    e.courseunits AS CourseUnits, e.location AS Location, e.externalItemCategory_id AS ExternalItemCategoryId,
    i.title, i.titleForLearners, i.description, i.itemType_id, i.mandator_id, i.educationTime, i.isReadonly AS isReadOnly
  FROM tblExternalItems e JOIN tblItems i ON i.id = e.id AND i.isTempVersion = 0
  WHERE e.id = p_id AND e.isTempVersion = 0 AND i.deleted IS NULL;
END //

DELIMITER ;

DELIMITER //

-- The target groups (id, title) of the mandator through which a user sees a test in the catalog: those the test's item
-- is offered to and the user belongs to.
CREATE PROCEDURE sp_GetTargetGroupsByTest(IN p_test_id CHAR(36), IN p_mandator_id CHAR(36), IN p_user_id INT)
BEGIN
  SELECT t.id, t.title
  FROM tblTargetGroups t
  JOIN tblItemEduCatalogTargetGroups c ON c.targetGroup_id = t.id AND c.item_id = p_test_id
  JOIN tblUsersTargetGroups u ON u.targetGroup_id = t.id AND u.UserCn = p_user_id
  WHERE t.isTempVersion = 0 AND t.mandator_id = p_mandator_id
  ORDER BY t.title;
END //

DELIMITER ;
