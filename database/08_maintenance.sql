-- Data retention: the daily deletion log, pre-deletion, restoration and physical deletion of
-- statuses, old login and action-log entries, and resigned users.

CREATE TABLE tblDailyDeletionLog (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  deleteStart DATETIME(3) NOT NULL,
  deleteEnd DATETIME(3) NOT NULL,
  deleteAction INT NOT NULL,
  deletedItems INT NOT NULL DEFAULT 0,
  log LONGTEXT NULL,
  status INT NULL
);

-- The statuses that a pre-deletion run (its daily log entry) pre-deleted.
CREATE TABLE tblStatusPreDeletionDetails (
  dailyLog_id INT NOT NULL,
  status_id CHAR(36) NOT NULL,
  PRIMARY KEY (dailyLog_id, status_id)
);

DELIMITER //

CREATE PROCEDURE sp_SaveCleanUpDailyLog(IN mandator_id CHAR(36), IN deleteStart DATETIME(3), IN deleteEnd DATETIME(3), IN deleteAction INT,
  IN deletedItems INT, IN log LONGTEXT, IN status INT, OUT dailyLog_id INT)
BEGIN
  INSERT INTO tblDailyDeletionLog (mandator_id, deleteStart, deleteEnd, deleteAction, deletedItems, log, status)
  VALUES (mandator_id, deleteStart, deleteEnd, deleteAction, IFNULL(deletedItems, 0), log, status);
  SET dailyLog_id = LAST_INSERT_ID();
END //

-- Adds text to the log of an entry. 1: no such entry.
CREATE PROCEDURE sp_UpdatePreDeletionDailyLog(IN id INT, IN log LONGTEXT, OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblDailyDeletionLog d SET d.log = CONCAT(IFNULL(d.log, ''), IFNULL(log, '')) WHERE d.id = id;
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblDailyDeletionLog d WHERE d.id = id), 0, 1);
END //

CREATE FUNCTION fn_GetDailyPreDeleteLogText(id INT) RETURNS LONGTEXT
READS SQL DATA
BEGIN
  RETURN (SELECT d.log FROM tblDailyDeletionLog d WHERE d.id = id);
END //

-- A page of the mandator's log entries of a kind (type -1: all) that started in a time span.
CREATE PROCEDURE sp_GetPreDeletionDailyLog(IN mandator_id CHAR(36), IN start DATETIME(3), IN end DATETIME(3), IN pageIndex INT,
  IN recordsPerPage INT, IN type INT, OUT totalRecords INT)
BEGIN
  DECLARE takeRows INT DEFAULT IF(IFNULL(recordsPerPage, 0) <= 0, 2147483647, recordsPerPage);
  DECLARE skipRows INT DEFAULT IF(IFNULL(recordsPerPage, 0) <= 0, 0, GREATEST(IFNULL(pageIndex, 0), 0) * recordsPerPage);
  SELECT COUNT(*) INTO totalRecords FROM tblDailyDeletionLog d
  WHERE d.mandator_id = mandator_id AND (start IS NULL OR d.deleteStart >= start) AND (end IS NULL OR d.deleteStart <= end)
    AND (IFNULL(type, -1) = -1 OR d.deleteAction = type);
  SELECT d.id, d.mandator_id, d.deleteStart, d.deleteEnd, d.deleteAction, d.deletedItems, d.log, d.status
  FROM tblDailyDeletionLog d
  WHERE d.mandator_id = mandator_id AND (start IS NULL OR d.deleteStart >= start) AND (end IS NULL OR d.deleteStart <= end)
    AND (IFNULL(type, -1) = -1 OR d.deleteAction = type)
  ORDER BY d.deleteStart DESC
  LIMIT skipRows, takeRows;
END //

-- Records the statuses (temporary table predeletedStatuses, typeGuidList) that a run pre-deleted.
CREATE PROCEDURE sp_SaveStatusPreDeletionDetails(IN dailyLog_id INT)
BEGIN
  INSERT IGNORE INTO tblStatusPreDeletionDetails (dailyLog_id, status_id) SELECT dailyLog_id, p.value FROM predeletedStatuses p;
  UPDATE tblUserItemStatus s JOIN predeletedStatuses p ON p.value = s.id SET s.dailyLog_id = dailyLog_id;
