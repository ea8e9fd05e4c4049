-- Certificates (HTML templates with a logo) in versions, their previews, the items that award
-- them, and the certificates users received.

CREATE TABLE tblCertificates (
  id CHAR(36) NOT NULL PRIMARY KEY,
  version INT NOT NULL DEFAULT 1,
  isPreview BOOLEAN NOT NULL DEFAULT 0,
  mandator_id CHAR(36) NOT NULL,
  name VARCHAR(400) NULL,
  description TEXT NULL,
  html LONGTEXT NULL,
  certificateType INT NULL,
  isGlobal BOOLEAN NOT NULL DEFAULT 0,
  image_id CHAR(36) NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  createdBy_user_id INT NULL,
  modified DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  modifiedBy_user_id INT NULL,
  deleted DATETIME(3) NULL,
  deletedBy_user_id INT NULL
);

-- Former versions of certificates.
CREATE TABLE tblCertificateVersions (
  id CHAR(36) NOT NULL,
  version INT NOT NULL,
  name VARCHAR(400) NULL,
  description TEXT NULL,
  html LONGTEXT NULL,
  certificateType INT NULL,
  image_id CHAR(36) NULL,
  modified DATETIME(3) NOT NULL,
  PRIMARY KEY (id, version)
);

CREATE TABLE tblItemCertificates (
  item_id CHAR(36) NOT NULL,
  certificate_id CHAR(36) NOT NULL,
  PRIMARY KEY (item_id, certificate_id)
);

-- A certificate a user received for an item (in a session), with the certificate's version then.
CREATE TABLE tblUserItemCertificates (
  id CHAR(36) NOT NULL PRIMARY KEY,
  user_id INT NOT NULL,
  item_id CHAR(36) NOT NULL,
  certificate_id CHAR(36) NOT NULL,
  certificateVersion INT NOT NULL DEFAULT 1,
  session_id CHAR(36) NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  printDate DATETIME(3) NULL
);

DELIMITER //

CREATE PROCEDURE sp_AddCertficiatePreviewLogo(IN certificate_id CHAR(36), IN image_id CHAR(36))
BEGIN
  UPDATE tblCertificates c SET c.image_id = image_id WHERE c.id = certificate_id AND c.isPreview = 1;
END //

-- Saves a certificate (or its preview) and returns its id.
CREATE PROCEDURE sp_SaveNewCertificate(IN isPreview BOOLEAN, IN mandator_id CHAR(36), IN name VARCHAR(400), IN description TEXT, IN html LONGTEXT,
  IN current_user_id INT, IN certificateType INT, IN isGlobal INT)
BEGIN
  DECLARE newId CHAR(36) DEFAULT UUID();
  INSERT INTO tblCertificates (id, isPreview, mandator_id, name, description, html, certificateType, isGlobal, createdBy_user_id, modifiedBy_user_id)
  VALUES (newId, isPreview, mandator_id, name, description, html, certificateType, IFNULL(isGlobal, 0), current_user_id, current_user_id);
  SELECT newId AS id;
END //

CREATE PROCEDURE sp_CreateCertificatePreview(IN mandator_id CHAR(36), IN name VARCHAR(400), IN description TEXT, IN html LONGTEXT,
  IN current_user_id INT, IN certificateType INT, IN isGlobal INT)
BEGIN
  CALL sp_SaveNewCertificate(1, mandator_id, name, description, html, current_user_id, certificateType, isGlobal);
END //

CREATE PROCEDURE sp_CreateCertificate(IN mandator_id CHAR(36), IN name VARCHAR(400), IN description TEXT, IN html LONGTEXT,
  IN current_user_id INT, IN certificateType INT, IN isGlobal INT)
BEGIN
  CALL sp_SaveNewCertificate(0, mandator_id, name, description, html, current_user_id, certificateType, isGlobal);
END //

-- Saves a new version of a certificate; the former one is kept. 1: no such certificate.
CREATE PROCEDURE sp_UpdateCertificate(IN id CHAR(36), IN name VARCHAR(400), IN description TEXT, IN html LONGTEXT,
  IN current_user_id INT, IN certificateType INT, IN isGlobal INT, OUT RETURN_VALUE INT)
proc: BEGIN
  IF NOT EXISTS(SELECT 1 FROM tblCertificates c WHERE c.id = id) THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  INSERT INTO tblCertificateVersions (id, version, name, description, html, certificateType, image_id, modified)
  SELECT c.id, c.version, c.name, c.description, c.html, c.certificateType, c.image_id, c.modified FROM tblCertificates c WHERE c.id = id;
  UPDATE tblCertificates c SET c.version = c.version + 1, c.name = name, c.description = description, c.html = html,
    c.certificateType = certificateType, c.isGlobal = IFNULL(isGlobal, c.isGlobal), c.modified = NOW(3), c.modifiedBy_user_id = current_user_id
  WHERE c.id = id;
  SET RETURN_VALUE = 0;
