-- Mail templates of the mandators: settings and recipients per template, texts per language,
-- placeholders, and variants (standard ones, and variants for organisation units).

CREATE TABLE tblMailTemplateCategories (
  id INT NOT NULL PRIMARY KEY,
  codekey VARCHAR(200) NOT NULL,
  sortOrder INT NOT NULL DEFAULT 0
);

-- A variant of the template parentCodekey (variantType: MailTemplateVariantType).
CREATE TABLE tblMailTemplateVariant (
  id CHAR(36) NOT NULL PRIMARY KEY,
  parentCodekey VARCHAR(256) NOT NULL,
  variantType TINYINT UNSIGNED NOT NULL DEFAULT 0
);

-- The organisation units whose users get an organisation-unit variant.
CREATE TABLE tblMailTemplateVariantOrgUnits (
  variant_id CHAR(36) NOT NULL,
  organisationUnit_id CHAR(36) NOT NULL,
  PRIMARY KEY (variant_id, organisationUnit_id)
);

-- A mandator's template (the *Receive columns: MailRecipientType).
CREATE TABLE tblMailTemplates (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  codekey VARCHAR(256) NOT NULL,
  category_id INT NULL,
  activated BOOLEAN NOT NULL DEFAULT 1,
  isSysMessage INT NOT NULL DEFAULT 0,
  messageSensitivityHeader INT NOT NULL DEFAULT 0,
  supportsRecipientAssignment BOOLEAN NOT NULL DEFAULT 1,
  isMessageForAffectedUser BOOLEAN NOT NULL DEFAULT 0,
  variant_id CHAR(36) NULL,
  currentUserReceive SMALLINT NOT NULL DEFAULT 0,
  affectedUserReceive SMALLINT NOT NULL DEFAULT 1,
  specificUsersReceive SMALLINT NOT NULL DEFAULT 0,
  specificUsersGroup_id INT NULL,
  notificationMailAddressesReceive SMALLINT NOT NULL DEFAULT 0,
  notificationMailAddresses TEXT NULL,
  roleReceive SMALLINT NOT NULL DEFAULT 0,
  role_id INT NULL,
  organisationRolesReceive SMALLINT NOT NULL DEFAULT 0,
  targetGroupManagersReceive SMALLINT NOT NULL DEFAULT 0,
  usersByItemReceive SMALLINT NOT NULL DEFAULT 0,
  usersBySelfRegistrationLinkReceive SMALLINT NOT NULL DEFAULT 0,
  trainingNotificationAddressesReceive SMALLINT NOT NULL DEFAULT 0,
  documentNotificationAddressesReceive SMALLINT NOT NULL DEFAULT 0,
  trainersReceive SMALLINT NOT NULL DEFAULT 0,
  trainerBossesReceive SMALLINT NOT NULL DEFAULT 0,
  trainingOrganizerReceive SMALLINT NOT NULL DEFAULT 0,
  trainingLocation SMALLINT NOT NULL DEFAULT 0,
  hotelReceive SMALLINT NOT NULL DEFAULT 0,
  organisationUnitManagersReceive SMALLINT NOT NULL DEFAULT 0,
  organisationUnitDelegatesReceive SMALLINT NOT NULL DEFAULT 0,
  groupMailboxReceive SMALLINT NOT NULL DEFAULT 0,
  senderType SMALLINT NOT NULL DEFAULT 0,
  signatureType SMALLINT NOT NULL DEFAULT 0,
  modified DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  modifiedBy_user_id INT NULL,
  UNIQUE KEY (mandator_id, codekey)
);

-- A template's subject and body in a language (a mandator's own, else the text resources apply).
CREATE TABLE tblMailTemplateContents (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  codekey VARCHAR(256) NOT NULL,
  language_id INT NOT NULL,
  subject VARCHAR(2000) NULL,
  body LONGTEXT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  UNIQUE KEY (mandator_id, codekey, language_id)
);

CREATE TABLE tblMailTemplatePlaceholders (
  codekey VARCHAR(256) NOT NULL,
  placeholder VARCHAR(400) NOT NULL,
  PRIMARY KEY (codekey, placeholder)
);

DELIMITER //