END //

-- Fills the temporary table statusList with statuses as the deletion jobs read them.
CREATE PROCEDURE sp_FillStatusList(IN mandator_id CHAR(36))
BEGIN
  DROP TEMPORARY TABLE IF EXISTS statusList;
  CREATE TEMPORARY TABLE statusList AS
    SELECT s.id AS StatusId, IFNULL(s.originalUser_id, s.user_id) AS UserId,
      CONCAT(IFNULL(u.firstname, ''), ' ', IFNULL(u.lastname, ''), ' (', u.descUserCn, ')') AS UserName,
      a.archivedUser_id AS ArchivedUserId, s.item_id AS ItemId, i.itemType_id AS ItemType, i.isExternal AS IsExternal,
      s.startDate AS StartDate, s.session_id AS SessionId, s.certificate_id AS CertificateId, s.educationTime_id AS EducationTimeId,
      CAST(s.session_id IS NOT NULL AND NOT EXISTS(SELECT 1 FROM tblUserItemStatus n WHERE n.session_id = s.session_id
        AND n.startDate > s.startDate) AS INT) AS IsLatestStatusForSession,
      i.title AS itemTitle, i.statusDeleteAfterYears, s.endDate, s.preDeleted, s.dailyLog_id
    FROM tblUserItemStatus s JOIN tblItems i ON i.id = s.item_id
      JOIN tblUsers u ON u.user_id = IFNULL(s.originalUser_id, s.user_id)
      LEFT JOIN tblArchivedUsers a ON a.user_id = u.user_id
    WHERE i.mandator_id = mandator_id;
END //

-- Statuses older than their item's retention in years (else the mandator's default) that are not pre-deleted.
CREATE PROCEDURE sp_GetStatusesToBePreDeleted(IN mandator_id CHAR(36), IN deleteAfterYearsDefault INT)
BEGIN
  CALL sp_FillStatusList(mandator_id);
  SELECT l.StatusId, l.UserId, l.UserName, l.ArchivedUserId, l.ItemId, l.ItemType, l.IsExternal, l.StartDate, l.SessionId,
    l.CertificateId, l.EducationTimeId, l.IsLatestStatusForSession
  FROM statusList l
  WHERE l.preDeleted IS NULL AND IFNULL(l.statusDeleteAfterYears, deleteAfterYearsDefault) > 0
    AND IFNULL(l.endDate, l.StartDate) < NOW(3) - INTERVAL IFNULL(l.statusDeleteAfterYears, deleteAfterYearsDefault) YEAR
  ORDER BY l.UserId, l.StartDate;
  DROP TEMPORARY TABLE statusList;
END //

-- Pre-deleted statuses older than the given days.
CREATE PROCEDURE sp_GetStatusesToBePhysicallyDeleted(IN mandator_id CHAR(36), IN deleteStatusPhysicalAfterDays INT)
BEGIN
  CALL sp_FillStatusList(mandator_id);
  SELECT l.StatusId, l.UserId, l.UserName, l.ArchivedUserId, l.ItemId, l.ItemType, l.IsExternal, l.StartDate, l.SessionId,
    l.CertificateId, l.EducationTimeId, l.IsLatestStatusForSession
  FROM statusList l
  WHERE l.preDeleted IS NOT NULL AND l.preDeleted < NOW(3) - INTERVAL IFNULL(deleteStatusPhysicalAfterDays, 0) DAY
  ORDER BY l.UserId, l.StartDate;
  DROP TEMPORARY TABLE statusList;
END //

