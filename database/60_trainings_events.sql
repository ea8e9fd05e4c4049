-- Training events and titles: the event's own columns, its location with rooms and media, its hotels
-- and the participants' nights, its trainers; reading an event and a title.

ALTER TABLE tblTrainings
  ADD COLUMN IF NOT EXISTS titleForLearners VARCHAR(1000) NULL,
  ADD COLUMN IF NOT EXISTS workflow INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS location VARCHAR(1000) NULL,
  ADD COLUMN IF NOT EXISTS trainingLocation_id CHAR(36) NULL,
  ADD COLUMN IF NOT EXISTS roomSize INT NULL,
  ADD COLUMN IF NOT EXISTS organizer_id CHAR(36) NULL,
  ADD COLUMN IF NOT EXISTS mainFocus_id CHAR(36) NULL,
  ADD COLUMN IF NOT EXISTS certificate_id CHAR(36) NULL,
  ADD COLUMN IF NOT EXISTS bufferBefore INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS bufferAfter INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS minParticipants INT NULL,
  ADD COLUMN IF NOT EXISTS maxWaitList INT NULL,
  ADD COLUMN IF NOT EXISTS releasedSeatCount INT NULL,
  ADD COLUMN IF NOT EXISTS virtualSessionCode VARCHAR(400) NULL,
  ADD COLUMN IF NOT EXISTS activity_id INT NULL,
  ADD COLUMN IF NOT EXISTS group_id INT NULL,
  ADD COLUMN IF NOT EXISTS vitero_id INT NULL,
  ADD COLUMN IF NOT EXISTS isVirtual BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS isMsTeams BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS isHybrid BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS isMicroTraining BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS courseunits VARCHAR(400) NULL,
  ADD COLUMN IF NOT EXISTS durationMinutes INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS educationTime INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS inheritCreditPoints BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS learningType_id INT NULL,
  ADD COLUMN IF NOT EXISTS learningContent LONGTEXT NULL,
  ADD COLUMN IF NOT EXISTS autoInvitationWeeks INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS autoReleaseWeeks INT NULL,
  ADD COLUMN IF NOT EXISTS emailReminderHours INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS trainerInfo LONGTEXT NULL,
  ADD COLUMN IF NOT EXISTS onlyQualifiedTrainersAllowed BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS notificationMailAddresses VARCHAR(4000) NULL,
  ADD COLUMN IF NOT EXISTS expectationMandatory BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS showInAppointments BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS isVisibleInEducationCard BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS isPublished BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS isArchived BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS isCancelled BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS isClosed BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS isHiddenFromLearners BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS externalLink VARCHAR(2000) NULL,
  ADD COLUMN IF NOT EXISTS externalLinkLabel VARCHAR(400) NULL,
  ADD COLUMN IF NOT EXISTS calendarColor INT NULL,
  ADD COLUMN IF NOT EXISTS hintsForParticipants LONGTEXT NULL,
  ADD COLUMN IF NOT EXISTS organizationalInfo LONGTEXT NULL,
  ADD COLUMN IF NOT EXISTS participants LONGTEXT NULL,
  ADD COLUMN IF NOT EXISTS created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  ADD COLUMN IF NOT EXISTS createdBy_user_id INT NULL,
  ADD COLUMN IF NOT EXISTS deleted DATETIME(3) NULL;

ALTER TABLE tblTrainingTitles
  ADD COLUMN IF NOT EXISTS titleForLearners VARCHAR(1000) NULL,
  ADD COLUMN IF NOT EXISTS workflow INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS educationTime INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS description LONGTEXT NULL;

-- Training locations with their rooms (size: seats) and media (quantity: what the location holds).
CREATE TABLE tblTrainingLocations (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NULL,
  title VARCHAR(1000) NULL,
  titleForLearners VARCHAR(1000) NULL,
  streetname VARCHAR(400) NULL,
  streetnumber VARCHAR(50) NULL,
  zipcode VARCHAR(50) NULL,
  town VARCHAR(400) NULL,
  country VARCHAR(100) NULL,
  parkingAddress_id CHAR(36) NULL,
  description LONGTEXT NULL
);