-- 1: no such template.
CREATE PROCEDURE sp_ChangeMailTemplate(IN id CHAR(36), IN codekey VARCHAR(256), IN category_id INT, IN activated INT, IN current_user_id INT,
  IN messageSensitivityHeader INT, OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblMailTemplates t SET t.codekey = codekey, t.category_id = category_id, t.activated = activated,
    t.messageSensitivityHeader = IFNULL(messageSensitivityHeader, 0), t.modified = NOW(3), t.modifiedBy_user_id = current_user_id
  WHERE t.id = id;
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblMailTemplates t WHERE t.id = id), 0, 1);
END //

CREATE PROCEDURE sp_ChangeMailTemplateContents(IN mandator_id CHAR(36), IN codekey VARCHAR(256), IN language_id INT, IN subject VARCHAR(2000), IN body LONGTEXT)
BEGIN
  INSERT INTO tblMailTemplateContents (id, mandator_id, codekey, language_id, subject, body) VALUES (UUID(), mandator_id, codekey, language_id, subject, body)
  ON DUPLICATE KEY UPDATE subject = VALUES(subject), body = VALUES(body);
END //

-- The placeholders of a template become the listed ones (temporary table tblPlaceholders, typeStringList).
CREATE PROCEDURE sp_ChangeMailTemplatePlaceholders(IN codekey VARCHAR(256))
BEGIN
  DELETE p FROM tblMailTemplatePlaceholders p WHERE p.codekey = codekey;
  INSERT IGNORE INTO tblMailTemplatePlaceholders (codekey, placeholder) SELECT codekey, l.value FROM tblPlaceholders l WHERE l.value IS NOT NULL;
END //

CREATE PROCEDURE sp_RemoveMailTemplateContents(IN mandator_id CHAR(36), IN codekey VARCHAR(256), IN language_id INT)
BEGIN
  DELETE c FROM tblMailTemplateContents c WHERE c.mandator_id = mandator_id AND c.codekey = codekey AND c.language_id = language_id;
END //

-- 1: the mandator has no such template.
CREATE PROCEDURE sp_ChangeMailTemplateRecipients(IN mandator_id CHAR(36), IN codekey VARCHAR(256), IN currentUserReceive SMALLINT,
  IN effectedUserReceive SMALLINT, IN specificUsersReceive SMALLINT, IN organisationRolesReceive SMALLINT, IN targetGroupManagersReceive SMALLINT,
  IN usersByItemReceive SMALLINT, IN usersBySelfRegistrationLinkReceive SMALLINT, IN trainingNotificationAddressesReceive SMALLINT,
  IN documentNotificationAddressesReceive SMALLINT, IN trainersReceive SMALLINT, IN trainerBossesReceive SMALLINT, IN trainingOrganizerReceive SMALLINT,
  IN trainingLocation SMALLINT, IN hotelReceive SMALLINT, IN roleReceive SMALLINT, IN notificationMailAddressesReceive SMALLINT,
  IN organisationUnitManagersReceive SMALLINT, IN organisationUnitDelegatesReceive SMALLINT, IN senderType SMALLINT, IN signatureType SMALLINT,
  IN groupMailboxReceive SMALLINT, IN specificUsersGroup_id INT, IN notificationMailAddresses TEXT, IN role_id INT, OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblMailTemplates t SET t.currentUserReceive = currentUserReceive, t.affectedUserReceive = effectedUserReceive,
    t.specificUsersReceive = specificUsersReceive, t.organisationRolesReceive = organisationRolesReceive,
    t.targetGroupManagersReceive = targetGroupManagersReceive, t.usersByItemReceive = usersByItemReceive,
    t.usersBySelfRegistrationLinkReceive = usersBySelfRegistrationLinkReceive, t.trainingNotificationAddressesReceive = trainingNotificationAddressesReceive,
    t.documentNotificationAddressesReceive = documentNotificationAddressesReceive, t.trainersReceive = trainersReceive,
    t.trainerBossesReceive = trainerBossesReceive, t.trainingOrganizerReceive = trainingOrganizerReceive, t.trainingLocation = trainingLocation,
    t.hotelReceive = hotelReceive, t.roleReceive = roleReceive, t.notificationMailAddressesReceive = notificationMailAddressesReceive,
    t.organisationUnitManagersReceive = organisationUnitManagersReceive, t.organisationUnitDelegatesReceive = organisationUnitDelegatesReceive,
    t.senderType = senderType, t.signatureType = signatureType, t.groupMailboxReceive = groupMailboxReceive,
    t.specificUsersGroup_id = specificUsersGroup_id, t.notificationMailAddresses = notificationMailAddresses, t.role_id = role_id, t.modified = NOW(3)
  WHERE t.mandator_id = mandator_id AND t.codekey = codekey;
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblMailTemplates t WHERE t.mandator_id = mandator_id AND t.codekey = codekey), 0, 1);
END //