-- The listed pre-deleted statuses (temporary table statusIds, typeGuidList) of the mandator.
CREATE PROCEDURE sp_GetStatusesToBeRestored(IN mandator_id CHAR(36))
BEGIN
  CALL sp_FillStatusList(mandator_id);
  SELECT l.StatusId AS status_id, l.ItemId AS item_id, l.UserId AS user_id, l.UserName AS userName, l.itemTitle, l.StartDate AS startDate,
    l.ItemType AS itemType_id, l.IsExternal AS isExternal, l.SessionId AS session_id, l.CertificateId AS certificate_id,
    l.EducationTimeId AS educationTime_id, l.IsLatestStatusForSession AS isLatestStatusForSession
  FROM statusList l JOIN statusIds i ON i.value = l.StatusId
  WHERE l.preDeleted IS NOT NULL;
  DROP TEMPORARY TABLE statusList;
END //

-- Gives a status to the archive user of its user. 1: no such status of the user.
CREATE PROCEDURE sp_SaveStatusPreDeletion(IN status_id CHAR(36), IN user_id INT, IN archivedUser_id INT, IN item_id CHAR(36),
  IN itemType_id INT, IN isExternal BOOLEAN, IN startDate DATETIME(3), IN session_id CHAR(36), IN certificate_id CHAR(36),
  IN educationTime_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblUserItemStatus s SET s.originalUser_id = s.user_id, s.user_id = archivedUser_id, s.preDeleted = NOW(3)
  WHERE s.id = status_id AND s.user_id = user_id AND s.preDeleted IS NULL AND archivedUser_id IS NOT NULL;
  SET RETURN_VALUE = IF(ROW_COUNT() > 0, 0, 1);
END //

-- Gives a pre-deleted status back to its user. 1: no such pre-deleted status.
CREATE PROCEDURE sp_SaveStatusRestoration(IN status_id CHAR(36), IN user_id INT, IN archivedUser_id INT, IN item_id CHAR(36),
  IN itemType_id INT, IN isExternal BOOLEAN, IN startDate DATETIME(3), IN session_id CHAR(36), IN certificate_id CHAR(36),
  IN educationTime_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblUserItemStatus s SET s.user_id = s.originalUser_id, s.originalUser_id = NULL, s.preDeleted = NULL, s.dailyLog_id = NULL
  WHERE s.id = status_id AND s.originalUser_id = user_id AND s.preDeleted IS NOT NULL;
  SET RETURN_VALUE = IF(ROW_COUNT() > 0, 0, 1);
END //

-- Deletes a status. 1: no such status.
CREATE PROCEDURE sp_DeleteStatusPhysical(IN status_id CHAR(36), IN user_id INT, IN archivedUser_id INT, IN item_id CHAR(36),
  IN itemType_id INT, IN isExternal BOOLEAN, IN startDate DATETIME(3), IN session_id CHAR(36), IN certificate_id CHAR(36),
  IN educationTime_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  DELETE d FROM tblStatusPreDeletionDetails d WHERE d.status_id = status_id;
  DELETE s FROM tblUserItemStatus s WHERE s.id = status_id AND IFNULL(s.originalUser_id, s.user_id) = user_id;
  SET RETURN_VALUE = IF(ROW_COUNT() > 0, 0, 1);
END //

-- A page of the statuses that a pre-deletion run pre-deleted (title and userSearch: LIKE patterns).
CREATE PROCEDURE sp_GetPreDeletionStatuses(IN dailyLog_id INT, IN title VARCHAR(1000), IN userSearch VARCHAR(400), IN item_id CHAR(36),
  IN itemType_id INT, IN pageIndex INT, IN recordsPerPage INT, OUT totalRecords INT)
BEGIN
  DECLARE takeRows INT DEFAULT IF(IFNULL(recordsPerPage, 0) <= 0, 2147483647, recordsPerPage);
  DECLARE skipRows INT DEFAULT IF(IFNULL(recordsPerPage, 0) <= 0, 0, GREATEST(IFNULL(pageIndex, 0), 0) * recordsPerPage);
  DROP TEMPORARY TABLE IF EXISTS preDeletedList;
  CREATE TEMPORARY TABLE preDeletedList AS
    SELECT s.id AS status_id, s.item_id, i.title AS itemTitle, i.itemType_id, u.user_id, u.descUserCn, u.firstname, u.lastname,
      s.statusCode, s.startDate, s.endDate, s.preDeleted
    FROM tblStatusPreDeletionDetails d JOIN tblUserItemStatus s ON s.id = d.status_id JOIN tblItems i ON i.id = s.item_id
      JOIN tblUsers u ON u.user_id = IFNULL(s.originalUser_id, s.user_id)
    WHERE d.dailyLog_id = dailyLog_id AND s.preDeleted IS NOT NULL
      AND (title IS NULL OR i.title LIKE fn_LikePattern(title)) AND (item_id IS NULL OR s.item_id = item_id)
      AND (itemType_id IS NULL OR i.itemType_id = itemType_id)
      AND (userSearch IS NULL OR u.firstname LIKE fn_LikePattern(userSearch) OR u.lastname LIKE fn_LikePattern(userSearch) OR u.descUserCn LIKE fn_LikePattern(userSearch));
  SELECT COUNT(*) INTO totalRecords FROM preDeletedList;
  SELECT l.* FROM preDeletedList l ORDER BY l.lastname, l.firstname, l.itemTitle LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE preDeletedList;
END //

-- The items (id, title) of the pre-deleted statuses of a run (of all runs without one) whose title is like the pattern.
CREATE PROCEDURE sp_GetItemTitlesForPreDeletionFilter(IN dailyLog_id INT, IN title VARCHAR(1000), IN `offset` INT, IN batchSize INT)
BEGIN
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(`offset`, 0), 0);
  DECLARE takeRows INT DEFAULT IFNULL(batchSize, 2147483647);
  SELECT DISTINCT i.id, i.title
  FROM tblUserItemStatus s JOIN tblItems i ON i.id = s.item_id
  WHERE s.preDeleted IS NOT NULL AND (dailyLog_id IS NULL OR s.dailyLog_id = dailyLog_id) AND (title IS NULL OR i.title LIKE fn_LikePattern(title))
  ORDER BY i.title
  LIMIT skipRows, takeRows;
END //

-- Platform sessions of the mandator's users that began more than the given months ago.
CREATE PROCEDURE sp_GetUserLoginToBeDeleted(IN mandator_id CHAR(36), IN deleteAfterMonths INT)
BEGIN
  SELECT s.user_id AS UserId, u.descUserCn AS UserName, s.id AS Id
  FROM tblStatsPlatformSessions s LEFT JOIN tblUsers u ON u.user_id = s.user_id
  WHERE s.mandator_id = mandator_id AND s.loginTime < NOW(3) - INTERVAL deleteAfterMonths MONTH;
END //

-- Action-log entries of the mandator older than the given months, with the files and exchanger logs they refer to.
CREATE PROCEDURE sp_GetActionLogToBeDeleted(IN mandator_id CHAR(36), IN deleteAfterMonths INT)
BEGIN
  SELECT a.user_id AS UserId, u.descUserCn AS UserName, a.id AS Id, a.exchangerLog_id AS ExchangerLogId, a.errorFile_id AS ErrorFileId,
    a.file_id AS FileId, a.logFile_id AS LogFileId, a.actionLogFile_id AS ActionLogFileId
  FROM tblActionLog a LEFT JOIN tblUsers u ON u.user_id = a.user_id
  WHERE a.mandator_id = mandator_id AND a.actionTime < NOW(3) - INTERVAL deleteAfterMonths MONTH;
END //

-- Users of the mandator that resigned (status 3) more than the given months ago.
CREATE PROCEDURE sp_GetResignedUsersToBeDeleted(IN mandator_id CHAR(36), IN deleteAfterMonths INT)
BEGIN
  SELECT u.user_id FROM tblUsers u
  WHERE u.mandator_id = mandator_id AND u.status = 3 AND u.deleted IS NULL AND u.isArchiveUser = 0
    AND IFNULL(u.statusStart, u.created) < NOW(3) - INTERVAL deleteAfterMonths MONTH
  ORDER BY u.user_id;
END //

DELIMITER ;
