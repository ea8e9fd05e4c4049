-- Objects (qualifications, main focuses, protocol types, agenda entries ...) with their main
-- version and temporary versions, and the protocol types of training titles.

CREATE TABLE tblObjects (
  id CHAR(36) NOT NULL,
  version INT NOT NULL,
  isTempVersion BOOLEAN NOT NULL DEFAULT 0,
  mandator_id CHAR(36) NOT NULL,
  objectType_id INT NOT NULL,
  title VARCHAR(1000) NULL,
  titleForLearners VARCHAR(1000) NULL,
  description TEXT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  createdBy_user_id INT NULL,
  modified DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  modifiedBy_user_id INT NULL,
  deleted DATETIME(3) NULL,
  deletedBy_user_id INT NULL,
  PRIMARY KEY (id, version)
);

CREATE TABLE tblProtocolTypes (
  id CHAR(36) NOT NULL PRIMARY KEY,
  displayCompetencies BOOLEAN NOT NULL DEFAULT 0,
  methodEntryRequired BOOLEAN NOT NULL DEFAULT 0,
  mediaEntryRequired BOOLEAN NOT NULL DEFAULT 0,
  manualAgendaPointScorable BOOLEAN NOT NULL DEFAULT 0,
  mandatoryMainFocus BOOLEAN NOT NULL DEFAULT 0,
  pattern VARCHAR(1000) NULL,
  agendaRequired BOOLEAN NOT NULL DEFAULT 0
);

CREATE TABLE tblTrainingTitles (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  title VARCHAR(1000) NULL,
  protocolType_id CHAR(36) NULL,
  isWaitingListAutomaticallyAdvanced BOOLEAN NOT NULL DEFAULT 0
);

-- The points of a training's agenda.
CREATE TABLE tblTrainingAgendaPoints (
  id CHAR(36) NOT NULL PRIMARY KEY,
  training_id CHAR(36) NOT NULL,
  title VARCHAR(1000) NULL,
  method VARCHAR(1000) NULL,
  media VARCHAR(1000) NULL,
  learningTarget VARCHAR(1000) NULL
);

DELIMITER //

-- The rows of the objects' main versions with the columns lists show.
CREATE PROCEDURE sp_FillObjectList(IN objectType INT, IN mandator_id CHAR(36))
BEGIN
  DROP TEMPORARY TABLE IF EXISTS objectList;
  CREATE TEMPORARY TABLE objectList AS
    SELECT o.id, o.title, o.titleForLearners, o.description, o.mandator_id, m.name AS mandator_name, o.objectType_id,
      fn_UserName(o.createdBy_user_id) AS createdBy, o.created, fn_UserName(o.modifiedBy_user_id) AS modifiedBy, o.modified,
      o.version, fn_UserName(o.deletedBy_user_id) AS deletedBy, o.deletedBy_user_id, o.deleted
    FROM tblObjects o JOIN tblMandators m ON m.id = o.mandator_id
    WHERE o.isTempVersion = 0 AND (objectType IS NULL OR o.objectType_id = objectType)
      AND (mandator_id IS NULL OR o.mandator_id = mandator_id);
END //

-- A page of the objects of a type (sortOrder: BOObjects.SortSpec) that are not deleted.
CREATE PROCEDURE sp_GetObjects(IN objectType INT, IN mandator_id CHAR(36), IN sortOrder INT, IN globalSearch VARCHAR(1000),
  IN filterModifiedBy VARCHAR(400), IN cursorPos INT, IN recordsPerPage BIGINT, INOUT maxRecordsInDatabase INT)