-- The columns of templates as MailTemplate and the template lists read them.
CREATE PROCEDURE sp_SelectMailTemplates(IN whereId CHAR(36), IN whereMandator CHAR(36), IN whereCodekey VARCHAR(256))
BEGIN
  SELECT t.id AS Id, t.id, t.mandator_id, t.codekey AS CodeKey, t.category_id AS categoryId, t.activated AS Activated, t.isSysMessage,
    t.messageSensitivityHeader AS MessageSensitivityHeader, t.supportsRecipientAssignment AS SupportsRecipientAssignment,
    t.isMessageForAffectedUser AS IsMessageForAffectedUser, t.variant_id, v.parentCodekey AS parentCodeKey, v.variantType,
    t.variant_id IS NOT NULL AS isVariantTemplate,
    t.currentUserReceive AS CurrentUserReceive, t.affectedUserReceive AS AffectedUserReceive, t.specificUsersReceive AS SpecificUsersReceive,
    t.specificUsersGroup_id AS SpecificUsersGroupId, t.notificationMailAddressesReceive AS NotificationMailAddressesReceive,
    t.notificationMailAddresses AS NotificationMailAddresses, t.roleReceive AS RoleReceive, t.role_id AS RoleId,
    t.organisationRolesReceive AS OrganisationRolesReceive, t.targetGroupManagersReceive AS TargetGroupManagersReceive,
    t.usersByItemReceive AS UsersByItemReceive, t.usersBySelfRegistrationLinkReceive AS UsersBySelfRegistrationLinkReceive,
    t.trainingNotificationAddressesReceive AS TrainingNotificationAddressesReceive,
    t.documentNotificationAddressesReceive AS DocumentNotificationAddressesReceive, t.trainersReceive AS TrainersReceive,
    t.trainerBossesReceive AS TrainerBossesReceive, t.trainingOrganizerReceive AS TrainingOrganizerReceive, t.trainingLocation AS TrainingLocation,
    t.hotelReceive AS HotelReceive, t.organisationUnitManagersReceive AS OrganisationUnitManagersReceive,
    t.organisationUnitDelegatesReceive AS OrganisationUnitDelegatesReceive, t.groupMailboxReceive AS GroupMailboxReceive,
    t.senderType, t.signatureType, t.modified
  FROM tblMailTemplates t LEFT JOIN tblMailTemplateVariant v ON v.id = t.variant_id
  WHERE (whereId IS NULL OR t.id = whereId) AND (whereMandator IS NULL OR t.mandator_id = whereMandator)
    AND (whereCodekey IS NULL OR t.codekey = whereCodekey);
END //

CREATE PROCEDURE sp_GetMailTemplateDataFromCodekey(IN mandator_id CHAR(36), IN codekey VARCHAR(256))
BEGIN
  CALL sp_SelectMailTemplates(NULL, mandator_id, codekey);
END //

CREATE PROCEDURE fn_GetMailTemplateById(IN id CHAR(36))
BEGIN
  CALL sp_SelectMailTemplates(id, NULL, NULL);
END //

