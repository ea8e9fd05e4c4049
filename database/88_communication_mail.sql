-- Mail of the communication area: mail bursts (one mail written once and sent to many, with the addresses it went to),
-- the recipient sources of StandardRecipientGenerator not in 50_mail.sql (self-registration link, organisation roles
-- and delegates, target group managers, trainers and their superiors) and the addresses of RefactoredVeldabexMailMessage,
-- an organisation unit's sender address, postal addresses, the active mandators and a trainer's user account.
-- The recipient procedures give user_id, logonname, firstname, lastname, email, gender, language_id and reason, as
-- those of 50_mail.sql, of users not deleted and not blocked.

CREATE TABLE tblMailBursts (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  sentBy_user_id INT NULL,
  generatorCodeKey VARCHAR(200) NULL,
  subject VARCHAR(1000) NULL,
  body LONGTEXT NULL,
  attachmentNames LONGTEXT NULL,
  sendDate DATETIME(3) NOT NULL,
  isHtml BOOLEAN NOT NULL DEFAULT 0,
  context_id CHAR(36) NULL,
  KEY (context_id)
);

CREATE TABLE tblMailBurstRecipients (
  mailBurst_id CHAR(36) NOT NULL,
  email VARCHAR(400) NOT NULL,
  sent DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  PRIMARY KEY (mailBurst_id, email)
);

-- Postal addresses (a training location's or hotel's parkingAddress_id).
CREATE TABLE tblAddresses (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NULL,
  title VARCHAR(400) NULL,
  streetname VARCHAR(400) NULL,
  streetnumber VARCHAR(50) NULL,
  zipcode VARCHAR(50) NULL,
  town VARCHAR(400) NULL,
  country VARCHAR(100) NULL
);

-- The sender of an organisation unit's mails (its units below use it where they have none).
ALTER TABLE tblOrganisationUnits
  ADD COLUMN IF NOT EXISTS senderMailAddress VARCHAR(400) NULL,
  ADD COLUMN IF NOT EXISTS senderFriendlyName VARCHAR(400) NULL;

-- isActive: the mandator is in use (BOMandator.GetActiveMandators).
ALTER TABLE tblMandators ADD COLUMN IF NOT EXISTS isActive BOOLEAN NOT NULL DEFAULT 1;

-- selfRegistrationLink_id: the self-registration link the user registered through; vitero_id: the user's account in the
-- virtual classroom.
ALTER TABLE tblUsers
  ADD COLUMN IF NOT EXISTS selfRegistrationLink_id CHAR(36) NULL,
  ADD COLUMN IF NOT EXISTS vitero_id INT NULL;

DELIMITER //

-- Records a mail burst; its id as the column id.
CREATE PROCEDURE sp_RegisterMailBurst(IN mandator_id CHAR(36), IN sentBy_user_id INT, IN generatorCodeKey VARCHAR(200), IN subject VARCHAR(1000),
  IN body LONGTEXT, IN attachmentNames LONGTEXT, IN sendDate DATETIME(3), IN isHtml BOOLEAN, IN context_id CHAR(36))
BEGIN
  DECLARE v_id CHAR(36) DEFAULT UUID();
  INSERT INTO tblMailBursts (id, mandator_id, sentBy_user_id, generatorCodeKey, subject, body, attachmentNames, sendDate, isHtml, context_id)
  VALUES (v_id, mandator_id, sentBy_user_id, generatorCodeKey, subject, body, attachmentNames, IFNULL(sendDate, NOW(3)), IFNULL(isHtml, 0), context_id);
  SELECT v_id AS id;
END //

-- Records an address a mail of the burst went to (once).
CREATE PROCEDURE sp_AddMailBurstRecipient(IN mailBurst_id CHAR(36), IN email VARCHAR(400))
BEGIN
  INSERT IGNORE INTO tblMailBurstRecipients (mailBurst_id, email) VALUES (mailBurst_id, email);
END //

-- Drops the mail bursts about a message (context_id) that have not gone to anyone yet.
CREATE PROCEDURE sp_RemoveUnsentRemindersForMessage(IN messageId CHAR(36))
BEGIN
  DELETE b FROM tblMailBursts b
  WHERE b.context_id = messageId AND NOT EXISTS (SELECT 1 FROM tblMailBurstRecipients r WHERE r.mailBurst_id = b.id);
END //

-- The mandator's users who registered through the self-registration link.
CREATE PROCEDURE sp_GetUsersToNotifyBySelfRegistrationLink(IN reason VARCHAR(1000), IN mandator_id CHAR(36), IN selfRegistrationLink_id CHAR(36))
BEGIN
  SELECT u.user_id, u.descUserCn AS logonname, u.firstname, u.lastname, u.email, u.gender, u.Language_ID AS language_id, reason AS reason
  FROM tblUsers u
  WHERE u.mandator_id = mandator_id AND u.selfRegistrationLink_id = selfRegistrationLink_id AND u.deleted IS NULL AND u.isBlocked = 0
  ORDER BY u.lastname, u.firstname;