BEGIN
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(cursorPos, 0), 0);
  DECLARE takeRows BIGINT DEFAULT IFNULL(recordsPerPage, 2147483647);
  CALL sp_FillObjectList(objectType, mandator_id);
  DELETE l FROM objectList l
  WHERE l.deleted IS NOT NULL
    OR (globalSearch IS NOT NULL AND NOT (l.title LIKE CONCAT('%', globalSearch, '%') OR IFNULL(l.description, '') LIKE CONCAT('%', globalSearch, '%')))
    OR (filterModifiedBy IS NOT NULL AND NOT IFNULL(l.modifiedBy, '') LIKE CONCAT('%', filterModifiedBy, '%'));
  SELECT COUNT(*) INTO maxRecordsInDatabase FROM objectList;
  SELECT l.* FROM objectList l
  ORDER BY
    CASE WHEN sortOrder = 1 THEN l.title END DESC,
    CASE WHEN sortOrder = 2 THEN l.modified END ASC,
    CASE WHEN sortOrder = 3 THEN l.modified END DESC,
    CASE WHEN sortOrder = 4 THEN l.description END ASC,
    CASE WHEN sortOrder = 5 THEN l.description END DESC,
    l.title
  LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE objectList;
END //

-- An object in a version, its main version where version is NULL.
CREATE PROCEDURE sp_GetObject(IN id CHAR(36), IN version INT)
BEGIN
  SELECT o.id, o.title, o.titleForLearners, o.titleForLearners AS titleForLearnersAdmin, o.description, o.mandator_id,
    m.name AS mandator_name, o.objectType_id AS Type, fn_UserName(o.createdBy_user_id) AS createdBy, o.created,
    fn_UserName(o.modifiedBy_user_id) AS modifiedBy, o.modified, o.version, fn_UserName(o.deletedBy_user_id) AS deletedBy,
    o.deletedBy_user_id, o.deleted
  FROM tblObjects o JOIN tblMandators m ON m.id = o.mandator_id
  WHERE o.id = id AND ((version IS NULL AND o.isTempVersion = 0) OR o.version = version);
END //

-- Creates an object (id NULL) or saves a new main version of one; its id and main version go back.
CREATE PROCEDURE sp_SaveObject(IN objectType_id INT, IN mandatorId CHAR(36), IN title VARCHAR(1000), IN titleForLearners VARCHAR(1000),
  IN description TEXT, IN current_user_id INT, OUT mainVersion INT, INOUT id CHAR(36), OUT RETURN_VALUE INT)
proc: BEGIN
  IF id IS NULL THEN
    SET id = UUID();
    SET mainVersion = 1;
    INSERT INTO tblObjects (id, version, mandator_id, objectType_id, title, titleForLearners, description, createdBy_user_id, modifiedBy_user_id)
    VALUES (id, mainVersion, mandatorId, objectType_id, title, titleForLearners, description, current_user_id, current_user_id);
  ELSE
    SELECT MAX(o.version) + 1 INTO mainVersion FROM tblObjects o WHERE o.id = id;
    IF mainVersion IS NULL THEN
      SET RETURN_VALUE = 1;
      LEAVE proc;
    END IF;
    DELETE o FROM tblObjects o WHERE o.id = id AND o.isTempVersion = 1;
    UPDATE tblObjects o SET o.version = mainVersion, o.title = title, o.titleForLearners = titleForLearners,
      o.description = description, o.modified = NOW(3), o.modifiedBy_user_id = current_user_id
    WHERE o.id = id AND o.isTempVersion = 0;
  END IF;
  SET RETURN_VALUE = 0;
END //

-- Marks an object deleted. 1: no such object.
CREATE PROCEDURE sp_DeleteObject(IN id CHAR(36), IN current_user_id INT, OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblObjects o SET o.deleted = NOW(3), o.deletedBy_user_id = current_user_id WHERE o.id = id AND o.deleted IS NULL;
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblObjects o WHERE o.id = id), 0, 1);
END //

CREATE PROCEDURE sp_DeleteObjectPhysical(IN id CHAR(36))
BEGIN
  DELETE p FROM tblProtocolTypes p WHERE p.id = id;
  DELETE o FROM tblObjects o WHERE o.id = id;
END //

-- Saves the object's temporary version (the version after its main version), which goes back in version.
CREATE PROCEDURE sp_CreateObjectTempVersion(IN id CHAR(36), IN mandator_id CHAR(36), IN objectType_id INT, IN title VARCHAR(1000),
  IN titleForLearners VARCHAR(1000), IN description TEXT, IN current_user_id INT, INOUT version INT)
