-- Bookings on training events: the training actions (book, wait, cancel, invite ...) that set a user's
-- status (tblTrainingUsers.statusCode: BOTraining.BookingStatus), a user's status as the events show it,
-- seats per organisation unit and mandator, reservations on training titles, reading an event and a title.

ALTER TABLE tblTrainingUsers
  ADD COLUMN IF NOT EXISTS viteroSessionCode VARCHAR(400) NULL,
  ADD COLUMN IF NOT EXISTS noCreditpoints BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS educationTime INT NULL;

-- Every training action registered for a user; Identifier links confirmations (of an invitation) to it.
CREATE TABLE tblTrainingActions (
  Identifier CHAR(36) NOT NULL PRIMARY KEY,
  training_id CHAR(36) NOT NULL,
  user_id INT NOT NULL,
  actionCodeKey VARCHAR(100) NOT NULL,
  actionTime DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  actionBy_user_id INT NULL,
  reason LONGTEXT NULL,
  expectations LONGTEXT NULL,
  noCreditpoints BOOLEAN NOT NULL DEFAULT 0,
  educationTime INT NULL,
  viteroSessionCode VARCHAR(400) NULL,
  createdReason_id INT NULL,
  organisationUnit_id CHAR(36) NULL,
  hybridParticipation INT NULL,
  KEY (training_id, user_id)
);

-- Seats of an event (or of every event of a title where training_id is NULL) for an organisation unit
-- or, where organisationUnit_id is a mandator's id, for the users of that mandator.
CREATE TABLE tblTrainingSeats (
  training_id CHAR(36) NULL,
  trainingTitle_id CHAR(36) NULL,
  organisationUnit_id CHAR(36) NOT NULL,
  seatCount INT NOT NULL DEFAULT 0
);

-- Users who reserved a place on a training title before one of its events is bookable.
CREATE TABLE tblTrainingTitleUserReservations (
  trainingTitle_id CHAR(36) NOT NULL,
  user_id INT NOT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  PRIMARY KEY (trainingTitle_id, user_id)
);

DELIMITER //

-- The bookings as action classes in tblUserTrainingStatus (90_msteams.sql), which the online meetings'
-- attendees are read from: 20 booked, 30 invited, 60 invitation acknowledged, 10 waiting, 40 cancelled,
-- 70 participated, 80 was present; a removed booking leaves it.
CREATE FUNCTION fn_TrainingActionClass(statusCode VARCHAR(50)) RETURNS INT DETERMINISTIC
BEGIN
  RETURN CASE statusCode WHEN 'S30_BOOKED' THEN 20 WHEN 'S50_INVITED' THEN 30 WHEN 'S55_INVITATION_ACKNOWLEDGED' THEN 60
    WHEN 'S27_IS_WAITING' THEN 10 WHEN 'S60_CANCELLED' THEN 40 WHEN 'S90_PARTICIPATED' THEN 70 WHEN 'S85_PARTICIPATED_NO_POLLS' THEN 70
    WHEN 'S82_WAS_PRESENT' THEN 80 ELSE 0 END;
END //

CREATE PROCEDURE sp_SyncUserTrainingStatus(IN training_id CHAR(36), IN user_id INT)
BEGIN
  DECLARE code VARCHAR(50);
  DECLARE hybrid INT;
  SELECT b.statusCode, b.hybridParticipation INTO code, hybrid FROM tblTrainingUsers b
  WHERE b.training_id = training_id AND b.user_id = user_id AND b.deleted = 0 ORDER BY b.actionTime DESC LIMIT 1;
  IF code IS NULL THEN
    DELETE s FROM tblUserTrainingStatus s WHERE s.training_id = training_id AND s.user_id = user_id;
  ELSE
    INSERT INTO tblUserTrainingStatus (user_id, training_id, actionclass_id, hybridParticipation)
    VALUES (user_id, training_id, fn_TrainingActionClass(code), hybrid)
    ON DUPLICATE KEY UPDATE actionclass_id = VALUES(actionclass_id), hybridParticipation = VALUES(hybridParticipation);
  END IF;
END //

CREATE TRIGGER trg_TrainingUsersInserted AFTER INSERT ON tblTrainingUsers FOR EACH ROW
  CALL sp_SyncUserTrainingStatus(NEW.training_id, NEW.user_id) //