END //

-- The users who hold a role in one of the user's organisation units: its manager and its members placed as manager
-- or delegate (OrganisationUnitPosition 1, 2), the user aside.
CREATE PROCEDURE sp_GetUsersToNotifyByOrganisationRole(IN reason VARCHAR(1000), IN mandator_id CHAR(36), IN user_id INT)
BEGIN
  SELECT u.user_id, u.descUserCn AS logonname, u.firstname, u.lastname, u.email, u.gender, u.Language_ID AS language_id, reason AS reason
  FROM tblUsers u
  WHERE u.mandator_id = mandator_id AND u.user_id <> user_id AND u.deleted IS NULL AND u.isBlocked = 0
    AND u.user_id IN (
      SELECT o.manager_user_id FROM tblUserOrganisationUnits uo JOIN tblOrganisationUnits o ON o.id = uo.organisationUnit_id WHERE uo.user_id = user_id
      UNION
      SELECT p.user_id FROM tblUserOrganisationUnits uo JOIN tblUserOrganisationUnits p ON p.organisationUnit_id = uo.organisationUnit_id
      WHERE uo.user_id = user_id AND p.position IN (1, 2))
  ORDER BY u.lastname, u.firstname;
END //

-- The delegates (OrganisationUnitPosition 2) of the user's organisation units, the user aside.
CREATE PROCEDURE sp_GetUsersToNotifyOrganisationUnitDelegates(IN reason VARCHAR(1000), IN mandator_id CHAR(36), IN user_id INT)
BEGIN
  SELECT DISTINCT u.user_id, u.descUserCn AS logonname, u.firstname, u.lastname, u.email, u.gender, u.Language_ID AS language_id, reason AS reason
  FROM tblUserOrganisationUnits uo JOIN tblUserOrganisationUnits p ON p.organisationUnit_id = uo.organisationUnit_id AND p.position = 2
    JOIN tblUsers u ON u.user_id = p.user_id
  WHERE uo.user_id = user_id AND u.user_id <> user_id AND u.mandator_id = mandator_id AND u.deleted IS NULL AND u.isBlocked = 0;
END //

-- The managers of the target groups that the user is in now (with a module or item: of those of them the item is
-- assigned to as an education offer); without a user, of the groups the item is assigned to.
CREATE PROCEDURE sp_GetUsersToNotifyTargetGroupManagers(IN reason VARCHAR(1000), IN mandator_id CHAR(36), IN context_id CHAR(36), IN user_id INT,
  IN moduleItem_id CHAR(36))
BEGIN
  SELECT DISTINCT u.user_id, u.descUserCn AS logonname, u.firstname, u.lastname, u.email, u.gender, u.Language_ID AS language_id, reason AS reason
  FROM tblTargetGroupManagers m JOIN tblUsers u ON u.user_id = m.user_id
  WHERE u.mandator_id = mandator_id AND u.deleted IS NULL AND u.isBlocked = 0 AND (user_id IS NOT NULL OR moduleItem_id IS NOT NULL)
    AND (user_id IS NULL OR EXISTS (SELECT 1 FROM tblTargetGroupUsers g WHERE g.targetGroup_id = m.targetGroup_id AND g.user_id = user_id
      AND (g.validFrom IS NULL OR g.validFrom <= NOW(3)) AND (g.validTo IS NULL OR g.validTo >= NOW(3))))
    AND (moduleItem_id IS NULL OR EXISTS (SELECT 1 FROM tblEduOfferTargetGroups e WHERE e.targetGroup_id = m.targetGroup_id AND e.eduOffer_id = moduleItem_id));
END //

-- The trainers of a training event: a trainer with a user account as that user, an external one with its own name and
-- address (no user_id).
CREATE PROCEDURE sp_GetUsersToNotifyTrainers(IN reason VARCHAR(1000), IN mandator_id CHAR(36), IN training_id CHAR(36))
BEGIN
  SELECT u.user_id, u.descUserCn AS logonname, IFNULL(u.firstname, tr.firstName) AS firstname, IFNULL(u.lastname, tr.lastName) AS lastname,
    IFNULL(u.email, tr.email) AS email, u.gender, u.Language_ID AS language_id, reason AS reason
  FROM tblTrainingsTrainers tt JOIN tblTrainers tr ON tr.id = tt.trainer_id
    LEFT JOIN tblUsers u ON u.user_id = tr.user_id
  WHERE tt.training_id = training_id AND (tr.user_id IS NULL OR (u.deleted IS NULL AND u.isBlocked = 0))
  ORDER BY tt.sortOrder;