BEGIN
  SELECT IFNULL(MAX(o.version), 0) + 1 INTO version FROM tblObjects o WHERE o.id = id AND o.isTempVersion = 0;
  DELETE o FROM tblObjects o WHERE o.id = id AND o.isTempVersion = 1;
  INSERT INTO tblObjects (id, version, isTempVersion, mandator_id, objectType_id, title, titleForLearners, description, createdBy_user_id, modifiedBy_user_id)
  VALUES (id, version, 1, mandator_id, objectType_id, title, titleForLearners, description, current_user_id, current_user_id);
END //

-- Deletes the temporary version of the row of a versioned table whose column tableIdentifier is id.
-- 1: the table has no such columns.
CREATE PROCEDURE sp_DeleteTempVersion(IN id CHAR(36), IN version INT, IN tableName VARCHAR(128), IN tableIdentifier VARCHAR(128), OUT RETURN_VALUE INT)
proc: BEGIN
  IF (SELECT COUNT(*) FROM information_schema.COLUMNS c WHERE c.TABLE_SCHEMA = DATABASE() AND c.TABLE_NAME = tableName
      AND c.COLUMN_NAME IN (tableIdentifier, 'version', 'isTempVersion')) < 3 THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  SET @tempVersionSql = CONCAT('DELETE FROM `', REPLACE(tableName, '`', '``'), '` WHERE `', REPLACE(tableIdentifier, '`', '``'),
    '` = ? AND version = ? AND isTempVersion = 1');
  SET @tempVersionId = id, @tempVersion = version;
  PREPARE tempVersionStatement FROM @tempVersionSql;
  EXECUTE tempVersionStatement USING @tempVersionId, @tempVersion;
  DEALLOCATE PREPARE tempVersionStatement;
  SET RETURN_VALUE = 0;
END //

-- A protocol type with its object's columns: its main version (or the one given), deleted ones only with isDeleted.
CREATE PROCEDURE sp_GetProtocolTypeById(IN id CHAR(36), IN mainVersion INT, IN isDeleted BOOLEAN)
BEGIN
  SELECT o.id, o.title, o.titleForLearners, o.description, o.mandator_id, m.name AS mandator_name,
    fn_UserName(o.createdBy_user_id) AS createdBy, o.created, fn_UserName(o.modifiedBy_user_id) AS modifiedBy, o.modified,
    o.version, fn_UserName(o.deletedBy_user_id) AS deletedBy, o.deletedBy_user_id, o.deleted,
    p.displayCompetencies, p.methodEntryRequired, p.mediaEntryRequired, p.manualAgendaPointScorable, p.mandatoryMainFocus,
    p.pattern, p.agendaRequired
  FROM tblObjects o JOIN tblProtocolTypes p ON p.id = o.id JOIN tblMandators m ON m.id = o.mandator_id
  WHERE o.id = id AND ((mainVersion IS NULL AND o.isTempVersion = 0) OR o.version = mainVersion)
    AND (IFNULL(isDeleted, 0) = 1 OR o.deleted IS NULL);
END //

-- Adds the protocol settings to an object saved before. 1: no such object.
CREATE PROCEDURE sp_CreateProtocolType(IN Id CHAR(36), IN displayCompetencies BOOLEAN, IN methodEntryRequired BOOLEAN,
  IN mediaEntryRequired BOOLEAN, IN manualAgendaPointScorable BOOLEAN, IN mandatoryMainFocus BOOLEAN, IN pattern VARCHAR(1000),
  IN agendaRequired BOOLEAN, IN userId INT, OUT mainVersion INT, OUT RETURN_VALUE INT)
proc: BEGIN
  SELECT o.version INTO mainVersion FROM tblObjects o WHERE o.id = Id AND o.isTempVersion = 0;
  IF mainVersion IS NULL THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  INSERT INTO tblProtocolTypes (id, displayCompetencies, methodEntryRequired, mediaEntryRequired, manualAgendaPointScorable,
    mandatoryMainFocus, pattern, agendaRequired)
  VALUES (Id, IFNULL(displayCompetencies, 0), IFNULL(methodEntryRequired, 0), IFNULL(mediaEntryRequired, 0), IFNULL(manualAgendaPointScorable, 0),
    IFNULL(mandatoryMainFocus, 0), pattern, IFNULL(agendaRequired, 0));
  SET RETURN_VALUE = 0;
