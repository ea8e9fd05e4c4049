-- Users with their roles, functions, organisation units and passwords; the user queries of
-- BOUser and AppUser, user import and deletion; the archive users that keep deleted users'
-- statuses.

CREATE TABLE tblUsers (
  user_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  descUserCn VARCHAR(200) NOT NULL,
  password VARCHAR(400) NULL,
  passwordChanged DATETIME(3) NULL,
  firstname VARCHAR(200) NULL,
  lastname VARCHAR(200) NULL,
  title VARCHAR(100) NULL,
  gender INT NOT NULL DEFAULT 0,
  Language_ID INT NULL,
  email VARCHAR(400) NULL,
  division VARCHAR(200) NULL,
  postalCode VARCHAR(50) NULL,
  office VARCHAR(200) NULL,
  companyAD VARCHAR(200) NULL,
  area VARCHAR(200) NULL,
  birthday DATETIME(3) NULL,
  employeeId VARCHAR(100) NULL,
  registernumber VARCHAR(100) NULL,
  ssoId VARCHAR(200) NULL,
  region VARCHAR(200) NULL,
  teamsLink VARCHAR(1000) NULL,
  instanceLink VARCHAR(1000) NULL,
  status INT NOT NULL DEFAULT 0,
  statusStart DATETIME(3) NULL,
  isBlocked BOOLEAN NOT NULL DEFAULT 0,
  accountExpires DATETIME(3) NULL,
  isAutoScriptUser BOOLEAN NOT NULL DEFAULT 0,
  isArchiveUser BOOLEAN NOT NULL DEFAULT 0,
  isQualifiedTrainer BOOLEAN NOT NULL DEFAULT 0,
  hasExchanger BOOLEAN NOT NULL DEFAULT 0,
  viewDoorpage BOOLEAN NOT NULL DEFAULT 0,
  importer_id INT NULL,
  internalID VARCHAR(200) NULL,
  externalID VARCHAR(200) NULL,
  isInternalVeldabexUser BOOLEAN NOT NULL DEFAULT 0,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  createdBy_user_id INT NULL,
  modified DATETIME(3) NULL,
  deleted DATETIME(3) NULL,
  deletedBy_user_id INT NULL,
  KEY (mandator_id, descUserCn)
);

-- The archive user of a mandator's user: deleted statuses are kept under it.
CREATE TABLE tblArchivedUsers (
  user_id INT NOT NULL PRIMARY KEY,
  archivedUser_id INT NOT NULL
);