CREATE TABLE tblTrainingLocationRooms (
  id CHAR(36) NOT NULL PRIMARY KEY,
  trainingLocation_id CHAR(36) NOT NULL,
  title VARCHAR(1000) NULL,
  roomSize INT NOT NULL DEFAULT 0
);

CREATE TABLE tblTrainingLocationMedia (
  id CHAR(36) NOT NULL PRIMARY KEY,
  trainingLocation_id CHAR(36) NULL,
  title VARCHAR(1000) NULL,
  quantity INT NOT NULL DEFAULT 0
);

-- The rooms booked for training events.
CREATE TABLE tblTrainingRoomBookings (
  id CHAR(36) NOT NULL PRIMARY KEY,
  training_id CHAR(36) NOT NULL,
  room_id CHAR(36) NOT NULL,
  UNIQUE KEY (training_id, room_id)
);

-- The media booked for items (training events), with the quantity.
CREATE TABLE tblItemMedia (
  item_id CHAR(36) NOT NULL,
  media_id CHAR(36) NOT NULL,
  quantity INT NOT NULL DEFAULT 0,
  PRIMARY KEY (item_id, media_id)
);

CREATE TABLE tblHotels (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NULL,
  title VARCHAR(1000) NULL,
  streetname VARCHAR(400) NULL,
  streetnumber VARCHAR(50) NULL,
  zipcode VARCHAR(50) NULL,
  town VARCHAR(400) NULL,
  phone VARCHAR(100) NULL,
  email VARCHAR(400) NULL,
  url VARCHAR(2000) NULL,
  parkingAddress_id CHAR(36) NULL
);

CREATE TABLE tblTrainingHotels (
  training_id CHAR(36) NOT NULL,
  hotel_id CHAR(36) NOT NULL,
  sortOrder INT NOT NULL DEFAULT 0,
  PRIMARY KEY (training_id, hotel_id)
);

-- A participant's stay for a training event (the first and the last night's date).
CREATE TABLE tblTrainingUserOvernights (
  training_id CHAR(36) NOT NULL,
  user_id INT NOT NULL,
  hotel_id CHAR(36) NULL,
  overnightStartDate DATETIME(3) NULL,
  overnightEndDate DATETIME(3) NULL,
  PRIMARY KEY (training_id, user_id)
);

-- Trainers: external ones (user_id NULL) and users who train.
CREATE TABLE tblTrainers (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NULL,
  multiMandator BOOLEAN NOT NULL DEFAULT 0,
  user_id INT NULL,
  lastName VARCHAR(200) NULL,
  firstName VARCHAR(200) NULL,
  telephoneNumber VARCHAR(100) NULL,
  email VARCHAR(400) NULL,
  company VARCHAR(400) NULL,
  street VARCHAR(400) NULL,
  zip VARCHAR(50) NULL,
  city VARCHAR(400) NULL,
  fee VARCHAR(400) NULL,
  description LONGTEXT NULL,
  contactPersonID INT NULL,
  isQualifiedTrainer BOOLEAN NOT NULL DEFAULT 0,
  isInternal BOOLEAN NOT NULL DEFAULT 0
);

-- The trainers of an event in their order, with the trainer's virtual classroom session code; the
-- dates of the assignment are the event's unless set.
CREATE TABLE tblTrainingsTrainers (
  training_id CHAR(36) NOT NULL,
  trainer_id CHAR(36) NOT NULL,
  sortOrder INT NOT NULL DEFAULT 0,
  sessionCode VARCHAR(400) NULL,
  startDate DATETIME(3) NULL,
  endDate DATETIME(3) NULL,
  PRIMARY KEY (training_id, trainer_id)
);

DELIMITER //

CREATE PROCEDURE sp_GetTrainingLocation(IN id CHAR(36))
BEGIN
  SELECT l.* FROM tblTrainingLocations l WHERE l.id = id;
END //

CREATE PROCEDURE sp_GetTrainingLocationRoom(IN id CHAR(36))
BEGIN
  SELECT r.id, r.id AS room_id, r.trainingLocation_id, r.title, r.roomSize, l.title AS locationTitle
  FROM tblTrainingLocationRooms r LEFT JOIN tblTrainingLocations l ON l.id = r.trainingLocation_id WHERE r.id = id;
END //