END //

-- Saves a protocol type's settings. 1: no such protocol type.
CREATE PROCEDURE sp_SaveProtocolType(IN Id CHAR(36), IN displayCompetencies BOOLEAN, IN methodEntryRequired BOOLEAN,
  IN mediaEntryRequired BOOLEAN, IN manualAgendaPointScorable BOOLEAN, IN mandatoryMainFocus BOOLEAN, IN pattern VARCHAR(1000),
  IN agendaRequired BOOLEAN, IN userId INT, OUT mainVersion INT, OUT RETURN_VALUE INT)
proc: BEGIN
  IF NOT EXISTS(SELECT 1 FROM tblProtocolTypes p WHERE p.id = Id) THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  UPDATE tblProtocolTypes p SET p.displayCompetencies = IFNULL(displayCompetencies, 0), p.methodEntryRequired = IFNULL(methodEntryRequired, 0),
    p.mediaEntryRequired = IFNULL(mediaEntryRequired, 0), p.manualAgendaPointScorable = IFNULL(manualAgendaPointScorable, 0),
    p.mandatoryMainFocus = IFNULL(mandatoryMainFocus, 0), p.pattern = pattern, p.agendaRequired = IFNULL(agendaRequired, 0)
  WHERE p.id = Id;
  UPDATE tblObjects o SET o.modified = NOW(3), o.modifiedBy_user_id = userId WHERE o.id = Id AND o.isTempVersion = 0;
  SELECT o.version INTO mainVersion FROM tblObjects o WHERE o.id = Id AND o.isTempVersion = 0;
  SET RETURN_VALUE = 0;
END //

-- A page of the protocol types that are not deleted (globalSearch and lastModifiedByFilter are LIKE patterns).
CREATE PROCEDURE sp_SelectProtocolTypes(IN mandatorId CHAR(36), IN globalSearch VARCHAR(1000), IN lastModifiedByFilter VARCHAR(400),
  IN sortField VARCHAR(100), IN sortAsc BOOLEAN, IN pageIndex INT, IN recordsPerPage INT, OUT totalRecords INT)
BEGIN
  DECLARE takeRows INT DEFAULT IF(IFNULL(recordsPerPage, 0) <= 0, 2147483647, recordsPerPage);
  DECLARE skipRows INT DEFAULT IF(IFNULL(recordsPerPage, 0) <= 0, 0, GREATEST(IFNULL(pageIndex, 0), 0) * recordsPerPage);
  CALL sp_FillObjectList(3, mandatorId);
  DELETE l FROM objectList l
  WHERE l.deleted IS NOT NULL OR NOT EXISTS(SELECT 1 FROM tblProtocolTypes p WHERE p.id = l.id)
    OR (globalSearch IS NOT NULL AND NOT (l.title LIKE fn_LikePattern(globalSearch) OR IFNULL(l.description, '') LIKE fn_LikePattern(globalSearch)))
    OR (lastModifiedByFilter IS NOT NULL AND NOT IFNULL(l.modifiedBy, '') LIKE fn_LikePattern(lastModifiedByFilter));
  SELECT COUNT(*) INTO totalRecords FROM objectList;
  SELECT l.*, p.displayCompetencies, p.methodEntryRequired, p.mediaEntryRequired, p.manualAgendaPointScorable,
    p.mandatoryMainFocus, p.pattern, p.agendaRequired
  FROM objectList l JOIN tblProtocolTypes p ON p.id = l.id
  ORDER BY
    CASE WHEN IFNULL(sortAsc, 1) = 1 THEN CASE LOWER(sortField) WHEN 'modified' THEN DATE_FORMAT(l.modified, '%Y%m%d%H%i%s%f')
      WHEN 'modifiedby' THEN l.modifiedBy WHEN 'description' THEN l.description ELSE l.title END END ASC,
    CASE WHEN sortAsc = 0 THEN CASE LOWER(sortField) WHEN 'modified' THEN DATE_FORMAT(l.modified, '%Y%m%d%H%i%s%f')
      WHEN 'modifiedby' THEN l.modifiedBy WHEN 'description' THEN l.description ELSE l.title END END DESC
  LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE objectList;