CREATE TRIGGER trg_TrainingUsersUpdated AFTER UPDATE ON tblTrainingUsers FOR EACH ROW
  CALL sp_SyncUserTrainingStatus(NEW.training_id, NEW.user_id) //

CREATE TRIGGER trg_TrainingUsersDeleted AFTER DELETE ON tblTrainingUsers FOR EACH ROW
  CALL sp_SyncUserTrainingStatus(OLD.training_id, OLD.user_id) //

-- The statuses that take a seat.
CREATE FUNCTION fn_TrainingStatusTakesSeat(statusCode VARCHAR(50)) RETURNS BOOLEAN DETERMINISTIC
BEGIN
  RETURN statusCode IN ('S30_BOOKED', 'S50_INVITED', 'S55_INVITATION_ACKNOWLEDGED', 'S82_WAS_PRESENT', 'S85_PARTICIPATED_NO_POLLS', 'S90_PARTICIPATED');
END //

-- The users (of the mandator, where given) who hold a seat on the training.
CREATE FUNCTION fn_TrainingBookedUserCount(training_id CHAR(36), mandator_id CHAR(36)) RETURNS INT READS SQL DATA
BEGIN
  RETURN (SELECT COUNT(*) FROM tblTrainingUsers b JOIN tblUsers u ON u.user_id = b.user_id
    WHERE b.training_id = training_id AND b.deleted = 0 AND fn_TrainingStatusTakesSeat(b.statusCode)
      AND (mandator_id IS NULL OR u.mandator_id = mandator_id));
END //

CREATE FUNCTION fn_TrainingWaitingCount(training_id CHAR(36)) RETURNS INT READS SQL DATA
BEGIN
  RETURN (SELECT COUNT(*) FROM tblTrainingUsers b WHERE b.training_id = training_id AND b.deleted = 0 AND b.statusCode = 'S27_IS_WAITING');
END //

-- The places left on the training's waiting list.
CREATE FUNCTION fn_GetTrainingFreeWaitlistSeats(mandator_id CHAR(36), training_id CHAR(36)) RETURNS INT READS SQL DATA
BEGIN
  RETURN GREATEST(IFNULL((SELECT t.maxWaitList FROM tblTrainings t WHERE t.id = training_id), 0) - fn_TrainingWaitingCount(training_id), 0);
END //

-- The user's status on the training: that of the user's booking; without one S83_CLOSED for a closed
-- or cancelled event, S25_EXPIRED once it has begun, S70_FULL when its seats are taken (S68_HAS_WAITLIST
-- while its waiting list has room), else S20_BOOKABLE.
CREATE FUNCTION fn_GetTrainingStatusCodeForUser(mandator_id CHAR(36), training_id CHAR(36), user_id INT) RETURNS VARCHAR(50) READS SQL DATA
BEGIN
  DECLARE code VARCHAR(50);
  DECLARE seats, waitList INT;
  DECLARE closed BOOLEAN;
  DECLARE startDate DATETIME(3);
  SELECT b.statusCode INTO code FROM tblTrainingUsers b
  WHERE b.training_id = training_id AND b.user_id = user_id AND b.deleted = 0 ORDER BY b.actionTime DESC LIMIT 1;
  IF code IS NOT NULL THEN
    RETURN code;
  END IF;
  SELECT t.maxParticipants, IFNULL(t.maxWaitList, 0), t.isClosed OR t.isCancelled, t.beginDate INTO seats, waitList, closed, startDate
  FROM tblTrainings t WHERE t.id = training_id;
  IF closed THEN
    RETURN 'S83_CLOSED';
  ELSEIF startDate IS NOT NULL AND startDate <= NOW(3) THEN
    RETURN 'S25_EXPIRED';
  ELSEIF seats IS NOT NULL AND fn_TrainingBookedUserCount(training_id, NULL) >= seats THEN
    RETURN IF(fn_TrainingWaitingCount(training_id) < waitList, 'S68_HAS_WAITLIST', 'S70_FULL');
  END IF;
  RETURN 'S20_BOOKABLE';
END //

