-- Items: direct assignments to users, users' booking requests and booking states, the catalog
-- entries that themes cover, and the commit of temporary versions.

CREATE TABLE tblUserItemAssignments (
  user_id INT NOT NULL,
  item_id CHAR(36) NOT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  PRIMARY KEY (user_id, item_id)
);

-- A user's requests to book an item (bookingState: BookingState).
CREATE TABLE tblUserItemRequests (
  id CHAR(36) NOT NULL PRIMARY KEY,
  user_id INT NOT NULL,
  item_id CHAR(36) NOT NULL,
  mandator_id CHAR(36) NOT NULL,
  bookingState INT NOT NULL,
  actionBy_user_id INT NULL,
  reason TEXT NULL,
  expectations TEXT NULL,
  alternateManager_id INT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

-- The booking state of a user in an item.
CREATE TABLE tblUserItemBookingStatus (
  user_id INT NOT NULL,
  item_id CHAR(36) NOT NULL,
  mandator_id CHAR(36) NOT NULL,
  bookingState INT NOT NULL,
  actionBy_user_id INT NULL,
  reason TEXT NULL,
  expectations TEXT NULL,
  alternateManager_id INT NULL,
  modified DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  PRIMARY KEY (user_id, item_id)
);

-- The entries of test catalogs (catalog, ref_id) that a part (subTitle) of a theme covers.
CREATE TABLE tblThemeCatalogEntries (
  theme_id CHAR(36) NOT NULL,
  catalog VARCHAR(100) NOT NULL,
  ref_id VARCHAR(200) NOT NULL,
  subTitle VARCHAR(1000) NULL
);

-- Videos, in their main version and a temporary version being edited.
CREATE TABLE tblVideos (
  id CHAR(36) NOT NULL,
  version INT NOT NULL DEFAULT 1,
  isTempVersion BOOLEAN NOT NULL DEFAULT 0,
  mandator_id CHAR(36) NOT NULL,
  folderName VARCHAR(400) NULL,
  fileName VARCHAR(400) NULL,
  PRIMARY KEY (id, version)
);

-- The folder (below the content type's folder) that holds an item's content, in versions.
CREATE TABLE tblItemContents (
  item_id CHAR(36) NOT NULL,
  version INT NOT NULL DEFAULT 1,
  isTempVersion BOOLEAN NOT NULL DEFAULT 0,
  mandator_id CHAR(36) NOT NULL,
  name VARCHAR(400) NULL,
  contentTypeFolder VARCHAR(400) NULL,
  PRIMARY KEY (item_id, version)
);

-- The rights (value) that organisation units have on an item, in versions.
CREATE TABLE tblItemsOUPermissions (
  item_id CHAR(36) NOT NULL,
  version INT NOT NULL DEFAULT 1,
  isTempVersion BOOLEAN NOT NULL DEFAULT 0,
  organisationUnit_id CHAR(36) NOT NULL,
  permission INT NOT NULL,
  PRIMARY KEY (item_id, version, organisationUnit_id)
);

DELIMITER //

-- Saves the video's temporary version (the version after its main version), whose number goes back in version.
CREATE PROCEDURE sp_CreateVideoTempVersion(IN id CHAR(36), IN mandator_id CHAR(36), IN folderName VARCHAR(400), IN fileName VARCHAR(400), INOUT version INT)
BEGIN
  SELECT IFNULL(MAX(v.version), 0) + 1 INTO version FROM tblVideos v WHERE v.id = id AND v.isTempVersion = 0;
  DELETE v FROM tblVideos v WHERE v.id = id AND v.isTempVersion = 1;
  INSERT INTO tblVideos (id, version, isTempVersion, mandator_id, folderName, fileName) VALUES (id, version, 1, mandator_id, folderName, fileName);
END //

-- Saves the temporary version of an item's content folder (the content type's folder and its name;
-- currentContentFolder is where the files are now), whose number goes back in version.
CREATE PROCEDURE sp_CreateItemContentTempVersion(IN item_id CHAR(36), IN mandator_id CHAR(36), IN name VARCHAR(400), IN contentTypeFolder VARCHAR(400),
  IN currentContentFolder VARCHAR(400), OUT version INT)
BEGIN
  SELECT IFNULL(MAX(c.version), 0) + 1 INTO version FROM tblItemContents c WHERE c.item_id = item_id AND c.isTempVersion = 0;
  DELETE c FROM tblItemContents c WHERE c.item_id = item_id AND c.isTempVersion = 1;
  INSERT INTO tblItemContents (item_id, version, isTempVersion, mandator_id, name, contentTypeFolder)
  VALUES (item_id, version, 1, mandator_id, name, contentTypeFolder);
END //

-- Saves the organisation units' rights on an item (temporary table permissions, typeGuidIntPairs:
-- unit, right) as its temporary version, whose number goes back in version.
CREATE PROCEDURE sp_CreateItemOUPermissionsTempVersion(IN item_id CHAR(36), INOUT version INT)
BEGIN
  SELECT IFNULL(MAX(p.version), 0) + 1 INTO version FROM tblItemsOUPermissions p WHERE p.item_id = item_id AND p.isTempVersion = 0;
  DELETE p FROM tblItemsOUPermissions p WHERE p.item_id = item_id AND p.isTempVersion = 1;
  INSERT INTO tblItemsOUPermissions (item_id, version, isTempVersion, organisationUnit_id, permission)
  SELECT item_id, version, 1, l.`key`, l.value FROM permissions l WHERE l.`key` IS NOT NULL;
END //

CREATE PROCEDURE sp_SaveDirectAssignment(IN user_id INT, IN item_id CHAR(36))
BEGIN
  INSERT IGNORE INTO tblUserItemAssignments (user_id, item_id) VALUES (user_id, item_id);