-- The organisation-unit variant of a template that applies to the user (through one of the
-- user's organisation units), else the template itself.
CREATE PROCEDURE sp_GetMailTemplateOUVariantForUser(IN userId INT, IN baseTemplateCodekey VARCHAR(256))
BEGIN
  DECLARE mandatorId CHAR(36);
  DECLARE variantCodekey VARCHAR(256);
  SELECT u.mandator_id INTO mandatorId FROM tblUsers u WHERE u.user_id = userId;
  SELECT t.codekey INTO variantCodekey
  FROM tblMailTemplates t JOIN tblMailTemplateVariant v ON v.id = t.variant_id
    JOIN tblMailTemplateVariantOrgUnits o ON o.variant_id = v.id JOIN tblUserOrganisationUnits uo ON uo.organisationUnit_id = o.organisationUnit_id
  WHERE t.mandator_id = mandatorId AND v.parentCodekey = baseTemplateCodekey AND v.variantType = 1 AND uo.user_id = userId AND t.activated = 1
  ORDER BY t.codekey LIMIT 1;
  CALL sp_SelectMailTemplates(NULL, mandatorId, IFNULL(variantCodekey, baseTemplateCodekey));
END //

-- The organisation-unit variant of a template for the unit, else the template itself.
CREATE PROCEDURE sp_GetOUSpecificMailTemplate(IN baseTemplateCodekey VARCHAR(256), IN mandatorId CHAR(36), IN organisationUnitId CHAR(36))
BEGIN
  DECLARE variantCodekey VARCHAR(256);
  SELECT t.codekey INTO variantCodekey
  FROM tblMailTemplates t JOIN tblMailTemplateVariant v ON v.id = t.variant_id JOIN tblMailTemplateVariantOrgUnits o ON o.variant_id = v.id
  WHERE t.mandator_id = mandatorId AND v.parentCodekey = baseTemplateCodekey AND v.variantType = 1 AND o.organisationUnit_id = organisationUnitId
  ORDER BY t.codekey LIMIT 1;
  CALL sp_SelectMailTemplates(NULL, mandatorId, IFNULL(variantCodekey, baseTemplateCodekey));
END //

CREATE PROCEDURE sp_GetMailTemplateContents(IN mandator_id CHAR(36), IN codekey VARCHAR(256), IN language_id INT)
BEGIN
  SELECT c.id, c.mandator_id, c.codekey, c.language_id, c.subject, c.body, c.created FROM tblMailTemplateContents c
  WHERE c.mandator_id = mandator_id AND c.codekey = codekey AND c.language_id = language_id;
END //

CREATE PROCEDURE sp_GetMailTemplateAllLanguagesContents(IN mandator_id CHAR(36), IN codekey VARCHAR(256))
BEGIN
  SELECT c.id AS Id, c.mandator_id AS MandatorId, c.language_id AS LanguageId, c.codekey AS Codekey, c.subject AS Subject, c.body AS Body,
    c.created AS Created
  FROM tblMailTemplateContents c WHERE c.mandator_id = mandator_id AND c.codekey = codekey ORDER BY c.language_id;
END //

-- A template's subject and body in a language, and whether it is activated.
CREATE PROCEDURE sp_GetMailTemplateText(IN mandator_id CHAR(36), IN codekey VARCHAR(256), IN language_id INT)
BEGIN
  SELECT t.codekey, t.activated, c.language_id, c.subject, c.body
  FROM tblMailTemplates t JOIN tblMailTemplateContents c ON c.mandator_id = t.mandator_id AND c.codekey = t.codekey AND c.language_id = language_id
  WHERE t.mandator_id = mandator_id AND t.codekey = codekey;
END //

-- A page of the mandator's templates (cursorPos counts from 1), with the display names, subjects,
-- categories and activation texts that the caller hands in (temporary tables codeKeys, subjects,
-- categories, activeKeys: typeStringStringPairs; excludedCategories: typeIntList, where sent);
-- sortOrder: BOMailTemplates.SortOrder.
CREATE PROCEDURE sp_GetMailTemplates(IN mandator_id CHAR(36), IN language_id INT, IN category_id INT, IN activatedFilter INT, IN subjectFilter VARCHAR(400),
  IN globalSearch VARCHAR(400), IN cursorPos INT, IN recordsPerPage INT, IN sortOrder INT, OUT recordsInDatabase INT)
BEGIN
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(cursorPos, 1) - 1, 0);
  DECLARE takeRows INT DEFAULT IFNULL(recordsPerPage, 2147483647);
  DECLARE missing BOOLEAN DEFAULT 0;
  DECLARE CONTINUE HANDLER FOR 1146 SET missing = 1;
  DROP TEMPORARY TABLE IF EXISTS mailTemplateTexts;
  CREATE TEMPORARY TABLE mailTemplateTexts (kind VARCHAR(20), `key` VARCHAR(4000), value LONGTEXT);
  INSERT INTO mailTemplateTexts SELECT 'codeKeys', l.`key`, l.value FROM codeKeys l;
  INSERT INTO mailTemplateTexts SELECT 'subjects', l.`key`, l.value FROM subjects l;
  INSERT INTO mailTemplateTexts SELECT 'categories', l.`key`, l.value FROM categories l;
  INSERT INTO mailTemplateTexts SELECT 'activeKeys', l.`key`, l.value FROM activeKeys l;
  INSERT INTO mailTemplateTexts SELECT 'excluded', l.value, NULL FROM excludedCategories l;
  DROP TEMPORARY TABLE IF EXISTS mailTemplateList;
  CREATE TEMPORARY TABLE mailTemplateList AS
    SELECT t.id, t.codekey, t.category_id AS categoryId, t.activated, t.isSysMessage, t.variant_id, t.variant_id IS NOT NULL AS isVariantTemplate,
      v.variantType, v.parentCodekey AS parentCodeKey,
      IFNULL((SELECT x.value FROM mailTemplateTexts x WHERE x.kind = 'codeKeys' AND x.`key` = t.codekey), t.codekey) AS displayName,
      IFNULL(c.subject, (SELECT x.value FROM mailTemplateTexts x WHERE x.kind = 'subjects' AND x.`key` = t.codekey)) AS subject,
      IFNULL((SELECT x.value FROM mailTemplateTexts x WHERE x.kind = 'categories' AND x.`key` = CAST(t.category_id AS CHAR)), k.codekey) AS category,
      k.sortOrder AS categorySort,
      (SELECT x.value FROM mailTemplateTexts x WHERE x.kind = 'activeKeys' AND x.`key` = CAST(t.activated AS CHAR)) AS activatedText,
      c.language_id
    FROM tblMailTemplates t LEFT JOIN tblMailTemplateVariant v ON v.id = t.variant_id
      LEFT JOIN tblMailTemplateCategories k ON k.id = t.category_id
      LEFT JOIN tblMailTemplateContents c ON c.mandator_id = t.mandator_id AND c.codekey = t.codekey AND c.language_id = language_id
    WHERE t.mandator_id = mandator_id AND (category_id IS NULL OR t.category_id = category_id)
      AND (activatedFilter IS NULL OR t.activated = activatedFilter)
      AND NOT EXISTS(SELECT 1 FROM mailTemplateTexts x WHERE x.kind = 'excluded' AND x.`key` = CAST(t.category_id AS CHAR));
  DELETE l FROM mailTemplateList l
  WHERE (subjectFilter IS NOT NULL AND NOT IFNULL(l.subject, '') LIKE fn_LikePattern(subjectFilter))
    OR (globalSearch IS NOT NULL AND NOT (IFNULL(l.subject, '') LIKE fn_LikePattern(globalSearch) OR l.displayName LIKE fn_LikePattern(globalSearch) OR l.codekey LIKE fn_LikePattern(globalSearch)));
  SELECT COUNT(*) INTO recordsInDatabase FROM mailTemplateList;
  SELECT l.* FROM mailTemplateList l
  ORDER BY
    CASE sortOrder WHEN 1 THEN l.displayName WHEN 2 THEN l.subject WHEN 3 THEN l.category END ASC,
    CASE sortOrder WHEN -1 THEN l.displayName WHEN -2 THEN l.subject WHEN -3 THEN l.category END DESC,
    CASE sortOrder WHEN 4 THEN l.activated WHEN 5 THEN l.language_id END ASC,
    CASE sortOrder WHEN -4 THEN l.activated WHEN -5 THEN l.language_id END DESC,
    l.displayName
  LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE mailTemplateList;
  DROP TEMPORARY TABLE mailTemplateTexts;
