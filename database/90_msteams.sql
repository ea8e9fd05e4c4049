-- MS Teams and Azure AD: users' Azure AD ids, the user model's own procedures (contacts in tblUsersContacts), the
-- learners and trainers that online meetings are made from, chats and their target groups, role
-- assignment and password reset codes of the Azure AD sync.

CREATE TABLE IF NOT EXISTS tblUserExternalReferences (
  user_id INT NOT NULL PRIMARY KEY,
  azureAD_id CHAR(36) NULL,
  KEY (azureAD_id)
);

CREATE TABLE IF NOT EXISTS tblTrainers (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NULL,
  user_id INT NULL,
  email VARCHAR(400) NULL
);

CREATE TABLE IF NOT EXISTS tblTrainingsTrainers (
  training_id CHAR(36) NOT NULL,
  trainer_id CHAR(36) NOT NULL,
  PRIMARY KEY (training_id, trainer_id)
);

-- A learner's booking state in a training (action class 20 booked, 30 invited, 60 invitation
-- acknowledged); hybridParticipation 2 is online.
CREATE TABLE IF NOT EXISTS tblUserTrainingStatus (
  user_id INT NOT NULL,
  training_id CHAR(36) NOT NULL,
  actionclass_id INT NOT NULL,
  hybridParticipation INT NULL,
  PRIMARY KEY (user_id, training_id)
);

-- The memberships of tblTargetGroupUsers under the names that the rule and chat queries use.
CREATE VIEW tblUsersTargetGroups AS SELECT user_id AS UserCn, targetGroup_id FROM tblTargetGroupUsers;

CREATE TABLE IF NOT EXISTS tblChats (
  object_id CHAR(36) NOT NULL PRIMARY KEY,
  teamsChatId VARCHAR(400) NULL,
  webURL VARCHAR(2000) NULL
);

CREATE TABLE IF NOT EXISTS tblChatTargetGroups (
  object_id CHAR(36) NOT NULL,
  targetGroup_id INT NOT NULL,
  PRIMARY KEY (object_id, targetGroup_id)
);