END //

CREATE PROCEDURE sp_SelectProtocolTypesIdAndTitles(IN mandatorId CHAR(36))
BEGIN
  SELECT o.id, o.title FROM tblObjects o JOIN tblProtocolTypes p ON p.id = o.id
  WHERE o.isTempVersion = 0 AND o.deleted IS NULL AND (mandatorId IS NULL OR o.mandator_id = mandatorId)
  ORDER BY o.title;
END //

-- Of the listed protocol types (temporary table protocolTypeIds), those that training titles use.
CREATE PROCEDURE sp_SelectProtocolTypesAssignedToTrainingTitles()
BEGIN
  SELECT o.id, o.title FROM tblObjects o JOIN protocolTypeIds l ON l.value = o.id
  WHERE o.isTempVersion = 0 AND EXISTS(SELECT 1 FROM tblTrainingTitles t WHERE t.protocolType_id = o.id)
  ORDER BY o.title;
END //

-- 1 when the protocol type of the training title demands a main focus.
CREATE PROCEDURE sp_IsMandatoryMainFocusForTraining(IN trainingTitleId CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblTrainingTitles t JOIN tblProtocolTypes p ON p.id = t.protocolType_id
    WHERE t.id = trainingTitleId AND p.mandatoryMainFocus = 1), 1, 0);
END //

CREATE PROCEDURE sp_GetAssignedProtocolType(IN trainingTitleId CHAR(36))
BEGIN
  SELECT o.id, o.title, o.titleForLearners, o.description, o.mandator_id, o.version, o.created, o.modified,
    p.displayCompetencies, p.methodEntryRequired, p.mediaEntryRequired, p.manualAgendaPointScorable, p.mandatoryMainFocus,
    p.pattern, p.agendaRequired
  FROM tblTrainingTitles t JOIN tblProtocolTypes p ON p.id = t.protocolType_id
    JOIN tblObjects o ON o.id = p.id AND o.isTempVersion = 0
  WHERE t.id = trainingTitleId;
END //

-- Marks deleted those of the listed protocol types (temporary table protocolTypeIds) that no
-- training title uses, and returns them (id, title).
CREATE PROCEDURE sp_DeleteProtocolTypesNotAssignedToTrainingTitles(IN userIdPerformingDelete INT)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS deletedProtocolTypes;
  CREATE TEMPORARY TABLE deletedProtocolTypes AS
    SELECT o.id, o.title FROM tblObjects o JOIN protocolTypeIds l ON l.value = o.id
    WHERE o.isTempVersion = 0 AND o.deleted IS NULL AND NOT EXISTS(SELECT 1 FROM tblTrainingTitles t WHERE t.protocolType_id = o.id);
  UPDATE tblObjects o JOIN deletedProtocolTypes d ON d.id = o.id
  SET o.deleted = NOW(3), o.deletedBy_user_id = userIdPerformingDelete;
  SELECT d.id, d.title FROM deletedProtocolTypes d;
  DROP TEMPORARY TABLE deletedProtocolTypes;
END //

-- Whether agenda points of trainings whose title uses the protocol type lack a method, a medium or a learning target.
CREATE PROCEDURE sp_CheckTrainingAgendaForProtocolTypeValidation(IN protocolTypeId CHAR(36))
BEGIN
  DECLARE hasEmtpyMethod, hasEmtpyMedia, hasEmtpyTarget INT DEFAULT 0;
  SELECT IFNULL(MAX(IFNULL(a.method, '') = ''), 0), IFNULL(MAX(IFNULL(a.media, '') = ''), 0), IFNULL(MAX(IFNULL(a.learningTarget, '') = ''), 0)
  INTO hasEmtpyMethod, hasEmtpyMedia, hasEmtpyTarget
  FROM tblTrainingAgendaPoints a JOIN tblTrainings tr ON tr.id = a.training_id JOIN tblTrainingTitles t ON t.id = tr.trainingTitle_id
  WHERE t.protocolType_id = protocolTypeId;
  SELECT hasEmtpyMethod, hasEmtpyMedia, hasEmtpyTarget;
END //

DELIMITER ;