END //

CREATE PROCEDURE sp_GetMailTemplatePlaceholders(IN codekey VARCHAR(256))
BEGIN
  SELECT p.placeholder FROM tblMailTemplatePlaceholders p WHERE p.codekey = codekey ORDER BY p.placeholder;
END //

-- Copies a template of a mandator as a new variant whose code key is the suffix template with the
-- first free number for {0}; its id goes back. 1: no such template.
CREATE PROCEDURE sp_CreateMailTemplateVariant(IN ParentTemplateId CHAR(36), IN CreatingUserId INT, IN CodeKeySuffixTemplate VARCHAR(100),
  IN VariantType TINYINT UNSIGNED, OUT VariantTemplateId CHAR(36), OUT RETURN_VALUE INT)
proc: BEGIN
  DECLARE parentCodekey VARCHAR(256);
  DECLARE mandatorId CHAR(36);
  DECLARE variantCodekey VARCHAR(256);
  DECLARE number INT DEFAULT 1;
  DECLARE variantId CHAR(36) DEFAULT UUID();
  SELECT t.codekey, t.mandator_id INTO parentCodekey, mandatorId FROM tblMailTemplates t WHERE t.id = ParentTemplateId;
  IF parentCodekey IS NULL THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  SET variantCodekey = REPLACE(CodeKeySuffixTemplate, '{0}', number);
  WHILE EXISTS(SELECT 1 FROM tblMailTemplates t WHERE t.mandator_id = mandatorId AND t.codekey = variantCodekey) DO
    SET number = number + 1;
    SET variantCodekey = IF(LOCATE('{0}', CodeKeySuffixTemplate) > 0, REPLACE(CodeKeySuffixTemplate, '{0}', number), CONCAT(CodeKeySuffixTemplate, number));
  END WHILE;
  INSERT INTO tblMailTemplateVariant (id, parentCodekey, variantType) VALUES (variantId, parentCodekey, IFNULL(VariantType, 0));
  SET VariantTemplateId = UUID();
  CREATE TEMPORARY TABLE IF NOT EXISTS variantCopy AS SELECT * FROM tblMailTemplates t WHERE 1 = 0;
  DELETE FROM variantCopy;
  INSERT INTO variantCopy SELECT * FROM tblMailTemplates t WHERE t.id = ParentTemplateId;
  UPDATE variantCopy SET id = VariantTemplateId, codekey = variantCodekey, variant_id = variantId, modified = NOW(3), modifiedBy_user_id = CreatingUserId;
  INSERT INTO tblMailTemplates SELECT * FROM variantCopy;
  DROP TEMPORARY TABLE variantCopy;
  INSERT INTO tblMailTemplateContents (id, mandator_id, codekey, language_id, subject, body)
  SELECT UUID(), c.mandator_id, variantCodekey, c.language_id, c.subject, c.body FROM tblMailTemplateContents c
  WHERE c.mandator_id = mandatorId AND c.codekey = parentCodekey;
  SET RETURN_VALUE = 0;