CREATE TABLE tblPasswordHistory (
  user_id INT NOT NULL,
  password VARCHAR(400) NOT NULL,
  changed DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

CREATE TABLE tblRoles (
  id INT NOT NULL PRIMARY KEY,
  shortcut VARCHAR(100) NOT NULL,
  description VARCHAR(400) NULL
);

CREATE TABLE tblUserRoles (
  user_id INT NOT NULL,
  role_id INT NOT NULL,
  PRIMARY KEY (user_id, role_id)
);

CREATE TABLE tblFunctions (
  fun_id INT NOT NULL PRIMARY KEY,
  fun_shortcut VARCHAR(200) NOT NULL,
  fun_description VARCHAR(400) NULL,
  isQuestionManagement BOOLEAN NOT NULL DEFAULT 0
);

-- Which role of a mandator is granted which function.
CREATE TABLE tblRoleFunctions (
  mandator_id CHAR(36) NOT NULL,
  role_id INT NOT NULL,
  fun_id INT NOT NULL,
  PRIMARY KEY (mandator_id, role_id, fun_id)
);

CREATE TABLE tblOrganisationUnits (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  parent_id CHAR(36) NULL,
  name VARCHAR(400) NULL,
  manager_user_id INT NULL
);

-- A user's organisation units (position: OrganisationUnitPosition).
CREATE TABLE tblUserOrganisationUnits (
  user_id INT NOT NULL,
  organisationUnit_id CHAR(36) NOT NULL,
  position INT NOT NULL DEFAULT 0,
  PRIMARY KEY (user_id, organisationUnit_id)
);

-- A user's business (contactType_id 1) and personal (2) contact data (BOUser.ContactType), kept here alone.
CREATE TABLE tblUsersContacts (
  user_id INT NOT NULL,
  contactType_id INT NOT NULL,
  streetname VARCHAR(200) NULL,
  streetnumber VARCHAR(50) NULL,
  zipcode VARCHAR(50) NULL,
  town VARCHAR(200) NULL,
  country VARCHAR(10) NULL,
  phone VARCHAR(100) NULL,
  mobile VARCHAR(100) NULL,
  email VARCHAR(400) NULL,
  PRIMARY KEY (user_id, contactType_id)
);

-- Platform sessions: a user's logins, with the time of the last request and of the logout.
CREATE TABLE tblStatsPlatformSessions (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  user_id INT NOT NULL,
  loginTime DATETIME(3) NOT NULL,
  lastAction DATETIME(3) NULL,
  logoutTime DATETIME(3) NULL
);

DELIMITER //

-- A user row as AppUser reads it, the functions its roles are granted in its mandator, and
-- its organisation units.
CREATE PROCEDURE sp_GetAppUser(IN user_id INT)
BEGIN
  SELECT u.user_id, u.mandator_id, u.Language_ID AS language_id, u.descUserCn AS login, u.firstname, u.lastname,
    u.title, u.gender, u.status
  FROM tblUsers u WHERE u.user_id = user_id AND u.deleted IS NULL;
  SELECT DISTINCT f.fun_shortcut
  FROM tblUsers u
    JOIN tblUserRoles ur ON ur.user_id = u.user_id
    JOIN tblRoleFunctions rf ON rf.role_id = ur.role_id AND rf.mandator_id = u.mandator_id
    JOIN tblFunctions f ON f.fun_id = rf.fun_id
  WHERE u.user_id = user_id;
  SELECT uo.organisationUnit_id FROM tblUserOrganisationUnits uo WHERE uo.user_id = user_id;
END //

CREATE PROCEDURE sp_GetUserIdByLogin(IN mandator_id CHAR(36), IN login VARCHAR(200))
BEGIN
  SELECT u.user_id FROM tblUsers u
  WHERE u.mandator_id = mandator_id AND u.descUserCn = login AND u.deleted IS NULL;
END //

CREATE PROCEDURE sp_GetUser(IN user_id INT)
BEGIN
  SELECT u.*, m.name AS mandatorName FROM tblUsers u JOIN tblMandators m ON m.id = u.mandator_id
  WHERE u.user_id = user_id;
END //

CREATE PROCEDURE sp_GetAutoScriptUser(IN mandator_id CHAR(36))
BEGIN
  SELECT u.user_id FROM tblUsers u
  WHERE u.mandator_id = mandator_id AND u.isAutoScriptUser = 1 AND u.deleted IS NULL
  ORDER BY u.user_id LIMIT 1;
END //

-- The user's former passwords, as many as the mandator's Password.HistoryLength keeps (all when unset).
CREATE PROCEDURE sp_GetUserPasswordHistory(IN user_id INT)
BEGIN
  DECLARE historyLength INT;
  SELECT CAST(COALESCE(
      (SELECT s.value FROM tblMandatorSettings s WHERE s.mandator_id = u.mandator_id AND s.codekey = 'Password.HistoryLength' AND s.value <> ''),
      (SELECT s.value FROM tblMandatorSettings s JOIN tblMandators d ON d.id = s.mandator_id
        WHERE d.name = 'default' AND s.codekey = 'Password.HistoryLength' AND s.value <> '')) AS INT)
  INTO historyLength
  FROM tblUsers u WHERE u.user_id = user_id;
  SET historyLength = IFNULL(historyLength, 2147483647);
  SELECT h.password, h.changed FROM tblPasswordHistory h WHERE h.user_id = user_id
  ORDER BY h.changed DESC LIMIT historyLength;
END //

-- Blocks the user of a logon; the user's id when one was blocked, else no row.
CREATE PROCEDURE sp_BlockUser(IN mandator_id CHAR(36), IN logon VARCHAR(200))
BEGIN
  UPDATE tblUsers u SET u.isBlocked = 1, u.modified = NOW(3)
  WHERE u.mandator_id = mandator_id AND u.descUserCn = logon AND u.deleted IS NULL;
  SELECT u.user_id FROM tblUsers u
  WHERE ROW_COUNT() > 0 AND u.mandator_id = mandator_id AND u.descUserCn = logon AND u.deleted IS NULL;
END //

CREATE PROCEDURE sp_GetUserPasswordHash(IN mandator_id CHAR(36), IN logon VARCHAR(200))
BEGIN
  SELECT u.password FROM tblUsers u
  WHERE u.mandator_id = mandator_id AND u.descUserCn = logon AND u.deleted IS NULL;
END //

-- LoginStatus: 0 success, 1 unknown user, 2 blocked (or locked), 3 account expired.
CREATE PROCEDURE sp_IsUserBlocked(IN mandator_id CHAR(36), IN logon VARCHAR(200), OUT RETURN_VALUE INT)
BEGIN
  SELECT CASE
      WHEN u.isBlocked = 1 OR u.status = 2 THEN 2
      WHEN u.accountExpires IS NOT NULL AND u.accountExpires < NOW(3) THEN 3
      ELSE 0 END
  INTO RETURN_VALUE
  FROM tblUsers u WHERE u.mandator_id = mandator_id AND u.descUserCn = logon AND u.deleted IS NULL;
  SET RETURN_VALUE = IFNULL(RETURN_VALUE, 1);
END //

CREATE PROCEDURE sp_IsUserTrainer(IN user_id INT, OUT RETURN_VALUE INT)
BEGIN
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblUsers u WHERE u.user_id = user_id AND u.isQualifiedTrainer = 1)
    OR EXISTS(SELECT 1 FROM tblTrainingsTrainers tt JOIN tblTrainers t ON t.id = tt.trainer_id WHERE t.user_id = user_id), 1, 0);
