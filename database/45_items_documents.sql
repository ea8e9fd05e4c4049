-- Documents (tblDocuments, versioned like their item: the file a document opens and how its reading is confirmed) and the
-- target groups excluded from an item's recertification (tblRecertificationExcludedTargetGroups, by item version).

CREATE TABLE tblDocuments (
  id CHAR(36) NOT NULL,
  version INT NOT NULL DEFAULT 1,
  isTempVersion BOOLEAN NOT NULL DEFAULT 0,
  mandator_id CHAR(36) NOT NULL,
  folderName VARCHAR(400) NULL,
  href VARCHAR(2000) NULL,
  weight INT NULL,
  importedDate DATETIME(3) NULL,
  importedBy_user_id INT NULL,
  readConfirmation BOOLEAN NOT NULL DEFAULT 0,
  emailAddresses VARCHAR(4000) NULL,
  sendReadConfirmationMail BOOLEAN NOT NULL DEFAULT 0,
  PRIMARY KEY (id, version)
);

CREATE TABLE tblRecertificationExcludedTargetGroups (
  item_id CHAR(36) NOT NULL,
  version INT NOT NULL DEFAULT 1,
  isTempVersion BOOLEAN NOT NULL DEFAULT 0,
  targetGroup_id INT NOT NULL,
  PRIMARY KEY (item_id, version, isTempVersion, targetGroup_id)
);

DELIMITER //

-- Writes the document's next version as its only temporary version; version: its number.
CREATE PROCEDURE sp_CreateDocumentTempVersion(IN p_id CHAR(36), IN p_mandator_id CHAR(36), IN p_folderName VARCHAR(400), IN p_href VARCHAR(2000),
  IN p_weight INT, IN p_importedDate DATETIME(3), IN p_importedBy_user_id INT, IN p_readConfirmation BOOLEAN, IN p_emailAddresses VARCHAR(4000),
  IN p_sendReadConfirmationMail BOOLEAN, INOUT p_version INT, OUT RETURN_VALUE INT)
BEGIN
  SELECT IFNULL(MAX(d.version), 0) + 1 INTO p_version FROM tblDocuments d WHERE d.id = p_id AND d.isTempVersion = 0;
  DELETE d FROM tblDocuments d WHERE d.id = p_id AND d.isTempVersion = 1;
  INSERT INTO tblDocuments (id, version, isTempVersion, mandator_id, folderName, href, weight, importedDate, importedBy_user_id, readConfirmation,
    emailAddresses, sendReadConfirmationMail)
  VALUES (p_id, p_version, 1, p_mandator_id, p_folderName, p_href, p_weight, p_importedDate, p_importedBy_user_id, IFNULL(p_readConfirmation, 0),
    p_emailAddresses, IFNULL(p_sendReadConfirmationMail, 0));
  SET RETURN_VALUE = 0;
END //

-- A document of the mandator with its item's columns, by id or by folder; its main version, or the item version given.
CREATE PROCEDURE sp_GetDocument(IN p_id CHAR(36), IN p_current_user_id INT, IN p_folderName VARCHAR(400), IN p_mandator_id CHAR(36), IN p_version INT)
BEGIN
  SELECT i.id AS Id, IFNULL(v.version, i.version) AS Version, IFNULL(v.title, i.title) AS Title,
    IFNULL(v.titleForLearners, i.titleForLearners) AS TitleForLearners, IFNULL(v.description, i.description) AS Description, i.tag AS Tag,
    i.language_id AS LanguageId, i.isAvailableForLearners AS IsAvailableForLearners, d.folderName AS FolderName, d.href AS Href,
    d.weight AS Weight, d.importedDate AS ImportedDate, d.importedBy_user_id AS ImportedByUserId, d.readConfirmation AS ReadConfirmation,
    d.emailAddresses AS EmailAddresses, d.sendReadConfirmationMail AS SendReadConfirmationMail, i.created AS Created,
    fn_UserName(i.createdBy_user_id) AS CreatedBy, i.createdBy_user_id AS CreatedByUserId
  FROM tblItems i
  JOIN tblDocuments d ON d.id = i.id AND d.isTempVersion = 0
  LEFT JOIN tblItemVersions v ON v.item_id = i.id AND v.version = p_version
  WHERE i.isTempVersion = 0 AND i.mandator_id = p_mandator_id AND (p_id IS NULL OR i.id = p_id)
    AND (p_folderName IS NULL OR d.folderName = p_folderName) AND (p_id IS NOT NULL OR p_folderName IS NOT NULL)
    AND (p_version IS NULL OR v.version IS NOT NULL)
  LIMIT 1;
END //

-- Writes the item's next set of excluded target groups (excludedTargetGroups) as its only temporary version.
CREATE PROCEDURE sp_CreateRecertificationExcludedTargetGroupsTempVersion(IN p_item_id CHAR(36), INOUT p_version INT, OUT RETURN_VALUE INT)
BEGIN
  SELECT IFNULL(MAX(r.version), 0) + 1 INTO p_version FROM tblRecertificationExcludedTargetGroups r WHERE r.item_id = p_item_id AND r.isTempVersion = 0;
  DELETE r FROM tblRecertificationExcludedTargetGroups r WHERE r.item_id = p_item_id AND r.isTempVersion = 1;
  INSERT INTO tblRecertificationExcludedTargetGroups (item_id, version, isTempVersion, targetGroup_id)
  SELECT DISTINCT p_item_id, p_version, 1, t.value FROM excludedTargetGroups t WHERE t.value IS NOT NULL;
  SET RETURN_VALUE = 0;
END //

-- The target groups excluded from the item's recertification: its committed ones (version ignored: one set is kept).
CREATE PROCEDURE sp_GetRecertificationExcludedTargetGroups(IN p_item_id CHAR(36), IN p_version INT)
BEGIN
  SELECT r.targetGroup_id FROM tblRecertificationExcludedTargetGroups r WHERE r.item_id = p_item_id AND r.isTempVersion = 0
  ORDER BY r.targetGroup_id;
END //

DELIMITER ;