END //

-- The organisation units (organisationUnit_id, title) of a variant, or of no variant of the template yet where variantId is NULL.
CREATE PROCEDURE sp_GetOrgUnitsForOrgUnitVariantVariantMailTemplate(IN variantId CHAR(36), IN parentCodekey VARCHAR(256), IN mandatorId CHAR(36))
BEGIN
  SELECT o.id AS organisationUnit_id, o.name AS title FROM tblOrganisationUnits o
  WHERE o.mandator_id = mandatorId AND (
    (variantId IS NOT NULL AND EXISTS(SELECT 1 FROM tblMailTemplateVariantOrgUnits a WHERE a.variant_id = variantId AND a.organisationUnit_id = o.id))
    OR (variantId IS NULL AND NOT EXISTS(SELECT 1 FROM tblMailTemplateVariantOrgUnits a JOIN tblMailTemplateVariant v ON v.id = a.variant_id
      WHERE v.parentCodekey = parentCodekey AND a.organisationUnit_id = o.id)))
  ORDER BY o.name;
END //

-- The variant's organisation units become the listed ones (temporary table ouList, typeGuidList).
CREATE PROCEDURE sp_ChangeMailTemplateOrgUnitsVariant(IN variantId CHAR(36))
BEGIN
  DELETE a FROM tblMailTemplateVariantOrgUnits a WHERE a.variant_id = variantId;
  INSERT IGNORE INTO tblMailTemplateVariantOrgUnits (variant_id, organisationUnit_id) SELECT variantId, l.value FROM ouList l;
END //

CREATE PROCEDURE sp_GetMailTemplateCategories()
BEGIN
  SELECT k.id, k.codekey, k.sortOrder FROM tblMailTemplateCategories k ORDER BY k.sortOrder, k.id;
END //