-- The training event with its training location, its bookings and seats, and the user's status where a user is given.
CREATE PROCEDURE sp_GetTraining(IN mandator_id CHAR(36), IN training_id CHAR(36), IN version INT, IN user_id INT)
BEGIN
  DECLARE booked INT DEFAULT fn_TrainingBookedUserCount(training_id, NULL);
  SELECT t.*, t.beginDate AS startDate,
    IFNULL(l.titleForLearners, l.title) AS trainingLocationTitle, l.parkingAddress_id,
    EXISTS(SELECT 1 FROM tblTrainingRoomBookings rb WHERE rb.training_id = t.id) AS hasRoomBookings,
    fn_TrainingBookedUserCount(t.id, IFNULL(mandator_id, t.mandator_id)) AS bookedUserCount,
    booked AS bookedAllMandatorsUserCount,
    fn_TrainingWaitingCount(t.id) AS waitingCount, fn_TrainingWaitingCount(t.id) AS waitingListCount,
    IFNULL(t.maxParticipants, 0) AS seatCount, 0 AS globalSeatCount,
    GREATEST(booked - IFNULL(t.maxParticipants, booked), 0) AS overBookedUserCount,
    EXISTS(SELECT 1 FROM tblTrainingSeats s JOIN tblOrganisationUnits o ON o.id = s.organisationUnit_id
      WHERE s.training_id = t.id OR (s.training_id IS NULL AND s.trainingTitle_id = t.trainingTitle_id)) AS multiAssignment,
    EXISTS(SELECT 1 FROM tblTrainingUserOvernights n WHERE n.training_id = t.id) AS hasOvernightInformation,
    IF(user_id IS NULL, NULL, fn_GetTrainingStatusCodeForUser(IFNULL(mandator_id, t.mandator_id), t.id, user_id)) AS trainingStatusCode,
    tt.educationTime AS availableEducationTimeFromTitle,
    (SELECT i.tag FROM tblItems i WHERE i.id = t.id AND i.isTempVersion = 0 ORDER BY i.version DESC LIMIT 1) AS tag,
    (SELECT IFNULL(o.titleForLearners, o.title) FROM tblObjects o WHERE o.id = t.mainFocus_id AND o.isTempVersion = 0 ORDER BY o.version DESC LIMIT 1) AS mainFocusTitle
  FROM tblTrainings t LEFT JOIN tblTrainingLocations l ON l.id = t.trainingLocation_id LEFT JOIN tblTrainingTitles tt ON tt.id = t.trainingTitle_id
  WHERE t.id = training_id AND t.deleted IS NULL;
END //

CREATE PROCEDURE sp_GetTrainingBasic(IN mandator_id CHAR(36), IN training_id CHAR(36))
BEGIN
  CALL sp_GetTraining(mandator_id, training_id, NULL, NULL);
END //

-- The title's row with its item's availability in the education catalog and the texts kept on its item.
CREATE PROCEDURE sp_GetTrainingTitle(IN trainingTitle_id CHAR(36), IN version INT)
BEGIN
  SELECT tt.*, i.isAvailableForEduCatalog, i.cancellationPolicy, i.requirements, i.trainerInfo, i.tag
  FROM tblTrainingTitles tt
    LEFT JOIN tblItems i ON i.id = tt.id AND i.isTempVersion = 0 AND i.version = (SELECT MAX(v.version) FROM tblItems v WHERE v.id = tt.id AND v.isTempVersion = 0)
  WHERE tt.id = trainingTitle_id;
END //

-- The training of a registered action, with the mandator's name and the login of the event's creator.
CREATE PROCEDURE sp_GetTrainingDataFromAction(IN identifier CHAR(36))
BEGIN
  SELECT t.*, t.beginDate AS startDate, a.user_id AS actionUser_id, a.actionCodeKey, m.name AS mandatorName, u.descUserCn AS login
  FROM tblTrainingActions a JOIN tblTrainings t ON t.id = a.training_id JOIN tblMandators m ON m.id = t.mandator_id
    LEFT JOIN tblUsers u ON u.user_id = t.createdBy_user_id
  WHERE a.Identifier = identifier;
END //

