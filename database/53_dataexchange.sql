-- Data-exchange areas (BODataExchangeAreas): an area (an item of type 11, made here and saved by sp_SaveItem) for
-- everyone of the mandator or for its target groups; its entries are the files of tblFiles with its area_id
-- (fileClass 1); a user may put an entry away (historize it) until it is renewed.

CREATE TABLE tblDataExchangeAreas (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  parent_id CHAR(36) NULL,
  enableLearnerUpload BOOLEAN NOT NULL DEFAULT 0,
  dependencyType_id INT NOT NULL DEFAULT 0,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  createdBy_user_id INT NULL
);

CREATE TABLE tblDataExchangeAreaTargetGroups (
  area_id CHAR(36) NOT NULL,
  targetGroup_id INT NOT NULL,
  PRIMARY KEY (area_id, targetGroup_id)
);

CREATE TABLE tblDataExchangeFileHistory (
  user_id INT NOT NULL,
  file_id CHAR(36) NOT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  PRIMARY KEY (user_id, file_id)
);

DELIMITER //

CREATE PROCEDURE sp_CreateDataExchangeArea(IN mandator_id CHAR(36), IN enableLearnerUpload BOOLEAN, IN dependencyType_id INT, IN parent_id CHAR(36),
  IN current_user_id INT, OUT area_id_out CHAR(36))
BEGIN
  SET area_id_out = UUID();
  INSERT INTO tblItems (id, mandator_id, itemType_id) VALUES (area_id_out, mandator_id, 11);
  INSERT INTO tblDataExchangeAreas (id, mandator_id, parent_id, enableLearnerUpload, dependencyType_id, createdBy_user_id)
  VALUES (area_id_out, mandator_id, parent_id, IFNULL(enableLearnerUpload, 0), IFNULL(dependencyType_id, 0), current_user_id);
END //

CREATE PROCEDURE sp_GetDataExchangeArea(IN area_id CHAR(36))
BEGIN
  SELECT a.id, a.mandator_id, a.parent_id, a.enableLearnerUpload, a.dependencyType_id, i.title, a.created
  FROM tblDataExchangeAreas a LEFT JOIN tblItems i ON i.id = a.id WHERE a.id = area_id;
END //

CREATE PROCEDURE sp_ApplyDataExchangeAreaToTargetGroup(IN area_id CHAR(36), IN target_group_id INT)
BEGIN
  INSERT IGNORE INTO tblDataExchangeAreaTargetGroups (area_id, targetGroup_id) VALUES (area_id, target_group_id);
END //

CREATE PROCEDURE sp_RemoveDataExchangeAreaFromTargetGroup(IN area_id CHAR(36), IN target_group_id INT)
BEGIN
  DELETE FROM tblDataExchangeAreaTargetGroups WHERE tblDataExchangeAreaTargetGroups.area_id = area_id
    AND tblDataExchangeAreaTargetGroups.targetGroup_id = target_group_id;
END //

-- The entries of an area, newest first (a page of recordsPerPage from cursorPos where given).
CREATE PROCEDURE sp_GetFilesForArea(IN area_id CHAR(36), IN cursorPos INT, IN recordsPerPage INT, IN sortOrder VARCHAR(256), OUT recordsInDatabase INT)
BEGIN
  DECLARE v_limit INT DEFAULT IFNULL(recordsPerPage, 2147483647);
  DECLARE v_offset INT DEFAULT IFNULL(cursorPos, 0);
  SELECT COUNT(*) INTO recordsInDatabase FROM tblFiles f WHERE f.area_id = area_id AND f.fileClass = 1;
  SELECT f.id, f.area_id, f.filename, f.name, f.description, f.mimeType, f.filesize, f.links, f.created, f.createdBy_user_id,
    TRIM(CONCAT(IFNULL(u.firstname, ''), ' ', IFNULL(u.lastname, ''))) AS author
  FROM tblFiles f LEFT JOIN tblUsers u ON u.user_id = f.createdBy_user_id
  WHERE f.area_id = area_id AND f.fileClass = 1
  ORDER BY f.created DESC
  LIMIT v_limit OFFSET v_offset;
END //

-- The entries of the areas a user may see (areas for everyone of the mandator and those of the user's target
-- groups), without those the user put away unless fetch_historized; sortOrder 0 oldest first, 1 newest first.
CREATE PROCEDURE sp_GetDataExchangeAreasFilesForUser(IN mandator_id CHAR(36), IN user_id INT, IN recordsPerPage INT, IN cursorPos INT,
  IN sortOrder INT, IN fetch_historized INT, OUT recordsInDatabase INT)