END //

-- Minutes after the last request that a session counts as open: the configuration's SessionTimeout, else 20.
CREATE FUNCTION fn_SessionTimeoutMinutes() RETURNS INT
READS SQL DATA
BEGIN
  RETURN IFNULL((SELECT CAST(c.value AS INT) FROM tblConfiguration c WHERE c.codekey = 'SessionTimeout' AND c.mandator_id IS NULL), 20);
END //

CREATE PROCEDURE sp_IsUserOnline(IN user_id INT, OUT RETURN_VALUE INT)
BEGIN
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblStatsPlatformSessions s
    WHERE s.user_id = user_id AND s.logoutTime IS NULL
      AND IFNULL(s.lastAction, s.loginTime) >= NOW(3) - INTERVAL fn_SessionTimeoutMinutes() MINUTE), 1, 0);
END //

CREATE PROCEDURE sp_GetCountLoggedOnUsers(IN mandator_id CHAR(36))
BEGIN
  SELECT COUNT(DISTINCT s.user_id) FROM tblStatsPlatformSessions s
  WHERE s.mandator_id = mandator_id AND s.logoutTime IS NULL
    AND IFNULL(s.lastAction, s.loginTime) >= NOW(3) - INTERVAL fn_SessionTimeoutMinutes() MINUTE;
END //

CREATE PROCEDURE sp_GetUserLastLoginDate(IN user_id INT)
BEGIN
  SELECT MAX(s.loginTime) FROM tblStatsPlatformSessions s WHERE s.user_id = user_id;
END //

CREATE PROCEDURE sp_GetUserPasswordChanged(IN mandator_id CHAR(36), IN logon VARCHAR(200))
BEGIN
  SELECT u.passwordChanged FROM tblUsers u
  WHERE u.mandator_id = mandator_id AND u.descUserCn = logon AND u.deleted IS NULL;
END //

-- A result set only when another user of the mandator has the login.
CREATE PROCEDURE sp_CheckUserExists(IN mandator_id CHAR(36), IN login VARCHAR(200), IN user_id INT)
BEGIN
  IF EXISTS(SELECT 1 FROM tblUsers u WHERE u.mandator_id = mandator_id AND u.descUserCn = login
      AND u.deleted IS NULL AND (user_id IS NULL OR u.user_id <> user_id)) THEN
    SELECT u.user_id FROM tblUsers u WHERE u.mandator_id = mandator_id AND u.descUserCn = login
      AND u.deleted IS NULL AND (user_id IS NULL OR u.user_id <> user_id);
  END IF;