-- Registers the action and sets the user's status by it: BOOK and USER_SELF_BOOKING book, WAIT and
-- USER_PUT_SELF_TO_WAITINGLIST put on the waiting list, CANCEL and USER_CANCEL_SELF_BOOKING cancel,
-- USER_REMOVE_FORM_SEAT (a learner's own cancellation) cancel, INVITE invites, INVITE_ACK and
-- USER_CONFIRM_INVITATION acknowledge, WAS_PRESENT, PARTICIPATED and PARTICIPATED_CANCEL (back to
-- booked) record the attendance; RESET, DELETE_FROM_WAITINGLIST, USER_DELETE_SELF_FROM_WAITINGLIST,
-- USER_REMOVE_FORM_WAITINGLIST and USER_RESET_CANCEL_STATUS remove the status; USER_PARTICIPATION_TYPE_CHANGE
-- and NoAction change the hybrid participation only. Returns the action's Identifier.
CREATE PROCEDURE sp_RegisterTrainingAction(IN user_id INT, IN training_id CHAR(36), IN noCreditpoints BOOLEAN, IN educationTime INT,
  IN actionBy_user_id INT, IN actionCodeKey VARCHAR(100), IN reason LONGTEXT, IN expectations LONGTEXT, IN viteroSessionCode VARCHAR(400),
  IN createdReason_id INT, IN organisationUnit_id CHAR(36), IN hybridParticipation INT)
BEGIN
  DECLARE identifier CHAR(36) DEFAULT UUID();
  DECLARE newStatus VARCHAR(50) DEFAULT CASE actionCodeKey
    WHEN 'BOOK' THEN 'S30_BOOKED' WHEN 'USER_SELF_BOOKING' THEN 'S30_BOOKED' WHEN 'PARTICIPATED_CANCEL' THEN 'S30_BOOKED'
    WHEN 'WAIT' THEN 'S27_IS_WAITING' WHEN 'USER_PUT_SELF_TO_WAITINGLIST' THEN 'S27_IS_WAITING'
    WHEN 'CANCEL' THEN 'S60_CANCELLED' WHEN 'USER_CANCEL_SELF_BOOKING' THEN 'S60_CANCELLED' WHEN 'USER_REMOVE_FORM_SEAT' THEN 'S60_CANCELLED'
    WHEN 'INVITE' THEN 'S50_INVITED' WHEN 'INVITE_ACK' THEN 'S55_INVITATION_ACKNOWLEDGED' WHEN 'USER_CONFIRM_INVITATION' THEN 'S55_INVITATION_ACKNOWLEDGED'
    WHEN 'WAS_PRESENT' THEN 'S82_WAS_PRESENT' WHEN 'PARTICIPATED' THEN 'S90_PARTICIPATED'
    WHEN 'RESET' THEN '' WHEN 'DELETE_FROM_WAITINGLIST' THEN '' WHEN 'USER_DELETE_SELF_FROM_WAITINGLIST' THEN '' WHEN 'USER_RESET_CANCEL_STATUS' THEN ''
    WHEN 'USER_REMOVE_FORM_WAITINGLIST' THEN ''
    ELSE NULL END;
  INSERT INTO tblTrainingActions (Identifier, training_id, user_id, actionCodeKey, actionBy_user_id, reason, expectations, noCreditpoints,
    educationTime, viteroSessionCode, createdReason_id, organisationUnit_id, hybridParticipation)
  VALUES (identifier, training_id, user_id, actionCodeKey, actionBy_user_id, reason, expectations, IFNULL(noCreditpoints, 0),
    educationTime, viteroSessionCode, createdReason_id, organisationUnit_id, hybridParticipation);
  IF newStatus = '' THEN
    UPDATE tblTrainingUsers b SET b.deleted = 1 WHERE b.training_id = training_id AND b.user_id = user_id AND b.deleted = 0;
  ELSEIF newStatus IS NOT NULL THEN
    UPDATE tblTrainingUsers b SET b.statusCode = newStatus, b.actionTime = NOW(3), b.actionBy_user_id = actionBy_user_id,
      b.bookingOrganisationUnit_id = IFNULL(organisationUnit_id, b.bookingOrganisationUnit_id),
      b.hybridParticipation = IFNULL(hybridParticipation, b.hybridParticipation),
      b.viteroSessionCode = IFNULL(viteroSessionCode, b.viteroSessionCode),
      b.noCreditpoints = IFNULL(noCreditpoints, 0), b.educationTime = IFNULL(educationTime, b.educationTime)
    WHERE b.training_id = training_id AND b.user_id = user_id AND b.deleted = 0;
    IF ROW_COUNT() = 0 THEN
      INSERT INTO tblTrainingUsers (id, training_id, user_id, statusCode, actionBy_user_id, bookingOrganisationUnit_id, hybridParticipation,
        viteroSessionCode, noCreditpoints, educationTime)
      VALUES (UUID(), training_id, user_id, newStatus, actionBy_user_id, organisationUnit_id, hybridParticipation, viteroSessionCode,
        IFNULL(noCreditpoints, 0), educationTime);
    END IF;
  ELSEIF actionCodeKey IN ('USER_PARTICIPATION_TYPE_CHANGE', 'NoAction') THEN
    UPDATE tblTrainingUsers b SET b.hybridParticipation = hybridParticipation
    WHERE b.training_id = training_id AND b.user_id = user_id AND b.deleted = 0;
  END IF;
  SELECT identifier AS Identifier;
END //

-- The Identifier of the user's latest action of the kind on the training (NULL when there is none).
CREATE PROCEDURE sp_GetActionIdentifier(IN user_id INT, IN training_id CHAR(36), IN actionCodeKey VARCHAR(100))
BEGIN
  SELECT (SELECT a.Identifier FROM tblTrainingActions a WHERE a.user_id = user_id AND a.training_id = training_id AND a.actionCodeKey = actionCodeKey
    ORDER BY a.actionTime DESC LIMIT 1) AS Identifier;
END //

-- The unit that books a user: that of the user's booking, else the user's first organisation unit; none
-- for a user of another mandator unless trainings are shared between mandators (multiMandator).
CREATE FUNCTION fn_TrainingBookingOrganisationUnit(training_id CHAR(36), user_id INT, multiMandator BOOLEAN) RETURNS CHAR(36) READS SQL DATA
BEGIN
  IF NOT IFNULL(multiMandator, 0) AND NOT EXISTS(SELECT 1 FROM tblTrainings t JOIN tblUsers u ON u.mandator_id = t.mandator_id
      WHERE t.id = training_id AND u.user_id = user_id) THEN
    RETURN NULL;
  END IF;
  RETURN IFNULL((SELECT b.bookingOrganisationUnit_id FROM tblTrainingUsers b WHERE b.training_id = training_id AND b.user_id = user_id AND b.deleted = 0 LIMIT 1),
    (SELECT o.organisationUnit_id FROM tblUserOrganisationUnits o WHERE o.user_id = user_id ORDER BY o.position, o.organisationUnit_id LIMIT 1));
END //

-- The status of each user of @userIds (temporary table userIds) on the training, with the unit that books the user
-- and the user's logon, names, mail address and language.
CREATE PROCEDURE sp_GetUsersForTrainingForValidation(IN training_id CHAR(36), IN multiMandator BOOLEAN)
BEGIN
  SELECT u.user_id AS UserId, t.id AS Training_id, t.trainingTitle_id AS TrainingTitle_id,
    fn_GetTrainingStatusCodeForUser(t.mandator_id, t.id, u.user_id) AS StatusCode,
    fn_TrainingBookingOrganisationUnit(t.id, u.user_id, multiMandator) AS BookingOrganisationUnitId,
    u.descUserCn AS Logon, u.firstname AS FirstName, u.lastname AS LastName, u.email AS Email, u.Language_ID
  FROM tblTrainings t JOIN tblUsers u ON u.user_id IN (SELECT l.value FROM userIds l)
  WHERE t.id = training_id AND u.deleted IS NULL
  ORDER BY u.user_id;
END //

CREATE PROCEDURE sp_GetUserTrainingStatusesInTheFuture(IN user_id INT)
BEGIN
  SELECT b.user_id AS UserId, t.id AS Training_id, t.trainingTitle_id AS TrainingTitle_id, b.statusCode AS StatusCode,
    b.bookingOrganisationUnit_id AS BookingOrganisationUnitId
  FROM tblTrainingUsers b JOIN tblTrainings t ON t.id = b.training_id
  WHERE b.user_id = user_id AND b.deleted = 0 AND t.deleted IS NULL AND (t.beginDate IS NULL OR t.beginDate > NOW(3))
  ORDER BY t.beginDate;
END //

-- Called as a procedure: RETURN_VALUE 1 when the user is booked, invited or waiting on an event of the title.
CREATE PROCEDURE fn_IsUserBookedOnTrainingTitle(IN mandator_id CHAR(36), IN trainingTitle_id CHAR(36), IN user_id INT, OUT RETURN_VALUE INT)
BEGIN
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblTrainingUsers b JOIN tblTrainings t ON t.id = b.training_id
    WHERE t.trainingTitle_id = trainingTitle_id AND b.user_id = user_id AND b.deleted = 0 AND t.deleted IS NULL
      AND (mandator_id IS NULL OR t.mandator_id = mandator_id)
      AND b.statusCode IN ('S27_IS_WAITING', 'S30_BOOKED', 'S50_INVITED', 'S55_INVITATION_ACKNOWLEDGED')), 1, 0);