CREATE PROCEDURE sp_GetTrainingLocationMedia(IN id CHAR(36))
BEGIN
  SELECT m.id, m.id AS media_id, m.trainingLocation_id, m.title, m.quantity FROM tblTrainingLocationMedia m WHERE m.id = id;
END //

-- The location of the event, with the rooms booked there.
CREATE PROCEDURE sp_GetTrainingLocationsForTrainingEvent(IN training_id CHAR(36))
BEGIN
  SELECT l.*, r.id AS room_id, r.title AS roomTitle, r.roomSize
  FROM tblTrainings t JOIN tblTrainingLocations l ON l.id = t.trainingLocation_id
    LEFT JOIN tblTrainingRoomBookings b ON b.training_id = t.id LEFT JOIN tblTrainingLocationRooms r ON r.id = b.room_id
  WHERE t.id = training_id ORDER BY r.title;
END //

CREATE PROCEDURE sp_GetRoomsForTraining(IN training_id CHAR(36))
BEGIN
  SELECT b.id, b.room_id, r.title, r.roomSize, r.trainingLocation_id
  FROM tblTrainingRoomBookings b JOIN tblTrainingLocationRooms r ON r.id = b.room_id
  WHERE b.training_id = training_id ORDER BY r.title;
END //

CREATE PROCEDURE sp_GetMediaForItem(IN item_id CHAR(36))
BEGIN
  SELECT im.media_id, m.title, im.quantity, m.quantity AS locationQuantity, m.trainingLocation_id
  FROM tblItemMedia im JOIN tblTrainingLocationMedia m ON m.id = im.media_id
  WHERE im.item_id = item_id ORDER BY m.title;
END //

-- Books the room for the training and returns the booking's id; no row when another event that
-- overlaps the training's time (buffers included) has the room.
CREATE PROCEDURE sp_BookLocationRoomForTraining(IN room_id CHAR(36), IN training_id CHAR(36))
proc: BEGIN
  DECLARE bookingId CHAR(36);
  SELECT b.id INTO bookingId FROM tblTrainingRoomBookings b WHERE b.training_id = training_id AND b.room_id = room_id;
  IF bookingId IS NULL THEN
    IF EXISTS(SELECT 1 FROM tblTrainingRoomBookings b JOIN tblTrainings o ON o.id = b.training_id JOIN tblTrainings t ON t.id = training_id
        WHERE b.room_id = room_id AND o.id <> t.id AND o.deleted IS NULL AND o.isCancelled = 0
          AND o.beginDate - INTERVAL o.bufferBefore MINUTE < t.endDate + INTERVAL t.bufferAfter MINUTE
          AND t.beginDate - INTERVAL t.bufferBefore MINUTE < o.endDate + INTERVAL o.bufferAfter MINUTE) THEN
      SELECT NULL AS id FROM DUAL WHERE FALSE;
      LEAVE proc;
    END IF;
    SET bookingId = UUID();
    INSERT INTO tblTrainingRoomBookings (id, training_id, room_id) VALUES (bookingId, training_id, room_id);
  END IF;
  SELECT bookingId AS id;
END //

CREATE PROCEDURE sp_DeleteLocationRoomsFromTrainingEvent(IN training_id CHAR(36), IN room_id CHAR(36))
BEGIN
  DELETE b FROM tblTrainingRoomBookings b WHERE b.training_id = training_id AND (room_id IS NULL OR b.room_id = room_id);
END //

CREATE PROCEDURE sp_BookMediaForItem(IN media_id CHAR(36), IN item_id CHAR(36), IN quantity INT)
BEGIN
  INSERT INTO tblItemMedia (item_id, media_id, quantity) VALUES (item_id, media_id, quantity)
  ON DUPLICATE KEY UPDATE quantity = VALUES(quantity);
END //

CREATE PROCEDURE sp_DeleteMediaFromItem(IN item_id CHAR(36), IN media_id CHAR(36))
BEGIN
  DELETE im FROM tblItemMedia im WHERE im.item_id = item_id AND im.media_id = media_id;
END //

CREATE PROCEDURE sp_GetHotel(IN id CHAR(36))
BEGIN
  SELECT h.*, h.id AS hotel_id FROM tblHotels h WHERE h.id = id;
END //