END //

-- A certificate in its current version or a former one; a preview only with preview.
CREATE PROCEDURE sp_GetCertificate(IN id CHAR(36), IN version INT, IN preview INT)
BEGIN
  SELECT c.id, IFNULL(v.version, c.version) AS version, c.mandator_id, m.name AS mandatorName, IFNULL(v.name, c.name) AS name,
    IFNULL(v.description, c.description) AS description, IFNULL(v.html, c.html) AS html,
    IFNULL(v.certificateType, c.certificateType) AS certificateType, c.isGlobal, IF(v.id IS NULL, c.image_id, v.image_id) AS image_id,
    c.created, fn_UserName(c.createdBy_user_id) AS createdBy, c.modified, fn_UserName(c.modifiedBy_user_id) AS modifiedBy, c.deleted
  FROM tblCertificates c JOIN tblMandators m ON m.id = c.mandator_id
    LEFT JOIN tblCertificateVersions v ON v.id = c.id AND v.version = version AND version <> c.version
  WHERE c.id = id AND c.isPreview = IFNULL(preview, 0) AND (version IS NULL OR version = c.version OR v.id IS NOT NULL);
END //

-- The certificate that a user's received certificate (creation_id) was made from, in its version then.
CREATE PROCEDURE sp_GetCertificateByCreationId(IN mandator_id CHAR(36), IN creation_id CHAR(36))
BEGIN
  SELECT c.id, uc.certificateVersion AS version, c.mandator_id, IFNULL(v.name, c.name) AS name, IFNULL(v.description, c.description) AS description,
    IFNULL(v.html, c.html) AS html, IFNULL(v.certificateType, c.certificateType) AS certificateType, c.isGlobal,
    IF(v.id IS NULL, c.image_id, v.image_id) AS image_id, uc.user_id, uc.item_id, uc.created AS creationDate
  FROM tblUserItemCertificates uc JOIN tblCertificates c ON c.id = uc.certificate_id
    LEFT JOIN tblCertificateVersions v ON v.id = c.id AND v.version = uc.certificateVersion
  WHERE uc.id = creation_id AND (c.mandator_id = mandator_id OR c.isGlobal = 1);
END //

-- A page of the certificates of the mandator (and the global ones; of all mandators with
-- multiMandator); sortOrder: BOCertificates.SortSpec.
CREATE PROCEDURE sp_GetCertificates(IN mandator_id CHAR(36), IN certificateType INT, IN sortOrder INT, IN cursorPos INT, IN recordsPerPage INT,
  IN multiMandator INT, OUT recordsInDatabase INT, IN lastModifiedBy VARCHAR(400), IN name VARCHAR(400), IN includeDeleted INT)
BEGIN
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(cursorPos, 0), 0);
  DECLARE takeRows INT DEFAULT IFNULL(recordsPerPage, 2147483647);
  DROP TEMPORARY TABLE IF EXISTS certificateList;
  CREATE TEMPORARY TABLE certificateList AS
    SELECT c.id, c.version, c.mandator_id, m.name AS mandatorName, c.name, c.description, c.certificateType, c.isGlobal, c.image_id,
      c.created, fn_UserName(c.createdBy_user_id) AS createdBy, c.modified, fn_UserName(c.modifiedBy_user_id) AS modifiedBy, c.deleted
    FROM tblCertificates c JOIN tblMandators m ON m.id = c.mandator_id
    WHERE c.isPreview = 0 AND (IFNULL(multiMandator, 0) = 1 OR c.mandator_id = mandator_id OR c.isGlobal = 1)
      AND (certificateType IS NULL OR c.certificateType = certificateType) AND (IFNULL(includeDeleted, 0) = 1 OR c.deleted IS NULL);
  DELETE l FROM certificateList l
  WHERE (lastModifiedBy IS NOT NULL AND NOT IFNULL(l.modifiedBy, '') LIKE CONCAT('%', lastModifiedBy, '%'))
    OR (name IS NOT NULL AND NOT IFNULL(l.name, '') LIKE CONCAT('%', name, '%'));
  SELECT COUNT(*) INTO recordsInDatabase FROM certificateList;
  SELECT l.* FROM certificateList l
  ORDER BY
    CASE sortOrder WHEN 1 THEN l.name WHEN 5 THEN l.createdBy WHEN 7 THEN l.mandatorName WHEN 9 THEN l.modifiedBy END DESC,
    CASE sortOrder WHEN 2 THEN l.certificateType END ASC,
    CASE sortOrder WHEN 3 THEN l.certificateType END DESC,
    CASE sortOrder WHEN 4 THEN l.createdBy WHEN 6 THEN l.mandatorName WHEN 8 THEN l.modifiedBy END ASC,
    CASE sortOrder WHEN 10 THEN l.modified END ASC,
    CASE sortOrder WHEN 11 THEN l.modified END DESC,
    l.name
  LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE certificateList;