END //

-- The seat rows of the training (of its title where no training is given) for the organisation units
-- of organisationUnit_id (a unit: it and the units below it; a mandator: its units); withMandators
-- adds the seats of whole mandators.
CREATE PROCEDURE sp_GetTrainingSeatsCountOrgUnit(IN organisationUnit_id CHAR(36), IN training_id CHAR(36), IN trainingTitle_id CHAR(36),
  IN current_user_id INT, IN withMandators BOOLEAN)
BEGIN
  WITH RECURSIVE units AS (
    SELECT o.id FROM tblOrganisationUnits o WHERE o.id = organisationUnit_id OR o.mandator_id = organisationUnit_id
    UNION SELECT c.id FROM tblOrganisationUnits c JOIN units p ON c.parent_id = p.id)
  SELECT s.organisationUnit_id AS id, s.seatCount
  FROM tblTrainingSeats s
  WHERE (s.training_id = training_id OR (training_id IS NULL AND s.training_id IS NULL AND s.trainingTitle_id = trainingTitle_id))
    AND (s.organisationUnit_id IN (SELECT u.id FROM units u)
      OR (IFNULL(withMandators, 0) AND s.organisationUnit_id IN (SELECT m.id FROM tblMandators m)))
  ORDER BY s.organisationUnit_id;