-- The mandator's organisation units, each marked assigned to the variant or to another variant of the template.
CREATE PROCEDURE fn_GetMailTemplateVariantOrgUnits(IN variantId CHAR(36), IN parentCodeKey VARCHAR(256), IN mandatorId CHAR(36))
BEGIN
  SELECT o.id AS Id, o.parent_id AS ParentId, o.name AS Title,
    EXISTS(SELECT 1 FROM tblMailTemplateVariantOrgUnits a WHERE a.variant_id = variantId AND a.organisationUnit_id = o.id) AS IsAssigned,
    EXISTS(SELECT 1 FROM tblMailTemplateVariantOrgUnits a JOIN tblMailTemplateVariant v ON v.id = a.variant_id
      WHERE v.parentCodekey = parentCodeKey AND a.variant_id <> IFNULL(variantId, '') AND a.organisationUnit_id = o.id) AS IsAssignedToOtherVariant
  FROM tblOrganisationUnits o WHERE o.mandator_id = mandatorId ORDER BY o.name;
END //

CREATE PROCEDURE sp_GetTemplatesForOrgUnit(IN orgUnitId CHAR(36), IN mandatorId CHAR(36))
BEGIN
  SELECT t.id, t.codekey, v.parentCodekey AS parentCodeKey, t.activated FROM tblMailTemplates t
    JOIN tblMailTemplateVariant v ON v.id = t.variant_id JOIN tblMailTemplateVariantOrgUnits a ON a.variant_id = v.id
  WHERE t.mandator_id = mandatorId AND a.organisationUnit_id = orgUnitId ORDER BY t.codekey;
END //

CREATE PROCEDURE fn_GetMailTemplateVariantAssignedOrgUnits(IN variantId CHAR(36))
BEGIN
  SELECT a.organisationUnit_id FROM tblMailTemplateVariantOrgUnits a WHERE a.variant_id = variantId;
END //

-- The suffix with the first number that no template's code key ends with.
CREATE PROCEDURE sp_GetNextAvailableOUVariantName(IN suffix VARCHAR(100))
BEGIN
  DECLARE number INT DEFAULT 1;
  WHILE EXISTS(SELECT 1 FROM tblMailTemplates t WHERE t.codekey LIKE CONCAT('%', suffix, number)) DO
    SET number = number + 1;
  END WHILE;
  SELECT CONCAT(suffix, number) AS name;
END //

-- Whether no other template of the mandator has the code key.
CREATE PROCEDURE sp_IsVariantCodekeyUnique(IN id CHAR(36), IN variantCodekey VARCHAR(256), IN mandatorId CHAR(36), OUT isUnique BOOLEAN)
BEGIN
  SET isUnique = NOT EXISTS(SELECT 1 FROM tblMailTemplates t WHERE t.mandator_id = mandatorId AND t.codekey = variantCodekey AND t.id <> id);
END //

-- Deletes a variant template with its texts. 1: no such variant.
CREATE PROCEDURE sp_DeleteTemplate(IN id CHAR(36), OUT RETURN_VALUE INT)
proc: BEGIN
  DECLARE variantId CHAR(36);
  DECLARE mandatorId CHAR(36);
  DECLARE variantCodekey VARCHAR(256);
  SELECT t.variant_id, t.mandator_id, t.codekey INTO variantId, mandatorId, variantCodekey FROM tblMailTemplates t WHERE t.id = id;
  IF variantId IS NULL THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  DELETE c FROM tblMailTemplateContents c WHERE c.mandator_id = mandatorId AND c.codekey = variantCodekey;
  DELETE t FROM tblMailTemplates t WHERE t.id = id;
  DELETE a FROM tblMailTemplateVariantOrgUnits a WHERE a.variant_id = variantId;
  DELETE v FROM tblMailTemplateVariant v WHERE v.id = variantId;
  SET RETURN_VALUE = 0;
END //

-- A template and its variants (of a kind, where given; activated or not, where given).
CREATE PROCEDURE sp_GetMailTemplateParentAndVariants(IN mandator_id CHAR(36), IN parentCodekey VARCHAR(256), IN activated INT, IN variantType TINYINT UNSIGNED)
BEGIN
  SELECT t.id, t.codekey, t.activated, t.variant_id IS NOT NULL AS isVariantTemplate, v.variantType
  FROM tblMailTemplates t LEFT JOIN tblMailTemplateVariant v ON v.id = t.variant_id
  WHERE t.mandator_id = mandator_id AND (t.codekey = parentCodekey OR (v.parentCodekey = parentCodekey AND (variantType IS NULL OR v.variantType = variantType)))
    AND (activated IS NULL OR t.activated = activated)
  ORDER BY t.variant_id IS NOT NULL, t.codekey;
END //

DELIMITER ;
