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

-- Modules (seminars, curricula) in their main version and a temporary version being edited.
CREATE TABLE tblModules (
  id CHAR(36) NOT NULL,
  version INT NOT NULL DEFAULT 1,
  isTempVersion BOOLEAN NOT NULL DEFAULT 0,
  mandator_id CHAR(36) NULL,
  title VARCHAR(400) NULL,
  titleForLearners VARCHAR(400) NULL,
  description TEXT NULL,
  sortOrder INT NOT NULL DEFAULT 0,
  timeRestrictionType INT NOT NULL DEFAULT 0,
  availableFromWeeks INT NULL,
  availableToWeeks INT NULL,
  availableFrom DATETIME(3) NULL,
  availableTo DATETIME(3) NULL,
  scoringMode INT NULL,
  addItemScoreToModuleScore BOOLEAN NOT NULL DEFAULT 0,
  participants TEXT NULL,
  courseUnits TEXT NULL,
  trainers TEXT NULL,
  isCurriculum BOOLEAN NOT NULL DEFAULT 0,
  target TEXT NULL,
  showInAppointments BOOLEAN NOT NULL DEFAULT 0,
  notificationEnabled BOOLEAN NULL,
  notificationStartWeeks INT NULL,
  notificationEndWeeks INT NULL,
  repeatNotificationInWeeks INT NULL,
  availabilityNotificationEnabled BOOLEAN NULL,
  countAllTrainingTitlesForStatus BOOLEAN NOT NULL DEFAULT 0,
  viewMode INT NOT NULL DEFAULT 0,
  learningPathBackgroundType INT NOT NULL DEFAULT 0,
  chat_id CHAR(36) NULL,
  PRIMARY KEY (id, version)
);

-- The items of a module in their order, and which of them a learner must finish before another.
CREATE TABLE tblModuleItems (
  module_id CHAR(36) NOT NULL,
  item_id CHAR(36) NOT NULL,
  version INT NOT NULL DEFAULT 1,
  isTempVersion BOOLEAN NOT NULL DEFAULT 0,
  sortOrder INT NOT NULL DEFAULT 0,
  hidden INT NOT NULL DEFAULT 0,
  manualStart INT NOT NULL DEFAULT 0,
  availableFrom DATETIME(3) NULL,
  availableTo DATETIME(3) NULL,
  showInAppointments INT NOT NULL DEFAULT 0,
  isPrecondition INT NULL,
  dependsOnPreconditions INT NULL,
  isOptional INT NULL,
  PRIMARY KEY (module_id, item_id, version)
);

CREATE TABLE tblModuleItemDependencies (
  module_id CHAR(36) NOT NULL,
  item_id CHAR(36) NOT NULL,
  requiredItem_id CHAR(36) NOT NULL,
  PRIMARY KEY (module_id, item_id, requiredItem_id)
);

-- The entries of a mandator's learner menu (the room each opens), in their order.
CREATE TABLE tblMenuEntries (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  roomCodeKey VARCHAR(200) NOT NULL,
  sortOrder INT NOT NULL DEFAULT 0
);

-- Texts of a resource (resource_id) per language.
CREATE TABLE tblResourceTexts (
  resource_id CHAR(36) NOT NULL,
  language_id INT NOT NULL,
  text LONGTEXT NULL,
  PRIMARY KEY (resource_id, language_id)
);

CREATE TABLE tblModuleCache (
  user_id INT NOT NULL,
  item_id CHAR(36) NOT NULL,
  data TEXT NULL,
  PRIMARY KEY (user_id, item_id)
);

-- Themes (course packages) in their main version and a temporary version being edited.
CREATE TABLE tblThemes (
  id CHAR(36) NOT NULL,
  version INT NOT NULL DEFAULT 1,
  isTempVersion BOOLEAN NOT NULL DEFAULT 0,
  mandator_id CHAR(36) NULL,
  module_id CHAR(36) NULL,
  title VARCHAR(400) NULL,
  titleForLearners VARCHAR(400) NULL,
  folderName VARCHAR(400) NULL,
  player_id VARCHAR(100) NULL,
  themeWidth INT NULL,
  themeHeight INT NULL,
  PRIMARY KEY (id, version)
);