END //

-- The superiors of a training event's trainers: the managers of a trainer's user's organisation units, the contact
-- person of an external trainer; the trainers themselves aside. Of the mandator where one is given.
CREATE PROCEDURE sp_GetUsersToNotifyTrainerBosses(IN reason VARCHAR(1000), IN mandator_id CHAR(36), IN training_id CHAR(36))
BEGIN
  SELECT u.user_id, u.descUserCn AS logonname, u.firstname, u.lastname, u.email, u.gender, u.Language_ID AS language_id, reason AS reason
  FROM tblUsers u
  WHERE (mandator_id IS NULL OR u.mandator_id = mandator_id) AND u.deleted IS NULL AND u.isBlocked = 0
    AND u.user_id IN (
      SELECT o.manager_user_id FROM tblTrainingsTrainers tt JOIN tblTrainers tr ON tr.id = tt.trainer_id
        JOIN tblUserOrganisationUnits uo ON uo.user_id = tr.user_id JOIN tblOrganisationUnits o ON o.id = uo.organisationUnit_id
      WHERE tt.training_id = training_id
      UNION
      SELECT tr.contactPersonID FROM tblTrainingsTrainers tt JOIN tblTrainers tr ON tr.id = tt.trainer_id
      WHERE tt.training_id = training_id AND tr.user_id IS NULL)
    AND u.user_id NOT IN (SELECT tr.user_id FROM tblTrainingsTrainers tt JOIN tblTrainers tr ON tr.id = tt.trainer_id
      WHERE tt.training_id = training_id AND tr.user_id IS NOT NULL)
  ORDER BY u.lastname, u.firstname;
END //

-- The superiors of a training event's trainers, as sp_GetUsersToNotifyTrainerBosses gives them.
CREATE PROCEDURE sp_GetTrainerBossesOfTraining(IN training_id CHAR(36))
BEGIN
  CALL sp_GetUsersToNotifyTrainerBosses(NULL, NULL, training_id);
END //

-- The persons responsible for a user: the managers of the user's organisation units, the user aside.
CREATE PROCEDURE sp_GetUserResponsibles(IN user_id INT)
BEGIN
  CALL sp_GetUsersToNotifyOrganisationUnitManagers(NULL, user_id, 1);
END //

-- The sender of an organisation unit's mails: the unit's own, else that of the nearest unit above it that has one.
CREATE PROCEDURE sp_GetOUSenderMailAddress(IN mandator_id CHAR(36), IN organisationUnit_id CHAR(36))
BEGIN
  WITH RECURSIVE up AS (
    SELECT o.id, o.parent_id, o.senderMailAddress, o.senderFriendlyName, 0 AS level FROM tblOrganisationUnits o
    WHERE o.id = organisationUnit_id AND o.mandator_id = mandator_id
    UNION ALL
    SELECT o.id, o.parent_id, o.senderMailAddress, o.senderFriendlyName, up.level + 1 FROM tblOrganisationUnits o JOIN up ON o.id = up.parent_id
    WHERE up.level < 100
  )
  SELECT up.id AS organisationUnit_id, up.senderMailAddress, up.senderFriendlyName FROM up
  WHERE IFNULL(up.senderMailAddress, '') <> ''
  ORDER BY up.level
  LIMIT 1;
END //

CREATE PROCEDURE sp_GetAddress(IN id CHAR(36))
BEGIN
  SELECT a.id, a.title, a.streetname, a.streetnumber, a.zipcode, a.town, a.country FROM tblAddresses a WHERE a.id = id;
END //

CREATE PROCEDURE sp_GetActiveMandators()
BEGIN
  SELECT m.id, m.name FROM tblMandators m WHERE m.isActive = 1 ORDER BY m.name;
END //

-- The user account of a trainer with the user's business contact data (BOUser.SelectUserDataRow); no row where the
-- trainer has none.
CREATE PROCEDURE sp_GetTrainerUserData(IN trainer_id CHAR(36))
BEGIN
  SELECT u.user_id AS intUserCn, u.descUserCn, u.firstname AS Vorname, u.lastname AS Nachname, IFNULL(u.email, c.email) AS email,
    c.streetname, c.streetnumber, c.zipcode, c.town, c.country, c.phone, c.mobile, u.companyAD, u.title, u.Language_ID, u.vitero_id
  FROM tblTrainers tr JOIN tblUsers u ON u.user_id = tr.user_id
    LEFT JOIN tblUsersContacts c ON c.user_id = u.user_id AND c.contactType_id = 1
  WHERE tr.id = trainer_id;
END //

DELIMITER ;