END //

-- Marks a certificate deleted. 1: no such certificate; 2: items still award it.
CREATE PROCEDURE sp_DeleteCertificate(IN id CHAR(36), IN current_user_id INT, OUT RETURN_VALUE INT)
proc: BEGIN
  IF NOT EXISTS(SELECT 1 FROM tblCertificates c WHERE c.id = id AND c.deleted IS NULL) THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  IF EXISTS(SELECT 1 FROM tblItemCertificates i WHERE i.certificate_id = id) THEN
    SET RETURN_VALUE = 2;
    LEAVE proc;
  END IF;
  UPDATE tblCertificates c SET c.deleted = NOW(3), c.deletedBy_user_id = current_user_id WHERE c.id = id;
  SET RETURN_VALUE = 0;
END //

-- Stores the logo as a file, makes it the certificate's logo and returns the file's id.
CREATE PROCEDURE sp_ApplyLogoToCertificate(IN id CHAR(36), IN mimeType VARCHAR(200), IN data LONGBLOB, IN filesize INT,
  IN mandator_id CHAR(36), IN filename VARCHAR(400), IN user_id INT)
BEGIN
  DECLARE fileId CHAR(36) DEFAULT UUID();
  INSERT INTO tblFiles (id, mandator_id, filename, mimeType, filesize, filedata, createdBy_user_id)
  VALUES (fileId, mandator_id, filename, mimeType, filesize, data, user_id);
  UPDATE tblCertificates c SET c.image_id = fileId WHERE c.id = id;
  SELECT fileId AS id;
END //

CREATE PROCEDURE sp_UpdateCertificateLogo(IN certificate_id CHAR(36), IN image_id CHAR(36))
BEGIN
  UPDATE tblCertificates c SET c.image_id = image_id WHERE c.id = certificate_id;
END //

CREATE PROCEDURE sp_RemoveLogoFromCertificate(IN id CHAR(36))
BEGIN
  UPDATE tblCertificates c SET c.image_id = NULL WHERE c.id = id;
END //

CREATE PROCEDURE fn_CertificateLogoExists(IN image_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblFiles f WHERE f.id = image_id), 1, 0);
END //

CREATE PROCEDURE fn_CertificateAssignedToItems(IN certificate_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblItemCertificates i WHERE i.certificate_id = certificate_id), 1, 0);
END //

-- A certificate that a user received (by its id or its session) with the certificate's text of
-- then, the user and the item; with updatePrintDate it is recorded as printed now.
CREATE PROCEDURE sp_PrintCertificate(IN userItemCertificate_id CHAR(36), IN session_id CHAR(36), IN updatePrintDate INT)
BEGIN
  DECLARE certificateId CHAR(36);
  SELECT uc.id INTO certificateId FROM tblUserItemCertificates uc
  WHERE (userItemCertificate_id IS NOT NULL AND uc.id = userItemCertificate_id) OR (userItemCertificate_id IS NULL AND uc.session_id = session_id)
  ORDER BY uc.created DESC LIMIT 1;
  IF IFNULL(updatePrintDate, 0) = 1 THEN
    UPDATE tblUserItemCertificates uc SET uc.printDate = NOW(3) WHERE uc.id = certificateId;
  END IF;
  SELECT uc.id AS userItemCertificate_id, uc.user_id, u.descUserCn, u.title, u.firstname, u.lastname, uc.item_id, i.title AS itemTitle,
    uc.session_id, uc.created AS creationDate, uc.printDate, c.id AS certificate_id, uc.certificateVersion AS version, c.mandator_id,
    IFNULL(v.name, c.name) AS name, IFNULL(v.html, c.html) AS html, IFNULL(v.certificateType, c.certificateType) AS certificateType,
    IF(v.id IS NULL, c.image_id, v.image_id) AS image_id
  FROM tblUserItemCertificates uc JOIN tblCertificates c ON c.id = uc.certificate_id
    JOIN tblUsers u ON u.user_id = uc.user_id LEFT JOIN tblItems i ON i.id = uc.item_id
    LEFT JOIN tblCertificateVersions v ON v.id = c.id AND v.version = uc.certificateVersion
  WHERE uc.id = certificateId;
END //

DELIMITER ;