END //

-- Per unit (or mandator) with seats on the training: organisationUnit_id (empty for the training's own
-- mandator, another mandator's id where trainings are shared), the nearest unit above it with seats,
-- its seats and the users it has booked; units above come first.
CREATE PROCEDURE sp_GetTrainingFreeSeatsPerOrgUnits(IN training_id CHAR(36), IN multiMandator BOOLEAN)
BEGIN
  DECLARE trainingMandator CHAR(36);
  SELECT t.mandator_id INTO trainingMandator FROM tblTrainings t WHERE t.id = training_id;
  DROP TEMPORARY TABLE IF EXISTS trainingSeats;
  CREATE TEMPORARY TABLE trainingSeats AS
    SELECT s.organisationUnit_id, SUM(s.seatCount) AS seatCount FROM tblTrainingSeats s
    WHERE s.training_id = training_id GROUP BY s.organisationUnit_id;
  WITH RECURSIVE ancestors AS (
    SELECT o.id AS unit_id, o.parent_id AS ancestor_id, 1 AS depth FROM tblOrganisationUnits o WHERE o.id IN (SELECT organisationUnit_id FROM trainingSeats)
    UNION ALL SELECT a.unit_id, p.parent_id, a.depth + 1 FROM ancestors a JOIN tblOrganisationUnits p ON p.id = a.ancestor_id WHERE a.depth < 50)
  SELECT IF(s.organisationUnit_id = trainingMandator, '00000000-0000-0000-0000-000000000000', s.organisationUnit_id) AS organisationUnit_id,
    IFNULL((SELECT a.ancestor_id FROM ancestors a JOIN trainingSeats x ON x.organisationUnit_id = a.ancestor_id
      WHERE a.unit_id = s.organisationUnit_id ORDER BY a.depth LIMIT 1), '00000000-0000-0000-0000-000000000000') AS parentOuWithSeats_id,
    s.seatCount,
    (SELECT COUNT(*) FROM tblTrainingUsers b JOIN tblUsers u ON u.user_id = b.user_id
      WHERE b.training_id = training_id AND b.deleted = 0 AND fn_TrainingStatusTakesSeat(b.statusCode)
        AND (b.bookingOrganisationUnit_id = s.organisationUnit_id OR (m.id IS NOT NULL AND u.mandator_id = m.id))) AS bookedUserCount
  FROM trainingSeats s LEFT JOIN tblMandators m ON m.id = s.organisationUnit_id
  WHERE m.id IS NULL OR m.id = trainingMandator OR IFNULL(multiMandator, 0)
  ORDER BY m.id IS NULL, (SELECT COUNT(*) FROM ancestors a WHERE a.unit_id = s.organisationUnit_id AND a.ancestor_id IS NOT NULL), s.organisationUnit_id;
  DROP TEMPORARY TABLE trainingSeats;
END //

-- The training titles among the items of the module's main version (its tabs), in their order.
CREATE PROCEDURE sp_GetTrainingTitleTabsForXtcModule(IN module_id CHAR(36))
BEGIN
  SELECT mi.item_id AS trainingTitle_id FROM tblModuleItems mi JOIN tblTrainingTitles tt ON tt.id = mi.item_id
  WHERE mi.module_id = module_id AND mi.isTempVersion = 0
    AND mi.version = (SELECT MAX(v.version) FROM tblModuleItems v WHERE v.module_id = module_id AND v.isTempVersion = 0)
  ORDER BY mi.sortOrder;
END //

-- The user's session code in the virtual classroom booking of the training.
CREATE PROCEDURE sp_GetTrainingEventUserSessionCode(IN user_id INT, IN training_id CHAR(36))
BEGIN
  SELECT b.viteroSessionCode FROM tblTrainingUsers b WHERE b.training_id = training_id AND b.user_id = user_id AND b.deleted = 0
  ORDER BY b.actionTime DESC LIMIT 1;
END //

-- The expectations that the users holding a seat or waiting on the training gave with their latest booking action.
CREATE PROCEDURE sp_GetTrainingUsersExpectations(IN training_id CHAR(36))
BEGIN
  SELECT b.user_id, u.descUserCn, u.lastname, u.firstname, b.statusCode,
    (SELECT a.expectations FROM tblTrainingActions a WHERE a.training_id = b.training_id AND a.user_id = b.user_id AND a.expectations IS NOT NULL
      ORDER BY a.actionTime DESC LIMIT 1) AS expectations
  FROM tblTrainingUsers b JOIN tblUsers u ON u.user_id = b.user_id
  WHERE b.training_id = training_id AND b.deleted = 0 AND (fn_TrainingStatusTakesSeat(b.statusCode) OR b.statusCode = 'S27_IS_WAITING')
  ORDER BY u.lastname, u.firstname;
END //

CREATE PROCEDURE sp_SetTrainingTitleUserReservationStatus(IN trainingTitleId CHAR(36))
BEGIN
  INSERT IGNORE INTO tblTrainingTitleUserReservations (trainingTitle_id, user_id)
  SELECT trainingTitleId, l.value FROM userIds l WHERE l.value IS NOT NULL;
END //

CREATE PROCEDURE sp_RemoveTrainingTitleUserReservationStatus(IN trainingTitleId CHAR(36))
BEGIN
  DELETE r FROM tblTrainingTitleUserReservations r WHERE r.trainingTitle_id = trainingTitleId AND r.user_id IN (SELECT l.value FROM userIds l);
END //

-- The trainings of @items (temporary table items) that can no longer be booked: begun, closed or cancelled.
CREATE PROCEDURE sp_CheckTrainingsExpirationPeriods()
BEGIN
  SELECT t.id AS ItemId FROM tblTrainings t
  WHERE t.id IN (SELECT l.value FROM items l) AND (t.isClosed OR t.isCancelled OR (t.beginDate IS NOT NULL AND t.beginDate <= NOW(3)));
END //

DELIMITER ;