-- The event's hotels in their order; with a user, those of the user's mandator and those of no mandator.
CREATE PROCEDURE sp_GetHotelsForTrainingEvent(IN training_id CHAR(36), IN user_id INT)
BEGIN
  SELECT th.hotel_id, th.sortOrder, h.title, h.streetname, h.streetnumber, h.zipcode, h.town, h.phone, h.email, h.url, h.parkingAddress_id
  FROM tblTrainingHotels th JOIN tblHotels h ON h.id = th.hotel_id
  WHERE th.training_id = training_id
    AND (user_id IS NULL OR h.mandator_id IS NULL OR h.mandator_id = (SELECT u.mandator_id FROM tblUsers u WHERE u.user_id = user_id))
  ORDER BY th.sortOrder;
END //

CREATE PROCEDURE sp_GetOvernightDateForTrainingUser(IN training_id CHAR(36), IN user_id INT)
BEGIN
  SELECT o.user_id, fn_UserName(o.user_id) AS userName, o.hotel_id, h.title AS hotelTitle, o.overnightStartDate, o.overnightEndDate
  FROM tblTrainingUserOvernights o LEFT JOIN tblHotels h ON h.id = o.hotel_id
  WHERE o.training_id = training_id AND (user_id IS NULL OR o.user_id = user_id)
  ORDER BY o.user_id;
END //

CREATE PROCEDURE sp_ApplyHotelToTrainingEvent(IN hotel_id CHAR(36), IN training_id CHAR(36), IN sortOrder INT)
BEGIN
  INSERT INTO tblTrainingHotels (training_id, hotel_id, sortOrder) VALUES (training_id, hotel_id, sortOrder)
  ON DUPLICATE KEY UPDATE sortOrder = VALUES(sortOrder);
END //

CREATE PROCEDURE sp_DeleteHotelsFromTrainingEvent(IN training_id CHAR(36), IN hotel_id CHAR(36))
BEGIN
  DELETE th FROM tblTrainingHotels th WHERE th.training_id = training_id AND (hotel_id IS NULL OR th.hotel_id = hotel_id);
END //

CREATE PROCEDURE sp_GetTrainer(IN id CHAR(36))
BEGIN
  SELECT t.* FROM tblTrainers t WHERE t.id = id;
END //

-- The trainer with the names of its user where it is one.
CREATE PROCEDURE sp_GetTrainerOrUser(IN id CHAR(36))
BEGIN
  SELECT t.id, t.user_id, IFNULL(u.firstname, t.firstName) AS firstName, IFNULL(u.lastname, t.lastName) AS lastName,
    IFNULL(u.email, t.email) AS email, u.Language_ID, u.mandator_id, t.telephoneNumber, t.company, t.isInternal
  FROM tblTrainers t LEFT JOIN tblUsers u ON u.user_id = t.user_id WHERE t.id = id;
END //

-- The event's trainers whose assignment falls into [from, until] where given; deleted: when the
-- trainer's user was deleted.
CREATE PROCEDURE sp_GetTrainersForTraining(IN training_id CHAR(36), IN `from` DATETIME(3), IN until DATETIME(3))
BEGIN
  SELECT tr.id, tr.user_id, IFNULL(u.firstname, tr.firstName) AS firstName, IFNULL(u.lastname, tr.lastName) AS lastName,
    IFNULL(u.email, tr.email) AS email, tr.company, tr.telephoneNumber, tr.isInternal, tr.isQualifiedTrainer,
    tt.sortOrder, tt.sessionCode AS virtualSessionCode, IFNULL(tt.startDate, t.beginDate) AS startDate, IFNULL(tt.endDate, t.endDate) AS endDate,
    u.deleted
  FROM tblTrainingsTrainers tt JOIN tblTrainers tr ON tr.id = tt.trainer_id JOIN tblTrainings t ON t.id = tt.training_id
    LEFT JOIN tblUsers u ON u.user_id = tr.user_id
  WHERE tt.training_id = training_id
    AND (`from` IS NULL OR IFNULL(tt.endDate, t.endDate) IS NULL OR IFNULL(tt.endDate, t.endDate) >= `from`)
    AND (until IS NULL OR IFNULL(tt.startDate, t.beginDate) IS NULL OR IFNULL(tt.startDate, t.beginDate) <= until)
  ORDER BY tt.sortOrder;