END //

-- A user without the assignment (one booked through an approval, or waiting) has none to remove.
CREATE PROCEDURE sp_DeleteDirectAssignment(IN user_id INT, IN item_id CHAR(36))
BEGIN
  DELETE a FROM tblUserItemAssignments a WHERE a.user_id = user_id AND a.item_id = item_id;
END //

CREATE PROCEDURE sp_RegisterUserItemRequest(IN user_id INT, IN item_id CHAR(36), IN mandator_id CHAR(36), IN bookingState INT,
  IN actionBy_user_id INT, IN reason TEXT, IN expectations TEXT, IN alternateManager_id INT)
BEGIN
  INSERT INTO tblUserItemRequests (id, user_id, item_id, mandator_id, bookingState, actionBy_user_id, reason, expectations, alternateManager_id)
  VALUES (UUID(), user_id, item_id, mandator_id, bookingState, actionBy_user_id, reason, expectations, alternateManager_id);
END //

CREATE PROCEDURE sp_RegisterUserItemBookingStatus(IN user_id INT, IN item_id CHAR(36), IN mandator_id CHAR(36), IN bookingState INT,
  IN actionBy_user_id INT, IN reason TEXT, IN expectations TEXT, IN alternateManager_id INT)
BEGIN
  INSERT INTO tblUserItemBookingStatus (user_id, item_id, mandator_id, bookingState, actionBy_user_id, reason, expectations, alternateManager_id)
  VALUES (user_id, item_id, mandator_id, bookingState, actionBy_user_id, reason, expectations, alternateManager_id)
  ON DUPLICATE KEY UPDATE bookingState = VALUES(bookingState), actionBy_user_id = VALUES(actionBy_user_id), reason = VALUES(reason),
    expectations = VALUES(expectations), alternateManager_id = VALUES(alternateManager_id), modified = NOW(3);
END //

-- The theme parts that cover the catalog entries (catalogEntries: "catalog:ref_id;catalog:ref_id..."),
-- of a theme and a mandator where given.
CREATE PROCEDURE sp_GetItemsForCatalogEntries(IN catalogEntries TEXT, IN intUserCn INT, IN theme_id CHAR(36), IN mandator_id CHAR(36))
BEGIN
  SELECT CONCAT(e.catalog, ':', e.ref_id) AS CatalogEntry, e.ref_id, e.subTitle, t.title AS themeTitle, e.theme_id
  FROM JSON_TABLE(CONCAT('["', REPLACE(REPLACE(REPLACE(IFNULL(catalogEntries, ''), '\\', '\\\\'), '"', '\\"'), ';', '","'), '"]'),
      '$[*]' COLUMNS (entry VARCHAR(400) PATH '$')) l
    JOIN tblThemeCatalogEntries e ON CONCAT(e.catalog, ':', e.ref_id) = l.entry
    JOIN tblThemes t ON t.id = e.theme_id AND t.isTempVersion = 0
  WHERE (theme_id IS NULL OR e.theme_id = theme_id) AND (mandator_id IS NULL OR t.mandator_id = mandator_id)
  ORDER BY t.title, e.subTitle;
END //

-- Makes the temporary version of the rows of a versioned table whose column tableIdentifier is id
-- their main version (a relation table's only when its entity staged rows, hasTempVersions; one staged without
-- hasRelations is the empty set: its main rows go). 1: the table has no such columns.
CREATE PROCEDURE sp_CommitVersion(IN id CHAR(36), IN tableName VARCHAR(128), IN tableIdentifier VARCHAR(128), IN isRelationTable BOOLEAN,
  IN hasRelations BOOLEAN, IN hasTempVersions BOOLEAN, OUT RETURN_VALUE INT)
proc: BEGIN
  SET RETURN_VALUE = 0;
  IF IFNULL(isRelationTable, 0) AND NOT IFNULL(hasTempVersions, 0) THEN
    LEAVE proc;
  END IF;
  IF (SELECT COUNT(*) FROM information_schema.COLUMNS c WHERE c.TABLE_SCHEMA = DATABASE() AND c.TABLE_NAME = tableName
      AND c.COLUMN_NAME IN (tableIdentifier, 'isTempVersion')) < 2 THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  SET @commitId = id;
  SET @commitTable = CONCAT('`', REPLACE(tableName, '`', '``'), '`'), @commitColumn = CONCAT('`', REPLACE(tableIdentifier, '`', '``'), '`');
  SET @commitSql = CONCAT('SELECT COUNT(*) INTO @commitTempRows FROM ', @commitTable, ' WHERE ', @commitColumn, ' = ? AND isTempVersion = 1');
  PREPARE commitStatement FROM @commitSql;
  EXECUTE commitStatement USING @commitId;
  IF @commitTempRows = 0 AND NOT (IFNULL(isRelationTable, 0) AND NOT IFNULL(hasRelations, 0)) THEN
    DEALLOCATE PREPARE commitStatement;
    LEAVE proc;
  END IF;
  SET @commitSql = CONCAT('DELETE FROM ', @commitTable, ' WHERE ', @commitColumn, ' = ? AND isTempVersion = 0');
  PREPARE commitStatement FROM @commitSql;
  EXECUTE commitStatement USING @commitId;
  SET @commitSql = CONCAT('UPDATE ', @commitTable, ' SET isTempVersion = 0 WHERE ', @commitColumn, ' = ? AND isTempVersion = 1');
  PREPARE commitStatement FROM @commitSql;
  EXECUTE commitStatement USING @commitId;
  DEALLOCATE PREPARE commitStatement;
END //

DELIMITER ;
