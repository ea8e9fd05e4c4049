-- Foundation: database version, mandators with their languages, settings and texts, the
-- configuration, files, modules, themes and the action log. (Conventions: 00_create.sql.)

CREATE TABLE tblDatabaseVersion (
  version VARCHAR(50) NOT NULL
);
INSERT INTO tblDatabaseVersion (version) VALUES ('1.0.0.0');

CREATE TABLE tblMandators (
  id CHAR(36) NOT NULL PRIMARY KEY,
  name VARCHAR(100) NOT NULL UNIQUE,
  root_ou_id CHAR(36) NULL,
  notassigned_ou_id CHAR(36) NULL
);
INSERT INTO tblMandators (id, name) VALUES ('00000000-0000-0000-0000-000000000001', 'default');

CREATE TABLE tblMandatorLanguages (
  mandator_id CHAR(36) NOT NULL,
  language_id INT NOT NULL,
  sortOrder INT NOT NULL DEFAULT 0,
  PRIMARY KEY (mandator_id, language_id)
);
INSERT INTO tblMandatorLanguages (mandator_id, language_id) VALUES ('00000000-0000-0000-0000-000000000001', 1031);

CREATE TABLE tblMandatorSettings (
  mandator_id CHAR(36) NOT NULL,
  codekey VARCHAR(200) NOT NULL,
  value TEXT NULL,
  PRIMARY KEY (mandator_id, codekey)
);

CREATE TABLE tblResources (
  mandator_id CHAR(36) NOT NULL,
  language_id INT NOT NULL,
  codekey VARCHAR(200) NOT NULL,
  text TEXT NULL,
  PRIMARY KEY (mandator_id, language_id, codekey)
);

CREATE TABLE tblConfiguration (
  mandator_id CHAR(36) NULL,
  codekey VARCHAR(200) NOT NULL,
  value TEXT NULL,
  UNIQUE KEY (mandator_id, codekey)
);