END //

CREATE PROCEDURE sp_GetUserHasExchanger(IN user_id INT)
BEGIN
  SELECT u.hasExchanger FROM tblUsers u WHERE u.user_id = user_id;
END //

CREATE PROCEDURE sp_GetDivisions(IN mandator_id CHAR(36))
BEGIN
  SELECT DISTINCT u.division FROM tblUsers u
  WHERE (mandator_id IS NULL OR u.mandator_id = mandator_id) AND u.deleted IS NULL
    AND u.division IS NOT NULL AND u.division <> ''
  ORDER BY u.division;
END //

CREATE PROCEDURE sp_GetAllUserDataForExport()
BEGIN
  SELECT m.name AS mandator, u.user_id, u.descUserCn, u.firstname, u.lastname, u.title, u.gender, u.Language_ID,
    u.email, u.division, u.postalCode, u.office, u.companyAD, u.area, u.birthday, u.employeeId, u.registernumber,
    u.region, u.status, u.isBlocked, u.created
  FROM tblUsers u JOIN tblMandators m ON m.id = u.mandator_id
  WHERE u.deleted IS NULL AND u.isArchiveUser = 0
  ORDER BY m.name, u.descUserCn;
END //

-- The WBT (SCORM) results of the mandator's users.
CREATE PROCEDURE sp_GetUserSCORMResults(IN mandator_id CHAR(36))
BEGIN
  SELECT u.user_id, u.descUserCn, u.firstname, u.lastname, i.id AS item_id, i.title AS itemTitle,
    s.statusCode, s.score, s.startDate, s.endDate
  FROM tblUserItemStatus s
    JOIN tblUsers u ON u.user_id = s.user_id
    JOIN tblItems i ON i.id = s.item_id
  WHERE u.mandator_id = mandator_id AND i.itemType_id = 1
  ORDER BY u.lastname, u.firstname, i.title;
END //

-- Creates a user, or changes the one named by idForUser or by the login; @newUserId gives its id.
CREATE PROCEDURE sp_UserImport(IN vchLogon VARCHAR(200), IN vchPassword VARCHAR(400), IN vchFirstName VARCHAR(200),
  IN vchLastName VARCHAR(200), IN vchTitle VARCHAR(100), IN vchDivision VARCHAR(200), IN vchPostalCode VARCHAR(50),
  IN vchOffice VARCHAR(200), IN vchLanguage VARCHAR(50), IN vchRole VARCHAR(100), IN vchCompanyAD VARCHAR(200),
  IN uidMandantId CHAR(36), IN idForUser INT, IN isBlocked BOOLEAN, IN nvchArea VARCHAR(200), IN current_user_id INT,
  IN birthday DATETIME(3), IN gender INT, IN employeeId VARCHAR(100), IN registernumber VARCHAR(100), IN ssoId VARCHAR(200),
  IN region VARCHAR(200), IN userStatus INT, IN userStatusStart DATETIME(3), IN teamsLink VARCHAR(1000),
  IN instanceLink VARCHAR(1000), OUT newUserId INT, IN viewDoorpage BOOLEAN, IN reset_importer_id BOOLEAN,
  IN isQualifiedTrainer BOOLEAN, OUT RETURN_VALUE INT)