END //

-- The event's trainers as the user sees them; with withSessionCodes the session code the user
-- joins with (the trainer's own where the user is the trainer, else the user's booking's).
CREATE PROCEDURE sp_GetTrainersForTrainingAndUser(IN training_id CHAR(36), IN user_id INT, IN withSessionCodes BOOLEAN)
BEGIN
  SELECT tr.id, tr.user_id, IFNULL(u.firstname, tr.firstName) AS firstName, IFNULL(u.lastname, tr.lastName) AS lastName,
    IFNULL(u.email, tr.email) AS email, tr.company, tr.telephoneNumber, tt.sortOrder,
    IF(withSessionCodes, IF(tr.user_id <=> user_id, tt.sessionCode,
      (SELECT b.viteroSessionCode FROM tblTrainingUsers b WHERE b.training_id = tt.training_id AND b.user_id = user_id AND b.deleted = 0 LIMIT 1)), NULL) AS virtualSessionCode
  FROM tblTrainingsTrainers tt JOIN tblTrainers tr ON tr.id = tt.trainer_id LEFT JOIN tblUsers u ON u.user_id = tr.user_id
  WHERE tt.training_id = training_id
  ORDER BY tt.sortOrder;
END //

CREATE PROCEDURE sp_CreateTrainer(IN id CHAR(36), IN mandator_id CHAR(36), IN multiMandator BOOLEAN, IN user_id INT, IN lastName VARCHAR(200),
  IN firstName VARCHAR(200), IN telephoneNumber VARCHAR(100), IN email VARCHAR(400), IN company VARCHAR(400), IN street VARCHAR(400),
  IN zip VARCHAR(50), IN city VARCHAR(400), IN fee VARCHAR(400), IN description LONGTEXT, IN contactPersonID INT,
  IN isQualifiedTrainer BOOLEAN, IN isInternal BOOLEAN)
BEGIN
  INSERT INTO tblTrainers (id, mandator_id, multiMandator, user_id, lastName, firstName, telephoneNumber, email, company, street, zip, city,
    fee, description, contactPersonID, isQualifiedTrainer, isInternal)
  VALUES (id, mandator_id, IFNULL(multiMandator, 0), user_id, lastName, firstName, telephoneNumber, email, company, street, zip, city,
    fee, description, contactPersonID, IFNULL(isQualifiedTrainer, 0), IFNULL(isInternal, 0));
END //

-- 1: no such trainer.
CREATE PROCEDURE sp_ChangeTrainer(IN id CHAR(36), IN lastName VARCHAR(200), IN firstName VARCHAR(200), IN telephoneNumber VARCHAR(100),
  IN email VARCHAR(400), IN company VARCHAR(400), IN street VARCHAR(400), IN zip VARCHAR(50), IN city VARCHAR(400), IN fee VARCHAR(400),
  IN description LONGTEXT, IN contactPersonID INT, IN isQualifiedTrainer BOOLEAN, OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblTrainers t SET t.lastName = lastName, t.firstName = firstName, t.telephoneNumber = telephoneNumber, t.email = email,
    t.company = company, t.street = street, t.zip = zip, t.city = city, t.fee = fee, t.description = description,
    t.contactPersonID = contactPersonID, t.isQualifiedTrainer = IFNULL(isQualifiedTrainer, 0)
  WHERE t.id = id;
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblTrainers t WHERE t.id = id), 0, 1);
END //

CREATE PROCEDURE sp_ApplyTrainerToTrainingEvent(IN trainer_id CHAR(36), IN training_id CHAR(36), IN sortOrder INT, IN sessionCode VARCHAR(400))
BEGIN
  INSERT INTO tblTrainingsTrainers (training_id, trainer_id, sortOrder, sessionCode) VALUES (training_id, trainer_id, sortOrder, sessionCode)
  ON DUPLICATE KEY UPDATE sortOrder = VALUES(sortOrder), sessionCode = VALUES(sessionCode);
END //

CREATE PROCEDURE sp_DeleteTrainersFromTrainingEvent(IN training_id CHAR(36))
BEGIN
  DELETE tt FROM tblTrainingsTrainers tt WHERE tt.training_id = training_id;
END //

DELIMITER ;