-- The entries of a theme's course structure in their order, in versions; isSco: the entry can be started.
CREATE TABLE tblThemeStructures (
  theme_id CHAR(36) NOT NULL,
  version INT NOT NULL DEFAULT 1,
  isTempVersion BOOLEAN NOT NULL DEFAULT 0,
  identifier VARCHAR(400) NOT NULL,
  parentIdentifier VARCHAR(400) NULL,
  title VARCHAR(1000) NULL,
  href VARCHAR(1000) NULL,
  isSco BOOLEAN NOT NULL DEFAULT 0,
  sortOrder INT NOT NULL DEFAULT 0,
  PRIMARY KEY (theme_id, version, identifier)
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
  SELECT f.id, f.mandator_id, f.area_id, f.filename, f.name, f.description, f.mimeType, f.mimeType AS contentType, f.fileClass,
    IFNULL(f.filesize, LENGTH(f.filedata)) AS filesize, IFNULL(f.filesize, LENGTH(f.filedata)) AS size, f.filedata, f.filedata AS data,
    f.links, f.createdBy_user_id, f.created
  FROM tblFiles f WHERE f.id = id;
END //

CREATE PROCEDURE sp_DeleteFilePhysical(IN id CHAR(36))
BEGIN
  DELETE f FROM tblFiles f WHERE f.id = id;
END //

CREATE PROCEDURE sp_SaveFile(IN id CHAR(36), IN mandator_id CHAR(36), IN area_id CHAR(36), IN filename VARCHAR(400), IN name VARCHAR(400),
  IN description TEXT, IN mimetype VARCHAR(200), IN fileClass INT, IN filedata LONGBLOB, IN links TEXT, IN user_id INT)
BEGIN
  INSERT INTO tblFiles (id, mandator_id, area_id, filename, name, description, mimeType, fileClass, filesize, filedata, links, createdBy_user_id)
  VALUES (id, mandator_id, area_id, filename, name, description, mimetype, IFNULL(fileClass, 0), LENGTH(filedata), filedata, links, user_id);
END //

-- The module in the given version, else (no version given, or none of that number: its item's version) its current one
-- (viewMode: ModuleViewMode).
CREATE PROCEDURE sp_GetModule(IN module_id CHAR(36), IN current_user_id INT, IN version INT)
BEGIN
  SELECT m.id, m.version, m.mandator_id, IFNULL(i.title, m.title) AS title, IFNULL(i.titleForLearners, m.titleForLearners) AS titleForLearners,
    IFNULL(i.description, m.description) AS SeminarDescription, m.viewMode, m.target, m.participants, m.courseUnits, m.trainers,
    m.availableFrom, m.availableTo
  FROM tblModules m LEFT JOIN tblItems i ON i.id = m.id AND i.isTempVersion = 0
  WHERE m.id = module_id AND (m.version = version
    OR (m.isTempVersion = 0 AND NOT EXISTS(SELECT 1 FROM tblModules x WHERE x.id = module_id AND x.version = version)));
END //

-- A module in a version (its main version where version is NULL or the module has no such version: the item's version
-- goes on when only the item changed) as the Module class reads it.
CREATE PROCEDURE sp_GetModuleVersion(IN id CHAR(36), IN current_user_id INT, IN version INT)
BEGIN
  SELECT m.id AS Id, m.mandator_id AS MandatorId, m.version AS Version, m.sortOrder AS SortOrder, m.timeRestrictionType AS TimeRestrictionType,
    m.availableFromWeeks AS AvailableFromWeeks, m.availableToWeeks AS AvailableToWeeks, m.availableFrom AS AvailableFrom, m.availableTo AS AvailableTo,
    m.scoringMode AS ScoringMode, m.addItemScoreToModuleScore AS AddItemScoreToModuleScore, m.participants AS Participants,
    m.courseUnits AS CourseUnits, m.trainers AS Trainers, m.isCurriculum AS IsCurriculum, m.target AS Target,
    m.showInAppointments AS ShowInAppointments, m.notificationEnabled AS NotificationEnabled, m.notificationStartWeeks AS NotificationStartWeeks,
    m.notificationEndWeeks AS NotificationEndWeeks, m.repeatNotificationInWeeks AS RepeatNotificationInWeeks,
    m.availabilityNotificationEnabled AS AvailabilityNotificationEnabled, m.countAllTrainingTitlesForStatus AS CountAllTrainingTitlesForStatus,
    m.viewMode AS ViewMode, m.learningPathBackgroundType AS LearningPathBackgroundType, m.chat_id AS ChatId
  FROM tblModules m WHERE m.id = id AND (m.version = version
    OR (m.isTempVersion = 0 AND NOT EXISTS(SELECT 1 FROM tblModules x WHERE x.id = id AND x.version = version)));
END //

-- Saves the module's temporary version (the version after its main version), whose number goes back in version.
CREATE PROCEDURE sp_CreateModuleTempVersion(IN id CHAR(36), IN mandator_id CHAR(36), IN sortOrder INT, IN timeRestrictionType INT,
  IN availableFromWeeks INT, IN availableToWeeks INT, IN availableFrom DATETIME(3), IN availableTo DATETIME(3), IN scoringMode INT,
  IN addItemScoreToModuleScore BOOLEAN, IN participants TEXT, IN courseUnits TEXT, IN trainers TEXT, IN isCurriculum BOOLEAN, IN target TEXT,
  IN showInAppointments BOOLEAN, IN notificationEnabled BOOLEAN, IN notificationStartWeeks INT, IN notificationEndWeeks INT,
  IN repeatNotificationInWeeks INT, IN availabilityNotificationEnabled BOOLEAN, IN countAllTrainingTitlesForStatus BOOLEAN, IN viewMode INT,
  IN learningPathBackgroundType INT, IN chat_id CHAR(36), INOUT version INT)
BEGIN
  SELECT IFNULL(MAX(m.version), 0) + 1 INTO version FROM tblModules m WHERE m.id = id AND m.isTempVersion = 0;
  DELETE m FROM tblModules m WHERE m.id = id AND m.isTempVersion = 1;
  INSERT INTO tblModules (id, version, isTempVersion, mandator_id, title, titleForLearners, description, sortOrder, timeRestrictionType,
    availableFromWeeks, availableToWeeks, availableFrom, availableTo, scoringMode, addItemScoreToModuleScore, participants, courseUnits, trainers,
    isCurriculum, target, showInAppointments, notificationEnabled, notificationStartWeeks, notificationEndWeeks, repeatNotificationInWeeks,
    availabilityNotificationEnabled, countAllTrainingTitlesForStatus, viewMode, learningPathBackgroundType, chat_id)
  SELECT id, version, 1, mandator_id, m.title, m.titleForLearners, m.description, IFNULL(sortOrder, 0), IFNULL(timeRestrictionType, 0),
    availableFromWeeks, availableToWeeks, availableFrom, availableTo, scoringMode, IFNULL(addItemScoreToModuleScore, 0), participants, courseUnits,
    trainers, IFNULL(isCurriculum, 0), target, IFNULL(showInAppointments, 0), notificationEnabled, notificationStartWeeks, notificationEndWeeks,
    repeatNotificationInWeeks, availabilityNotificationEnabled, IFNULL(countAllTrainingTitlesForStatus, 0), IFNULL(viewMode, 0),
    IFNULL(learningPathBackgroundType, 0), chat_id
  FROM (SELECT 1) one LEFT JOIN tblModules m ON m.id = id AND m.isTempVersion = 0;
END //

-- Saves an item's place in the module's temporary version of its items, whose number goes back in version (the caller
-- stages every item the module keeps).
CREATE PROCEDURE sp_CreateModuleItemTempVersion(IN module_id CHAR(36), IN item_id CHAR(36), IN hidden INT, IN manualStart INT,
  IN availableFrom DATETIME(3), IN availableTo DATETIME(3), IN showInAppointments INT, IN sortOrder INT, IN isPrecondition INT,
  IN dependsOnPreconditions INT, IN isOptional INT, INOUT version INT)
BEGIN
  DECLARE mainVersion INT;
  SELECT MAX(mi.version) INTO mainVersion FROM tblModuleItems mi WHERE mi.module_id = module_id AND mi.isTempVersion = 0;
  SET version = IFNULL(mainVersion, 0) + 1;
  INSERT INTO tblModuleItems (module_id, item_id, version, isTempVersion, sortOrder, hidden, manualStart, availableFrom, availableTo,
    showInAppointments, isPrecondition, dependsOnPreconditions, isOptional)
  VALUES (module_id, item_id, version, 1, IFNULL(sortOrder, 0), IFNULL(hidden, 0), IFNULL(manualStart, 0), availableFrom, availableTo,
    IFNULL(showInAppointments, 0), isPrecondition, dependsOnPreconditions, isOptional)
  ON DUPLICATE KEY UPDATE sortOrder = VALUES(sortOrder), hidden = VALUES(hidden), manualStart = VALUES(manualStart),
    availableFrom = VALUES(availableFrom), availableTo = VALUES(availableTo), showInAppointments = VALUES(showInAppointments),
    isPrecondition = VALUES(isPrecondition), dependsOnPreconditions = VALUES(dependsOnPreconditions), isOptional = VALUES(isOptional);
END //

-- Drops what is cached for an item: for one user, or for all where user_id is NULL.
CREATE PROCEDURE sp_DeleteModuleCache(IN user_id INT, IN item_id CHAR(36))
BEGIN
  DELETE c FROM tblModuleCache c WHERE c.item_id = item_id AND (user_id IS NULL OR c.user_id = user_id);
END //

CREATE PROCEDURE sp_GetTheme(IN theme_id CHAR(36), IN current_user_id INT)
BEGIN
  SELECT t.id AS GUID_Thema, t.id, t.version, t.mandator_id, t.module_id, t.title, t.titleForLearners, t.folderName, t.player_id, t.themeWidth, t.themeHeight,
    t.title AS ThemeTitle, m.title AS SeminarTitle
  FROM tblThemes t LEFT JOIN tblModules m ON m.id = t.module_id AND m.isTempVersion = 0
  WHERE t.id = theme_id AND t.isTempVersion = 0;
END //

-- A LIKE pattern as SQL Server reads it ([%], [_] and [[] match the character itself) in MariaDB's form.
CREATE FUNCTION fn_LikePattern(pattern VARCHAR(4000)) RETURNS VARCHAR(4000) DETERMINISTIC
BEGIN
  RETURN REPLACE(REPLACE(REPLACE(REPLACE(pattern, '\\', '\\\\'), '[%]', '\\%'), '[_]', '\\_'), '[[]', '[');
END //

-- The version of a theme's structure: the given one where it exists, else the main one.
CREATE FUNCTION fn_ThemeStructureVersion(theme_id CHAR(36), version INT) RETURNS INT
READS SQL DATA
BEGIN
  RETURN IFNULL((SELECT MAX(s.version) FROM tblThemeStructures s WHERE s.theme_id = theme_id AND s.version = version),
    (SELECT MAX(s.version) FROM tblThemeStructures s WHERE s.theme_id = theme_id AND s.isTempVersion = 0));
END //

-- The entries of a theme's structure in a version (the main one without), only the startable ones with onlyScos.
CREATE PROCEDURE sp_GetThemeStructure(IN theme_id CHAR(36), IN onlyScos BOOLEAN, IN version INT)
BEGIN
  SELECT s.identifier, s.parentIdentifier, s.title, s.href, s.isSco, s.sortOrder FROM tblThemeStructures s
  WHERE s.theme_id = theme_id AND s.version = fn_ThemeStructureVersion(theme_id, version) AND (IFNULL(onlyScos, 0) = 0 OR s.isSco = 1)
  ORDER BY s.sortOrder;
END //

CREATE PROCEDURE sp_GetThemeStructureVersion(IN theme_id CHAR(36), IN version INT)
BEGIN
  SELECT fn_ThemeStructureVersion(theme_id, version) AS version;
END //

-- Copies the structure of a version (the main one without) as the theme's temporary version, whose number goes back in version.
CREATE PROCEDURE sp_CreateThemeStructureTempVersion(IN theme_id CHAR(36), INOUT version INT)
BEGIN
  DECLARE fromVersion INT DEFAULT fn_ThemeStructureVersion(theme_id, version);
  DECLARE newVersion INT;
  SELECT IFNULL(MAX(s.version), 0) + 1 INTO newVersion FROM tblThemeStructures s WHERE s.theme_id = theme_id AND s.isTempVersion = 0;
  DELETE s FROM tblThemeStructures s WHERE s.theme_id = theme_id AND s.isTempVersion = 1;
  INSERT INTO tblThemeStructures (theme_id, version, isTempVersion, identifier, parentIdentifier, title, href, isSco, sortOrder)
  SELECT s.theme_id, newVersion, 1, s.identifier, s.parentIdentifier, s.title, s.href, s.isSco, s.sortOrder
  FROM tblThemeStructures s WHERE s.theme_id = theme_id AND s.version = fromVersion;
  SET version = newVersion;
END //

-- Saves the theme's temporary version (the version after its main version), whose number goes back in version.
CREATE PROCEDURE sp_CreateThemeTempVersion(IN id CHAR(36), IN mandator_id CHAR(36), IN folderName VARCHAR(400), IN player_id VARCHAR(100),
  IN themeWidth INT, IN themeHeight INT, INOUT version INT)
BEGIN
  SELECT IFNULL(MAX(t.version), 0) + 1 INTO version FROM tblThemes t WHERE t.id = id AND t.isTempVersion = 0;
  DELETE t FROM tblThemes t WHERE t.id = id AND t.isTempVersion = 1;
  INSERT INTO tblThemes (id, version, isTempVersion, mandator_id, module_id, title, titleForLearners, folderName, player_id, themeWidth, themeHeight)
  SELECT id, version, 1, mandator_id, m.module_id, m.title, m.titleForLearners, folderName, player_id, themeWidth, themeHeight
  FROM (SELECT 1) one LEFT JOIN tblThemes m ON m.id = id AND m.isTempVersion = 0;
END //

CREATE PROCEDURE sp_ModuleHasDependency(IN module_id CHAR(36))
BEGIN
  SELECT EXISTS(SELECT 1 FROM tblModuleItemDependencies d WHERE d.module_id = module_id) AS hasDependency;
END //

-- A page (pageIndex from 1) of a module's items of a type (all types for 0 and AllItemTypes, 98) in the module's order.
CREATE PROCEDURE sp_GetModuleItems(IN module_id CHAR(36), IN itemType_id INT, IN pageIndex INT, IN recordsPerPage INT, IN sortSpec INT,
  IN current_user_id INT, OUT totalRecords INT)
BEGIN
  DECLARE takeRows INT DEFAULT IF(IFNULL(recordsPerPage, 0) <= 0, 2147483647, recordsPerPage);
  DECLARE skipRows INT DEFAULT IF(IFNULL(recordsPerPage, 0) <= 0, 0, (GREATEST(IFNULL(pageIndex, 1), 1) - 1) * recordsPerPage);
  SELECT COUNT(*) INTO totalRecords FROM tblModuleItems mi JOIN tblItems i ON i.id = mi.item_id AND i.isTempVersion = 0
  WHERE mi.module_id = module_id AND mi.isTempVersion = 0 AND i.deleted IS NULL AND (IFNULL(itemType_id, 0) IN (0, 98) OR i.itemType_id = itemType_id);
  SELECT i.id AS item_id, i.id, mi.module_id, i.itemType_id, i.title, i.description, mi.version, mi.sortOrder, mi.hidden, mi.manualStart, mi.availableFrom,
    mi.availableTo, mi.showInAppointments, mi.isPrecondition, mi.dependsOnPreconditions, mi.isOptional
  FROM tblModuleItems mi JOIN tblItems i ON i.id = mi.item_id AND i.isTempVersion = 0
  WHERE mi.module_id = module_id AND mi.isTempVersion = 0 AND i.deleted IS NULL AND (IFNULL(itemType_id, 0) IN (0, 98) OR i.itemType_id = itemType_id)
  ORDER BY mi.sortOrder, i.title
  LIMIT skipRows, takeRows;
END //

-- A page of the mandator's files whose name holds the search text, ordered by order_expression
-- ("column" or "column DESC" of filename, name, mimeType, filesize, created).
CREATE PROCEDURE sp_GetFilesForMandator(IN mandator_id CHAR(36), IN cursorPos INT, IN recordsPerPage INT, IN search_text VARCHAR(255),
  IN order_expression VARCHAR(255), OUT recordsInDatabase INT)
BEGIN
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(cursorPos, 0), 0);
  DECLARE takeRows INT DEFAULT IFNULL(recordsPerPage, 2147483647);
  DECLARE orderColumn VARCHAR(255) DEFAULT LOWER(SUBSTRING_INDEX(TRIM(IFNULL(order_expression, 'created DESC')), ' ', 1));
  DECLARE descending BOOLEAN DEFAULT UPPER(TRIM(IFNULL(order_expression, 'created DESC'))) LIKE '% DESC';
  SELECT COUNT(*) INTO recordsInDatabase FROM tblFiles f
  WHERE f.mandator_id = mandator_id AND (search_text IS NULL OR f.filename LIKE CONCAT('%', search_text, '%') OR f.name LIKE CONCAT('%', search_text, '%'));
  SELECT f.id, f.filename, f.name, f.description, f.mimeType, IFNULL(f.filesize, LENGTH(f.filedata)) AS filesize, f.fileClass, f.created,
    fn_UserName(f.createdBy_user_id) AS createdBy
  FROM tblFiles f
  WHERE f.mandator_id = mandator_id AND (search_text IS NULL OR f.filename LIKE CONCAT('%', search_text, '%') OR f.name LIKE CONCAT('%', search_text, '%'))
  ORDER BY
    CASE WHEN NOT descending THEN CASE orderColumn WHEN 'filename' THEN f.filename WHEN 'name' THEN f.name WHEN 'mimetype' THEN f.mimeType END END ASC,
    CASE WHEN descending THEN CASE orderColumn WHEN 'filename' THEN f.filename WHEN 'name' THEN f.name WHEN 'mimetype' THEN f.mimeType END END DESC,
    CASE WHEN NOT descending AND orderColumn = 'filesize' THEN f.filesize END ASC,
    CASE WHEN descending AND orderColumn = 'filesize' THEN f.filesize END DESC,
    CASE WHEN NOT descending THEN f.created END ASC,
    CASE WHEN descending THEN f.created END DESC
  LIMIT skipRows, takeRows;
END //

CREATE PROCEDURE sp_GetResourceTexts(IN resource_id CHAR(36))
BEGIN
  SELECT r.resource_id AS Id, r.language_id AS Language_id, r.text AS Text FROM tblResourceTexts r WHERE r.resource_id = resource_id ORDER BY r.language_id;
END //

CREATE PROCEDURE sp_SaveResourceText(IN resource_id CHAR(36), IN language_id INT, IN text LONGTEXT)
BEGIN
  INSERT INTO tblResourceTexts (resource_id, language_id, text) VALUES (resource_id, language_id, text) ON DUPLICATE KEY UPDATE text = VALUES(text);
END //

CREATE PROCEDURE sp_GetModuleViewMode(IN module_id CHAR(36))
BEGIN
  SELECT m.viewMode FROM tblModules m WHERE m.id = module_id AND m.isTempVersion = 0;
END //

CREATE PROCEDURE sp_GetMenuEntries(IN mandator_id CHAR(36))
BEGIN
  SELECT e.id AS Id, e.roomCodeKey AS RoomCodeKey FROM tblMenuEntries e WHERE e.mandator_id = mandator_id ORDER BY e.sortOrder, e.id;
END //

DELIMITER ;