proc: BEGIN
  DECLARE languageId INT;
  DECLARE roleId INT;
  DECLARE statusValue INT DEFAULT IF(userStatus IS NULL OR userStatus = 4, 0, userStatus);
  IF uidMandantId IS NULL OR vchLogon IS NULL THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  SET languageId = IF(vchLanguage REGEXP '^[0-9]+$', CAST(vchLanguage AS INT), NULL);
  SELECT r.id INTO roleId FROM tblRoles r WHERE r.shortcut = vchRole LIMIT 1;
  IF idForUser IS NOT NULL THEN
    SET newUserId = idForUser;
  ELSE
    SELECT u.user_id INTO newUserId FROM tblUsers u
    WHERE u.mandator_id = uidMandantId AND u.descUserCn = vchLogon AND u.deleted IS NULL LIMIT 1;
  END IF;
  IF newUserId IS NULL THEN
    INSERT INTO tblUsers (mandator_id, descUserCn, password, passwordChanged, firstname, lastname, title, gender, Language_ID,
      division, postalCode, office, companyAD, area, birthday, employeeId, registernumber, ssoId, region, teamsLink,
      instanceLink, status, statusStart, isBlocked, isQualifiedTrainer, viewDoorpage, importer_id, createdBy_user_id)
    VALUES (uidMandantId, vchLogon, vchPassword, IF(vchPassword IS NULL, NULL, NOW(3)), vchFirstName, vchLastName, vchTitle,
      IFNULL(gender, 0), languageId, vchDivision, vchPostalCode, vchOffice, vchCompanyAD, nvchArea, birthday, employeeId,
      registernumber, ssoId, region, teamsLink, instanceLink, statusValue, userStatusStart, IFNULL(isBlocked, 0),
      IFNULL(isQualifiedTrainer, 0), IFNULL(viewDoorpage, 0), current_user_id, current_user_id);
    SET newUserId = LAST_INSERT_ID();
  ELSE
    UPDATE tblUsers u SET
      u.descUserCn = vchLogon,
      u.passwordChanged = IF(vchPassword IS NULL OR vchPassword <=> u.password, u.passwordChanged, NOW(3)),
      u.password = IFNULL(vchPassword, u.password),
      u.firstname = vchFirstName, u.lastname = vchLastName, u.title = vchTitle, u.gender = IFNULL(gender, u.gender),
      u.Language_ID = IFNULL(languageId, u.Language_ID), u.division = vchDivision, u.postalCode = vchPostalCode,
      u.office = vchOffice, u.companyAD = vchCompanyAD, u.area = IFNULL(nvchArea, u.area),
      u.birthday = IFNULL(birthday, u.birthday), u.employeeId = IFNULL(employeeId, u.employeeId),
      u.registernumber = IFNULL(registernumber, u.registernumber), u.ssoId = IFNULL(ssoId, u.ssoId),
      u.region = IFNULL(region, u.region), u.teamsLink = IFNULL(teamsLink, u.teamsLink),
      u.instanceLink = IFNULL(instanceLink, u.instanceLink),
      u.status = IF(userStatus IS NULL OR userStatus = 4, u.status, userStatus),
      u.statusStart = IFNULL(userStatusStart, u.statusStart), u.isBlocked = IFNULL(isBlocked, u.isBlocked),
      u.isQualifiedTrainer = IFNULL(isQualifiedTrainer, u.isQualifiedTrainer),
      u.importer_id = IF(reset_importer_id, NULL, IFNULL(current_user_id, u.importer_id)),
      u.modified = NOW(3)
    WHERE u.user_id = newUserId;
  END IF;
  IF vchPassword IS NOT NULL AND NOT EXISTS(SELECT 1 FROM tblPasswordHistory h WHERE h.user_id = newUserId AND h.password = vchPassword) THEN
    INSERT INTO tblPasswordHistory (user_id, password) VALUES (newUserId, vchPassword);
  END IF;
  IF roleId IS NOT NULL THEN
    INSERT IGNORE INTO tblUserRoles (user_id, role_id) VALUES (newUserId, roleId);
  END IF;
  SET RETURN_VALUE = 0;
END //

-- Removes what belongs to the user alone; its training bookings stay, marked deleted, so that
-- the seats they held can be given to the waiting list.
CREATE PROCEDURE sp_DeleteUserData(IN user_id INT)
BEGIN
  DELETE r FROM tblUserRoles r WHERE r.user_id = user_id;
  DELETE o FROM tblUserOrganisationUnits o WHERE o.user_id = user_id;
  DELETE h FROM tblPasswordHistory h WHERE h.user_id = user_id;
  DELETE b FROM tblBookmarks b WHERE b.user_id = user_id;
  DELETE f FROM tblUserFavorites f WHERE f.user_id = user_id;
  DELETE f FROM tblLearnerFavorites f WHERE f.user_id = user_id;
  DELETE p FROM tblUserProperties p WHERE p.user_id = user_id;
  DELETE b FROM tblUserBudgets b WHERE b.user_id = user_id;
  DELETE c FROM tblModuleCache c WHERE c.user_id = user_id;
  DELETE c FROM tblUsersContacts c WHERE c.user_id = user_id;