BEGIN
  DECLARE v_limit INT DEFAULT IFNULL(recordsPerPage, 2147483647);
  DECLARE v_offset INT DEFAULT IFNULL(cursorPos, 0);
  DROP TEMPORARY TABLE IF EXISTS tmpDataExchangeFiles;
  CREATE TEMPORARY TABLE tmpDataExchangeFiles AS
    SELECT f.id, f.area_id, i.title AS areaTitle, f.filename, f.name, f.description, f.mimeType, f.filesize, f.links, f.created, f.createdBy_user_id,
      TRIM(CONCAT(IFNULL(u.firstname, ''), ' ', IFNULL(u.lastname, ''))) AS author,
      CAST(EXISTS (SELECT 1 FROM tblDataExchangeFileHistory h WHERE h.file_id = f.id AND h.user_id = user_id) AS INT) AS isHistorized
    FROM tblFiles f
    JOIN tblDataExchangeAreas a ON a.id = f.area_id
    LEFT JOIN tblItems i ON i.id = a.id
    LEFT JOIN tblUsers u ON u.user_id = f.createdBy_user_id
    WHERE a.mandator_id = mandator_id AND f.fileClass = 1
      AND (a.dependencyType_id = 0 OR EXISTS (SELECT 1 FROM tblDataExchangeAreaTargetGroups t JOIN tblTargetGroupUsers g ON g.targetGroup_id = t.targetGroup_id
        WHERE t.area_id = a.id AND g.user_id = user_id AND (g.validFrom IS NULL OR g.validFrom <= NOW(3)) AND (g.validTo IS NULL OR g.validTo >= NOW(3))))
      AND (fetch_historized = 1 OR NOT EXISTS (SELECT 1 FROM tblDataExchangeFileHistory h WHERE h.file_id = f.id AND h.user_id = user_id));
  SELECT COUNT(*) INTO recordsInDatabase FROM tmpDataExchangeFiles;
  SELECT * FROM tmpDataExchangeFiles
  ORDER BY CASE WHEN sortOrder = 0 THEN created END, created DESC
  LIMIT v_limit OFFSET v_offset;
  DROP TEMPORARY TABLE tmpDataExchangeFiles;
END //

CREATE PROCEDURE sp_GetDataExchangeAreasFilesForUserCount(IN mandator_id CHAR(36), IN user_id INT, IN fetch_historized INT, OUT recordsInDatabase INT)
BEGIN
  DECLARE v_count INT;
  CALL sp_GetDataExchangeAreasFilesForUser(mandator_id, user_id, 0, 0, 1, fetch_historized, v_count);
  SET recordsInDatabase = v_count;
END //

CREATE PROCEDURE sp_HistorizeDataExchangeFile(IN user_id INT, IN file_id CHAR(36))
BEGIN
  INSERT IGNORE INTO tblDataExchangeFileHistory (user_id, file_id) VALUES (user_id, file_id);
END //

-- RETURN_VALUE 1 where the user put the entry away, else 0.
CREATE PROCEDURE sp_DataExchangeFileIsHistorized(IN user_id INT, IN file_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  SET RETURN_VALUE = IF(EXISTS (SELECT 1 FROM tblDataExchangeFileHistory h WHERE h.user_id = user_id AND h.file_id = file_id), 1, 0);
END //

-- A renewed entry comes back to everyone who put it away.
CREATE PROCEDURE sp_RenewDataExchangeFileHistory(IN file_id CHAR(36))
BEGIN
  DELETE FROM tblDataExchangeFileHistory WHERE tblDataExchangeFileHistory.file_id = file_id;
END //

-- 1 where the area is blocked for the user in a module (see sp_ItemBlocking), else 0.
CREATE PROCEDURE fn_IsDataExchangeAreaBlockedForUser(IN user_id INT, IN item_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  DECLARE v_moduleTime, v_itemTime, v_precondition BOOLEAN;
  CALL sp_ItemBlocking(user_id, item_id, NULL, v_moduleTime, v_itemTime, v_precondition);
  SET RETURN_VALUE = IF(v_moduleTime OR v_itemTime OR v_precondition, 1, 0);
END //

DELIMITER ;