-- Stored files (fileClass: BOFiles.FileClasses), in a data exchange area where area_id is set.
CREATE TABLE tblFiles (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NULL,
  area_id CHAR(36) NULL,
  filename VARCHAR(400) NULL,
  name VARCHAR(400) NULL,
  description TEXT NULL,
  mimeType VARCHAR(200) NULL,
  fileClass INT NOT NULL DEFAULT 0,
  filesize INT NULL,
  filedata LONGBLOB NULL,
  links TEXT NULL,
  createdBy_user_id INT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

CREATE TABLE tblModules (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NULL,
  title VARCHAR(400) NULL,
  titleForLearners VARCHAR(400) NULL,
  description TEXT NULL
);

CREATE TABLE tblModuleCache (
  user_id INT NOT NULL,
  item_id CHAR(36) NOT NULL,
  data TEXT NULL,
  PRIMARY KEY (user_id, item_id)
);

CREATE TABLE tblThemes (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NULL,
  module_id CHAR(36) NULL,
  title VARCHAR(400) NULL,
  titleForLearners VARCHAR(400) NULL,
  folderName VARCHAR(400) NULL
);

CREATE TABLE tblThemeImports (
  id CHAR(36) NOT NULL PRIMARY KEY,
  theme_id CHAR(36) NOT NULL,
  importDate DATETIME(3) NOT NULL
);

CREATE TABLE tblActionLog (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  user_id INT NOT NULL,
  action_id INT NOT NULL,
  description TEXT NULL,
  duration INT NOT NULL DEFAULT 0,
  obj_pk CHAR(36) NULL,
  obj_pk2 CHAR(36) NULL,
  affected_user_id INT NULL,
  dailyLog_id INT NULL,
  exchangerLog_id CHAR(36) NULL,
  file_id CHAR(36) NULL,
  logFile_id CHAR(36) NULL,
  errorFile_id CHAR(36) NULL,
  actionLogFile_id CHAR(36) NULL,
  actionTime DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

CREATE TABLE tblQualificationExchangerLogs (
  id CHAR(36) NOT NULL PRIMARY KEY,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

DELIMITER //

CREATE PROCEDURE sp_GetDatabaseVersion()
BEGIN
  SELECT v.version FROM tblDatabaseVersion v LIMIT 1;
END //

CREATE PROCEDURE sp_GetMandatorIdByName(IN name VARCHAR(100))
BEGIN
  SELECT m.id FROM tblMandators m WHERE m.name = name;
END //

-- The mandator, its languages (the default first), its settings and its texts.
CREATE PROCEDURE sp_GetMandator(IN mandator_id CHAR(36))
BEGIN
  SELECT m.id, m.name, m.root_ou_id, m.notassigned_ou_id FROM tblMandators m WHERE m.id = mandator_id;
  SELECT l.language_id FROM tblMandatorLanguages l WHERE l.mandator_id = mandator_id ORDER BY l.sortOrder, l.language_id;
  SELECT s.codekey, s.value FROM tblMandatorSettings s WHERE s.mandator_id = mandator_id;
  SELECT r.language_id, r.codekey, r.text FROM tblResources r WHERE r.mandator_id = mandator_id;
END //

-- The mandator's value of a configuration key, else the one for all mandators.
CREATE PROCEDURE sp_GetConfiguration(IN `key` VARCHAR(200), IN mandator_id CHAR(36))
BEGIN
  SELECT c.value FROM tblConfiguration c
  WHERE c.codekey = `key` AND (c.mandator_id = mandator_id OR c.mandator_id IS NULL)
  ORDER BY c.mandator_id IS NULL
  LIMIT 1;
END //

CREATE PROCEDURE sp_SaveConfiguration(IN `key` VARCHAR(200), IN value TEXT, IN mandator_id CHAR(36))
BEGIN
  DELETE c FROM tblConfiguration c WHERE c.codekey = `key` AND c.mandator_id <=> mandator_id;
  INSERT INTO tblConfiguration (mandator_id, codekey, value) VALUES (mandator_id, `key`, value);
END //

CREATE PROCEDURE sp_InsertActionLog(IN mandator_id CHAR(36), IN user_id INT, IN action_id INT, IN description TEXT,
  IN duration INT, IN obj_pk CHAR(36), IN obj_pk2 CHAR(36), IN affected_user_id INT, IN daily_log_id INT, OUT id CHAR(36))
BEGIN
  SET id = UUID();
  INSERT INTO tblActionLog (id, mandator_id, user_id, action_id, description, duration, obj_pk, obj_pk2, affected_user_id, dailyLog_id)
  VALUES (id, mandator_id, user_id, action_id, description, IFNULL(duration, 0), obj_pk, obj_pk2, affected_user_id, daily_log_id);
END //

CREATE PROCEDURE sp_GetFile(IN id CHAR(36))
BEGIN
  SELECT f.id, f.mandator_id, f.area_id, f.filename, f.name, f.description, f.mimeType, f.fileClass,
    IFNULL(f.filesize, LENGTH(f.filedata)) AS filesize, f.filedata, f.links, f.createdBy_user_id, f.created
  FROM tblFiles f WHERE f.id = id;
END //

CREATE PROCEDURE sp_SaveFile(IN id CHAR(36), IN mandator_id CHAR(36), IN area_id CHAR(36), IN filename VARCHAR(400), IN name VARCHAR(400),
  IN description TEXT, IN mimetype VARCHAR(200), IN fileClass INT, IN filedata LONGBLOB, IN links TEXT, IN user_id INT)
BEGIN
  INSERT INTO tblFiles (id, mandator_id, area_id, filename, name, description, mimeType, fileClass, filesize, filedata, links, createdBy_user_id)
  VALUES (id, mandator_id, area_id, filename, name, description, mimetype, IFNULL(fileClass, 0), LENGTH(filedata), filedata, links, user_id);
END //

CREATE PROCEDURE sp_GetModule(IN module_id CHAR(36))
BEGIN
  SELECT m.id, m.mandator_id, m.title, m.titleForLearners, m.description AS SeminarDescription
  FROM tblModules m WHERE m.id = module_id;
END //

-- Drops what is cached for an item: for one user, or for all where user_id is NULL.
CREATE PROCEDURE sp_DeleteModuleCache(IN user_id INT, IN item_id CHAR(36))
BEGIN
  DELETE c FROM tblModuleCache c WHERE c.item_id = item_id AND (user_id IS NULL OR c.user_id = user_id);
END //

CREATE PROCEDURE sp_GetTheme(IN theme_id CHAR(36), IN current_user_id INT)
BEGIN
  SELECT t.id AS GUID_Thema, t.id, t.mandator_id, t.module_id, t.title, t.titleForLearners, t.folderName,
    t.title AS ThemeTitle, m.title AS SeminarTitle
  FROM tblThemes t LEFT JOIN tblModules m ON m.id = t.module_id
  WHERE t.id = theme_id;
END //

DELIMITER ;