END //

-- Deletes a user and what belongs to it; the user's row stays, marked deleted. 1: no such user.
CREATE PROCEDURE sp_DeleteUser(IN user_id INT, IN current_user_id INT, IN trainerTeamsLinkFeatureEnabled BIGINT, OUT RETURN_VALUE INT)
proc: BEGIN
  IF NOT EXISTS(SELECT 1 FROM tblUsers u WHERE u.user_id = user_id AND u.deleted IS NULL) THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  CALL sp_DeleteUserData(user_id);
  UPDATE tblTrainingUsers t SET t.deleted = 1 WHERE t.user_id = user_id;
  IF trainerTeamsLinkFeatureEnabled = 1 THEN
    DELETE tt FROM tblTrainingsTrainers tt JOIN tblTrainers t ON t.id = tt.trainer_id WHERE t.user_id = user_id;
  END IF;
  UPDATE tblUsers u SET u.deleted = NOW(3), u.deletedBy_user_id = current_user_id, u.password = NULL
  WHERE u.user_id = user_id;
  SET RETURN_VALUE = 0;
END //

-- Deletes a user and everything that refers to it. 1: no such user.
CREATE PROCEDURE sp_DeleteUserPhysical(IN intUser INT, IN current_user_id INT, OUT RETURN_VALUE INT)
proc: BEGIN
  IF NOT EXISTS(SELECT 1 FROM tblUsers u WHERE u.user_id = intUser) THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  CALL sp_DeleteUserData(intUser);
  DELETE t FROM tblTrainingUsers t WHERE t.user_id = intUser;
  DELETE tt FROM tblTrainingsTrainers tt JOIN tblTrainers t ON t.id = tt.trainer_id WHERE t.user_id = intUser;
  DELETE s FROM tblUserItemStatus s WHERE s.user_id = intUser;
  DELETE s FROM tblStatsPlatformSessions s WHERE s.user_id = intUser;
  DELETE s FROM tblStatsThemeSessions s WHERE s.user_id = intUser;
  DELETE a FROM tblArchivedUsers a WHERE a.user_id = intUser;
  DELETE u FROM tblUsers u WHERE u.user_id = intUser;
  SET RETURN_VALUE = 0;
END //

-- The roles (id, shortcut, description) of a user; all roles where user_id is NULL.
CREATE PROCEDURE sp_GetRoles(IN user_id INT, IN mandator_id CHAR(36))
BEGIN
  SELECT r.id, r.shortcut, r.description FROM tblRoles r
  WHERE user_id IS NULL OR EXISTS(SELECT 1 FROM tblUserRoles ur JOIN tblUsers u ON u.user_id = ur.user_id
    WHERE ur.role_id = r.id AND ur.user_id = user_id AND (mandator_id IS NULL OR u.mandator_id = mandator_id))
  ORDER BY r.id;
END //

CREATE PROCEDURE sp_GetRoleHasQuestionManagementFunction(IN role_id INT, IN mandator_id CHAR(36))
BEGIN
  SELECT EXISTS(SELECT 1 FROM tblRoleFunctions rf JOIN tblFunctions f ON f.fun_id = rf.fun_id
    WHERE rf.role_id = role_id AND rf.mandator_id = mandator_id AND f.isQuestionManagement = 1) AS hasFunction;
END //