CREATE TABLE IF NOT EXISTS tblPasswordResetCodes (
  resetCode CHAR(36) NOT NULL PRIMARY KEY,
  user_id INT NOT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

ALTER TABLE tblUsers ADD COLUMN IF NOT EXISTS internalID VARCHAR(100) NULL;
ALTER TABLE tblUsers ADD COLUMN IF NOT EXISTS externalID VARCHAR(100) NULL;
ALTER TABLE tblUsers ADD COLUMN IF NOT EXISTS tgAssignmentType INT NOT NULL DEFAULT 0;
ALTER TABLE tblUserOrganisationUnits ADD COLUMN IF NOT EXISTS position INT NOT NULL DEFAULT 0;

CREATE VIEW IF NOT EXISTS v_Users AS
  SELECT u.user_id AS intUserCn, u.mandator_id, u.descUserCn, u.firstname AS Vorname, u.lastname AS Nachname, u.email
  FROM tblUsers u WHERE u.deleted IS NULL;

DROP PROCEDURE IF EXISTS sp_SaveUserOrganisationUnits;
DROP PROCEDURE IF EXISTS sp_GetUserIdByExternalId;
DROP PROCEDURE IF EXISTS sp_AssignUserRole;
DROP PROCEDURE IF EXISTS sp_CreatePasswordResetCode;
DROP PROCEDURE IF EXISTS sp_GetChat;
DROP PROCEDURE IF EXISTS sp_GetChatTargetGroups;
DROP PROCEDURE IF EXISTS sp_SaveChat;
DROP PROCEDURE IF EXISTS sp_SaveChatTargetGroups;

DELIMITER //

-- The user with its Azure AD id, then its contacts (contactType 1 business, 2 private), then its
-- organisation units.
CREATE PROCEDURE sp_GetUserModel(IN user_id INT)
BEGIN
  SELECT u.*, e.azureAD_id FROM tblUsers u LEFT JOIN tblUserExternalReferences e ON e.user_id = u.user_id
  WHERE u.user_id = user_id;
  SELECT c.contactType_id AS contactType, c.streetname, c.streetnumber, c.zipcode, c.town, c.country, c.phone, c.mobile, c.email
  FROM tblUsersContacts c WHERE c.user_id = user_id;
  SELECT o.organisationUnit_id, o.position FROM tblUserOrganisationUnits o WHERE o.user_id = user_id;
END //

-- Updates the user, or creates it (user_id 0 or NULL) in the mandator under its logon and hands
-- back the new id.
CREATE PROCEDURE sp_SaveUserModel(INOUT user_id INT, IN mandator_id CHAR(36), IN descUserCn VARCHAR(200),
  IN status INT, IN statusStart DATETIME(3), IN tgAssignmentType INT, IN azureAD_id CHAR(36),
  IN firstname VARCHAR(200), IN lastname VARCHAR(200), IN gender INT, IN internalID VARCHAR(100),
  IN externalID VARCHAR(100), IN birthday DATETIME(3), IN changedBy_user_id INT)
BEGIN
  IF IFNULL(user_id, 0) = 0 THEN
    INSERT INTO tblUsers (mandator_id, descUserCn, firstname, lastname, gender, internalID, externalID, birthday,
      status, statusStart, tgAssignmentType, createdBy_user_id)
    VALUES (mandator_id, descUserCn, firstname, lastname, IFNULL(gender, 0), internalID, externalID, birthday,
      IFNULL(status, 0), statusStart, IFNULL(tgAssignmentType, 0), changedBy_user_id);
    SET user_id = LAST_INSERT_ID();
  ELSE
    UPDATE tblUsers u SET u.descUserCn = IFNULL(descUserCn, u.descUserCn), u.firstname = firstname, u.lastname = lastname,
      u.gender = IFNULL(gender, 0), u.internalID = internalID, u.externalID = externalID, u.birthday = birthday,
      u.status = IFNULL(status, u.status), u.statusStart = statusStart, u.tgAssignmentType = IFNULL(tgAssignmentType, 0),
      u.modified = NOW(3)
    WHERE u.user_id = user_id;
  END IF;
  DELETE e FROM tblUserExternalReferences e WHERE e.user_id = user_id;
  IF azureAD_id IS NOT NULL THEN
    INSERT INTO tblUserExternalReferences (user_id, azureAD_id) VALUES (user_id, azureAD_id);
  END IF;
END //

-- The business contact's (type 1) e-mail is the user's address, tblUsers.email.
CREATE PROCEDURE sp_SaveUserContactData(IN user_id INT, IN contactType INT, IN streetname VARCHAR(200),
  IN streetnumber VARCHAR(50), IN zipcode VARCHAR(50), IN town VARCHAR(200), IN country VARCHAR(10),
  IN phone VARCHAR(100), IN mobile VARCHAR(100), IN email VARCHAR(400))
BEGIN
  REPLACE INTO tblUsersContacts (user_id, contactType_id, streetname, streetnumber, zipcode, town, country, phone, mobile, email)
  VALUES (user_id, contactType, streetname, streetnumber, zipcode, town, country, phone, mobile, email);
  IF contactType = 1 THEN
    UPDATE tblUsers u SET u.email = email WHERE u.user_id = user_id;
  END IF;
END //

-- The user's organisation units become those of @organisationUnits (temporary table organisationUnits);
-- units it keeps keep their position, new ones come as member.
CREATE PROCEDURE sp_SaveUserOrganisationUnits(IN user_id INT)
BEGIN
  DELETE o FROM tblUserOrganisationUnits o
  WHERE o.user_id = user_id AND o.organisationUnit_id NOT IN (SELECT value FROM organisationUnits);
  INSERT IGNORE INTO tblUserOrganisationUnits (user_id, organisationUnit_id)
  SELECT user_id, value FROM organisationUnits;
END //

-- The user's own columns under their old names; SecurityID is the user's (highest) role.
CREATE PROCEDURE sp_SelectUser(IN user_id INT)
BEGIN
  SELECT u.user_id AS intUserCn, u.descUserCn, u.firstname AS Vorname, u.lastname AS Nachname, u.email, u.Language_ID,
    u.gender, IFNULL((SELECT MAX(r.role_id) FROM tblUserRoles r WHERE r.user_id = u.user_id), 0) AS SecurityID, u.mandator_id
  FROM tblUsers u WHERE u.user_id = user_id;
END //

CREATE PROCEDURE sp_GetUserIdByExternalId(IN azureAD_id CHAR(36))
BEGIN
  SELECT e.user_id FROM tblUserExternalReferences e JOIN tblUsers u ON u.user_id = e.user_id
  WHERE e.azureAD_id = azureAD_id AND u.deleted IS NULL
  LIMIT 1;
END //

CREATE PROCEDURE sp_AssignUserRole(IN user_id INT, IN role_id INT)
BEGIN
  DELETE r FROM tblUserRoles r WHERE r.user_id = user_id;
  INSERT INTO tblUserRoles (user_id, role_id) VALUES (user_id, role_id);
END //

CREATE PROCEDURE sp_CreatePasswordResetCode(IN user_id INT, IN resetCode CHAR(36))
BEGIN
  INSERT INTO tblPasswordResetCodes (resetCode, user_id) VALUES (resetCode, user_id);
END //

CREATE PROCEDURE sp_GetChat(IN object_id CHAR(36))
BEGIN
  SELECT c.teamsChatId, c.webURL FROM tblChats c WHERE c.object_id = object_id;
END //

CREATE PROCEDURE sp_GetChatTargetGroups(IN object_id CHAR(36))
BEGIN
  SELECT t.targetGroup_id AS id FROM tblChatTargetGroups t WHERE t.object_id = object_id ORDER BY t.targetGroup_id;
END //

CREATE PROCEDURE sp_SaveChat(IN object_id CHAR(36), IN teamsChatId VARCHAR(400), IN webURL VARCHAR(2000))
BEGIN
  REPLACE INTO tblChats (object_id, teamsChatId, webURL) VALUES (object_id, teamsChatId, webURL);
END //

-- The chat's target groups become those of @targetGroups (temporary table targetGroups).
CREATE PROCEDURE sp_SaveChatTargetGroups(IN object_id CHAR(36))
BEGIN
  DELETE t FROM tblChatTargetGroups t WHERE t.object_id = object_id;
  INSERT INTO tblChatTargetGroups (object_id, targetGroup_id) SELECT DISTINCT object_id, value FROM targetGroups;
END //

DELIMITER ;