-- The grid of the mandator's roles and functions as RoleFunctionGrid reads it: a row of the role
-- ids and one of their shortcuts after three leading columns, then per function its description,
-- shortcut and id followed by 1 or 0 for each role.
CREATE PROCEDURE sp_GetRoleFunctionGrid(IN mandator_id CHAR(36))
BEGIN
  DECLARE idColumns, shortcutColumns, grantColumns TEXT;
  SET SESSION group_concat_max_len = 1000000;
  SELECT GROUP_CONCAT(CONCAT('''', r.id, ''' AS r', r.id) ORDER BY r.id),
    GROUP_CONCAT(CONCAT(QUOTE(r.shortcut), ' AS r', r.id) ORDER BY r.id),
    GROUP_CONCAT(CONCAT('CAST(EXISTS(SELECT 1 FROM tblRoleFunctions rf WHERE rf.mandator_id = @gridMandator AND rf.role_id = ', r.id,
      ' AND rf.fun_id = f.fun_id) AS CHAR) AS r', r.id) ORDER BY r.id)
  INTO idColumns, shortcutColumns, grantColumns
  FROM tblRoles r;
  SET @gridMandator = mandator_id;
  SET @gridSql = CONCAT(
    'SELECT ''description'' AS fun_description, ''shortcut'' AS fun_shortcut, ''0'' AS fun_id', IF(idColumns IS NULL, '', CONCAT(', ', idColumns)),
    ' UNION ALL SELECT '''', '''', ''0''', IF(shortcutColumns IS NULL, '', CONCAT(', ', shortcutColumns)),
    ' UNION ALL (SELECT f.fun_description, f.fun_shortcut, CAST(f.fun_id AS CHAR)', IF(grantColumns IS NULL, '', CONCAT(', ', grantColumns)),
    ' FROM tblFunctions f ORDER BY f.fun_id)');
  PREPARE gridStatement FROM @gridSql;
  EXECUTE gridStatement;
  DEALLOCATE PREPARE gridStatement;
END //

CREATE PROCEDURE sp_GetArchivedUser(IN user_id INT)
BEGIN
  SELECT a.archivedUser_id FROM tblArchivedUsers a WHERE a.user_id = user_id;
END //

-- Gives each user of the list (temporary table user_ids, typeIntList) that has none an archive
-- user in its mandator.
CREATE PROCEDURE sp_CreateArchivedUsers()
BEGIN
  DECLARE done INT DEFAULT 0;
  DECLARE userId INT;
  DECLARE userCursor CURSOR FOR
    SELECT DISTINCT u.user_id FROM user_ids i JOIN tblUsers u ON u.user_id = i.value
    WHERE NOT EXISTS(SELECT 1 FROM tblArchivedUsers a WHERE a.user_id = u.user_id);
  DECLARE CONTINUE HANDLER FOR NOT FOUND SET done = 1;
  OPEN userCursor;
  archive: LOOP
    FETCH userCursor INTO userId;
    IF done THEN LEAVE archive; END IF;
    INSERT INTO tblUsers (mandator_id, descUserCn, firstname, lastname, isArchiveUser, isBlocked)
    SELECT u.mandator_id, CONCAT('archive_', UUID()), u.firstname, u.lastname, 1, 1 FROM tblUsers u WHERE u.user_id = userId;
    INSERT INTO tblArchivedUsers (user_id, archivedUser_id) VALUES (userId, LAST_INSERT_ID());
  END LOOP;
  CLOSE userCursor;
END //

-- The value (0 or 1) of one of a user's yes/no attributes (UserAttributes).
CREATE PROCEDURE sp_GetUserAttributeValue(IN user_id INT, IN attribute VARCHAR(100))
BEGIN
  SELECT CASE attribute WHEN 'IsInternalVeldabexUser' THEN u.isInternalVeldabexUser END AS value
  FROM tblUsers u WHERE u.user_id = user_id;
END //

-- A page of the mandator's users (pages counted from 1, as the callers count them; none before page 1),
-- filtered by names (LIKE patterns), role and target group; sort: BOUser.SortSpec; the telephone number is the
-- business one; the number of matching users goes to numRowsTotal.
CREATE PROCEDURE sp_GetUsers(IN mandator_id CHAR(36), IN current_user_id INT, IN sort INT, IN page INT, IN pageSize INT,
  IN lastName VARCHAR(200), IN firstName VARCHAR(200), IN role_id INT, IN targetGroup_id INT, OUT numRowsTotal INT)
BEGIN
  DECLARE takeRows INT DEFAULT IF(IFNULL(page, 1) < 1, 0, IF(IFNULL(pageSize, 0) <= 0, 2147483647, pageSize));
  DECLARE skipRows BIGINT DEFAULT IF(IFNULL(pageSize, 0) <= 0, 0, GREATEST(IFNULL(page, 1) - 1, 0) * pageSize);
  DROP TEMPORARY TABLE IF EXISTS userList;
  CREATE TEMPORARY TABLE userList AS
    SELECT u.user_id, u.descUserCn, u.descUserCn AS loginName, u.firstname, u.lastname, u.email, u.status, u.division, u.area, u.isBlocked, u.accountExpires,
      (SELECT MAX(ur.role_id) FROM tblUserRoles ur WHERE ur.user_id = u.user_id) AS role_id,
      (SELECT c.phone FROM tblUsersContacts c WHERE c.user_id = u.user_id AND c.contactType_id = 1) AS telephoneNumber
    FROM tblUsers u
    WHERE u.mandator_id = mandator_id AND u.deleted IS NULL AND u.isArchiveUser = 0
      AND (lastName IS NULL OR u.lastname LIKE fn_LikePattern(lastName)) AND (firstName IS NULL OR u.firstname LIKE fn_LikePattern(firstName))
      AND (role_id IS NULL OR EXISTS(SELECT 1 FROM tblUserRoles ur WHERE ur.user_id = u.user_id AND ur.role_id = role_id))
      AND (targetGroup_id IS NULL OR EXISTS(SELECT 1 FROM tblTargetGroupUsers g WHERE g.user_id = u.user_id AND g.targetGroup_id = targetGroup_id));
  SELECT COUNT(*) INTO numRowsTotal FROM userList;
  SELECT l.* FROM userList l
  ORDER BY
    CASE sort WHEN 0 THEN l.lastname WHEN 2 THEN l.firstname WHEN 4 THEN l.descUserCn WHEN 6 THEN l.email WHEN 14 THEN l.division
      WHEN 16 THEN l.area WHEN 18 THEN l.telephoneNumber END ASC,
    CASE sort WHEN 1 THEN l.lastname WHEN 3 THEN l.firstname WHEN 5 THEN l.descUserCn WHEN 7 THEN l.email WHEN 15 THEN l.division
      WHEN 17 THEN l.area WHEN 19 THEN l.telephoneNumber END DESC,
    CASE sort WHEN 8 THEN l.status WHEN 10 THEN l.role_id WHEN 12 THEN l.isBlocked END ASC,
    CASE sort WHEN 9 THEN l.status WHEN 11 THEN l.role_id WHEN 13 THEN l.isBlocked END DESC,
    CASE sort WHEN 20 THEN l.accountExpires END ASC,
    CASE sort WHEN 21 THEN l.accountExpires END DESC,
    l.lastname, l.firstname
  LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE userList;
END //

CREATE PROCEDURE sp_GetOrganisationUnit(IN mandator_id CHAR(36), IN organisationUnit_id CHAR(36))
BEGIN
  SELECT o.id, o.mandator_id, o.parent_id, o.name, o.manager_user_id FROM tblOrganisationUnits o
  WHERE o.id = organisationUnit_id AND o.mandator_id = mandator_id;
END //

CREATE PROCEDURE sp_GetUserAssignedOrgUnits(IN user_id INT)
BEGIN
  SELECT uo.organisationUnit_id AS OrganisationUnitId, uo.position AS Position FROM tblUserOrganisationUnits uo WHERE uo.user_id = user_id;
END //

-- The names of a user's organisation units that the current user may see: all with report
-- functions, else those the current user belongs to as well.
CREATE PROCEDURE sp_GetUserVisibleOrgUnitsTitles(IN user_id INT, IN currentUser_id INT, IN hasReportFunctions BOOLEAN)
BEGIN
  SELECT o.name FROM tblUserOrganisationUnits uo JOIN tblOrganisationUnits o ON o.id = uo.organisationUnit_id
  WHERE uo.user_id = user_id AND (hasReportFunctions OR EXISTS(SELECT 1 FROM tblUserOrganisationUnits c
    WHERE c.user_id = currentUser_id AND c.organisationUnit_id = uo.organisationUnit_id))
  ORDER BY o.name;
END //

DELIMITER ;
