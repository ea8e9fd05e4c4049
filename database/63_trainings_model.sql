-- Saving training titles and events as the admin models do (their item rows are saved by sp_SaveItem):
-- the title's and the event's own rows, the title's subjects, main focuses and mandators, the event's
-- contact persons, seats and the participants' overnight stays.

ALTER TABLE tblTrainings
  ADD COLUMN IF NOT EXISTS contents LONGTEXT NULL,
  ADD COLUMN IF NOT EXISTS target LONGTEXT NULL,
  ADD COLUMN IF NOT EXISTS latestBookingDate DATETIME(3) NULL,
  ADD COLUMN IF NOT EXISTS latestCancellation DATETIME(3) NULL,
  ADD COLUMN IF NOT EXISTS visibleUntil DATETIME(3) NULL,
  ADD COLUMN IF NOT EXISTS sortOrder INT NULL,
  ADD COLUMN IF NOT EXISTS modified DATETIME(3) NULL,
  ADD COLUMN IF NOT EXISTS modifiedBy_user_id INT NULL;

ALTER TABLE tblTrainingTitles
  ADD COLUMN IF NOT EXISTS contents LONGTEXT NULL,
  ADD COLUMN IF NOT EXISTS target LONGTEXT NULL,
  ADD COLUMN IF NOT EXISTS approach LONGTEXT NULL,
  ADD COLUMN IF NOT EXISTS participants LONGTEXT NULL,
  ADD COLUMN IF NOT EXISTS participantCount VARCHAR(400) NULL,
  ADD COLUMN IF NOT EXISTS duration VARCHAR(400) NULL,
  ADD COLUMN IF NOT EXISTS durationMinutes INT NULL,
  ADD COLUMN IF NOT EXISTS trainers LONGTEXT NULL,
  ADD COLUMN IF NOT EXISTS oldCosts VARCHAR(400) NULL,
  ADD COLUMN IF NOT EXISTS test_id CHAR(36) NULL,
  ADD COLUMN IF NOT EXISTS department VARCHAR(400) NULL,
  ADD COLUMN IF NOT EXISTS trainingType_id INT NULL,
  ADD COLUMN IF NOT EXISTS calendarColor INT NULL,
  ADD COLUMN IF NOT EXISTS showInCurriculum INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS isArchived INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS objective LONGTEXT NULL,
  ADD COLUMN IF NOT EXISTS notificationMailAddresses VARCHAR(4000) NULL,
  ADD COLUMN IF NOT EXISTS invitationMailTemplate_id CHAR(36) NULL,
  ADD COLUMN IF NOT EXISTS maxEventDurationDays INT NULL,
  ADD COLUMN IF NOT EXISTS protocolType_version INT NULL,
  ADD COLUMN IF NOT EXISTS contact_id CHAR(36) NULL,
  ADD COLUMN IF NOT EXISTS onlyQualifiedTrainersAllowed BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS endFeedbackReminderMonths INT NULL,
  ADD COLUMN IF NOT EXISTS allowReservation BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS eventFeedback_id CHAR(36) NULL,
  ADD COLUMN IF NOT EXISTS eventFeedbackStartWeeks INT NULL,
  ADD COLUMN IF NOT EXISTS eventFeedbackRepeatWeeks INT NULL,
  ADD COLUMN IF NOT EXISTS eventFeedbackEndMonths INT NULL,
  ADD COLUMN IF NOT EXISTS createdBy_user_id INT NULL,
  ADD COLUMN IF NOT EXISTS modifiedBy_user_id INT NULL,
  ADD COLUMN IF NOT EXISTS modified DATETIME(3) NULL;

CREATE TABLE tblTrainingContactPersons (
  training_id CHAR(36) NOT NULL,
  user_id INT NOT NULL,
  PRIMARY KEY (training_id, user_id)
);

-- The main focuses of a training title, the current set (version 0) and the versions it was saved in.
CREATE TABLE tblTrainingTitleMainFocuses (
  trainingTitle_id CHAR(36) NOT NULL,
  version INT NOT NULL DEFAULT 0,
  mainFocus_id CHAR(36) NOT NULL,
  PRIMARY KEY (trainingTitle_id, version, mainFocus_id)
);

-- The mandators that a training title is shared with.
CREATE TABLE tblTrainingTitleMandators (
  trainingTitle_id CHAR(36) NOT NULL,
  mandator_id CHAR(36) NOT NULL,
  PRIMARY KEY (trainingTitle_id, mandator_id)
);

DELIMITER //

CREATE PROCEDURE sp_CreateTraining(IN id CHAR(36), IN mandator_id CHAR(36), IN location VARCHAR(1000), IN courseUnits VARCHAR(400),
  IN contents LONGTEXT, IN target LONGTEXT, IN startDate DATETIME(3), IN endDate DATETIME(3), IN latestBookingDate DATETIME(3),
  IN latestCancellation DATETIME(3), IN visibleUntil DATETIME(3), IN notificationMailAddresses VARCHAR(4000), IN expectationMandatory BOOLEAN,
  IN showInAppointmentsCalendar BOOLEAN, IN trainingTitle_id CHAR(36), IN createdBy INT, IN maxWaitList INT, IN autoReleaseWeeks INT,
  IN isPublished INT, IN isHiddenFromLearners INT, IN isArchived INT, IN isCancelled INT, IN isMicroTraining BOOLEAN, IN isClosed BOOLEAN,
  IN organizer_id CHAR(36), IN user_id INT, IN inheritEducationTime BOOLEAN, IN isVirtual BOOLEAN, IN bufferBefore INT, IN bufferAfter INT,
  IN roomSize INT, IN virtualSessionCode VARCHAR(400), IN activity_id INT, IN group_id INT, IN trainingLocation_id CHAR(36),
  IN autoInvitationWeeks INT, IN emailReminderHours INT, IN hintsForParticipants LONGTEXT, IN organizationalInfo LONGTEXT,
  IN participants LONGTEXT, IN mainFocus_id CHAR(36), IN hasOvernightInformation BOOLEAN, IN minParticipants INT, IN externalLink VARCHAR(2000),
  IN externalLinkLabel VARCHAR(400), IN isWaitingListAutomaticallyAdvanced BOOLEAN, IN isMsTeams BOOLEAN, IN isHybrid BOOLEAN, IN durationMinutes INT)
BEGIN
  INSERT INTO tblTrainings (id, mandator_id, trainingTitle_id, title, titleForLearners, beginDate, endDate, location, courseunits, contents, target,
    latestBookingDate, latestCancellation, visibleUntil, notificationMailAddresses, expectationMandatory, showInAppointments, createdBy_user_id,
    maxWaitList, autoReleaseWeeks, isPublished, isHiddenFromLearners, isArchived, isCancelled, isMicroTraining, isClosed, organizer_id,
    inheritCreditPoints, isVirtual, bufferBefore, bufferAfter, roomSize, virtualSessionCode, activity_id, group_id, trainingLocation_id,
    autoInvitationWeeks, emailReminderHours, hintsForParticipants, organizationalInfo, participants, mainFocus_id, minParticipants,
    externalLink, externalLinkLabel, isWaitingListAutomaticallyAdvanced, isMsTeams, isHybrid, durationMinutes, educationTime,
    learningType_id, learningContent, certificate_id, isVisibleInEducationCard, workflow, onlyQualifiedTrainersAllowed, calendarColor)
  SELECT id, mandator_id, trainingTitle_id, i.title, i.titleForLearners, startDate, endDate, location, courseUnits, contents, target,
    latestBookingDate, latestCancellation, visibleUntil, notificationMailAddresses, IFNULL(expectationMandatory, 0), IFNULL(showInAppointmentsCalendar, 0),
    IFNULL(createdBy, user_id), maxWaitList, autoReleaseWeeks, IFNULL(isPublished, 0), IFNULL(isHiddenFromLearners, 0), IFNULL(isArchived, 0),
    IFNULL(isCancelled, 0), IFNULL(isMicroTraining, 0), IFNULL(isClosed, 0), organizer_id, IFNULL(inheritEducationTime, 0), IFNULL(isVirtual, 0),
    IFNULL(bufferBefore, 0), IFNULL(bufferAfter, 0), roomSize, virtualSessionCode, activity_id, group_id, trainingLocation_id,
    IFNULL(autoInvitationWeeks, 0), IFNULL(emailReminderHours, 0), hintsForParticipants, organizationalInfo, participants, mainFocus_id, minParticipants,
    externalLink, externalLinkLabel, IFNULL(isWaitingListAutomaticallyAdvanced, 0), IFNULL(isMsTeams, 0), IFNULL(isHybrid, 0), IFNULL(durationMinutes, 0),
    IFNULL(i.educationTime, 0), i.learningType_id, i.learningContent, i.certificate_id, IFNULL(i.isVisibleInEducationCard, 0),
    IFNULL(tt.workflow, 0), IFNULL(tt.onlyQualifiedTrainersAllowed, 0), tt.calendarColor
  FROM (SELECT 1) x
    LEFT JOIN tblItems i ON i.id = id AND i.isTempVersion = 0 AND i.version = (SELECT MAX(v.version) FROM tblItems v WHERE v.id = id AND v.isTempVersion = 0)
    LEFT JOIN tblTrainingTitles tt ON tt.id = trainingTitle_id;
END //

-- 1: no such event.
CREATE PROCEDURE sp_ChangeTraining(IN id CHAR(36), IN mandator_id CHAR(36), IN location VARCHAR(1000), IN courseUnits VARCHAR(400),
  IN contents LONGTEXT, IN target LONGTEXT, IN startDate DATETIME(3), IN endDate DATETIME(3), IN latestBookingDate DATETIME(3),
  IN latestCancellation DATETIME(3), IN visibleUntil DATETIME(3), IN notificationMailAddresses VARCHAR(4000), IN expectationMandatory BOOLEAN,
  IN showInAppointmentsCalendar BOOLEAN, IN trainingTitle_id CHAR(36), IN maxWaitList INT, IN autoReleaseWeeks INT,
  IN isPublished INT, IN isHiddenFromLearners INT, IN isArchived INT, IN isCancelled INT, IN isClosed BOOLEAN,
  IN organizer_id CHAR(36), IN user_id INT, IN inheritEducationTime BOOLEAN, IN bufferBefore INT, IN bufferAfter INT,
  IN roomSize INT, IN virtualSessionCode VARCHAR(400), IN activity_id INT, IN group_id INT, IN trainingLocation_id CHAR(36), IN sortOrder INT,
  IN autoInvitationWeeks INT, IN emailReminderHours INT, IN hintsForParticipants LONGTEXT, IN organizationalInfo LONGTEXT,
  IN participants LONGTEXT, IN mainFocus_id CHAR(36), IN hasOvernightInformation BOOLEAN, IN minParticipants INT, IN externalLink VARCHAR(2000),
  IN externalLinkLabel VARCHAR(400), IN isWaitingListAutomaticallyAdvanced BOOLEAN, IN durationMinutes INT, OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblTrainings t
    LEFT JOIN tblItems i ON i.id = t.id AND i.isTempVersion = 0 AND i.version = (SELECT MAX(v.version) FROM tblItems v WHERE v.id = t.id AND v.isTempVersion = 0)
  SET t.title = IFNULL(i.title, t.title), t.titleForLearners = IFNULL(i.titleForLearners, t.titleForLearners),
    t.educationTime = IFNULL(i.educationTime, t.educationTime), t.learningType_id = i.learningType_id, t.learningContent = i.learningContent,
    t.certificate_id = i.certificate_id, t.isVisibleInEducationCard = IFNULL(i.isVisibleInEducationCard, t.isVisibleInEducationCard),
    t.trainingTitle_id = trainingTitle_id, t.beginDate = startDate, t.endDate = endDate, t.location = location, t.courseunits = courseUnits,
    t.contents = contents, t.target = target, t.latestBookingDate = latestBookingDate, t.latestCancellation = latestCancellation,
    t.visibleUntil = visibleUntil, t.notificationMailAddresses = notificationMailAddresses, t.expectationMandatory = IFNULL(expectationMandatory, 0),
    t.showInAppointments = IFNULL(showInAppointmentsCalendar, 0), t.maxWaitList = maxWaitList, t.autoReleaseWeeks = autoReleaseWeeks,
    t.isPublished = IFNULL(isPublished, 0), t.isHiddenFromLearners = IFNULL(isHiddenFromLearners, 0), t.isArchived = IFNULL(isArchived, 0),
    t.isCancelled = IFNULL(isCancelled, 0), t.isClosed = IFNULL(isClosed, 0), t.organizer_id = organizer_id,
    t.inheritCreditPoints = IFNULL(inheritEducationTime, 0), t.bufferBefore = IFNULL(bufferBefore, 0), t.bufferAfter = IFNULL(bufferAfter, 0),
    t.roomSize = roomSize, t.virtualSessionCode = virtualSessionCode, t.activity_id = activity_id, t.group_id = group_id,
    t.trainingLocation_id = trainingLocation_id, t.sortOrder = sortOrder, t.autoInvitationWeeks = IFNULL(autoInvitationWeeks, 0),
    t.emailReminderHours = IFNULL(emailReminderHours, 0), t.hintsForParticipants = hintsForParticipants, t.organizationalInfo = organizationalInfo,
    t.participants = participants, t.mainFocus_id = mainFocus_id, t.minParticipants = minParticipants, t.externalLink = externalLink,
    t.externalLinkLabel = externalLinkLabel, t.isWaitingListAutomaticallyAdvanced = IFNULL(isWaitingListAutomaticallyAdvanced, 0),
    t.durationMinutes = IFNULL(durationMinutes, 0), t.modified = NOW(3), t.modifiedBy_user_id = user_id
  WHERE t.id = id;
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblTrainings t WHERE t.id = id), 0, 1);
END //

CREATE PROCEDURE sp_ChangeTrainingStatus(IN training_id CHAR(36), IN user_id INT, IN isCancelled BOOLEAN, IN isClosed BOOLEAN)
BEGIN
  UPDATE tblTrainings t SET t.isCancelled = IFNULL(isCancelled, t.isCancelled), t.isClosed = IFNULL(isClosed, 0),
    t.modified = NOW(3), t.modifiedBy_user_id = user_id
  WHERE t.id = training_id;
END //

CREATE PROCEDURE sp_CreateTrainingTitle(IN id CHAR(36), IN mandator_id CHAR(36), IN workflow INT, IN contents LONGTEXT, IN target LONGTEXT,
  IN approach LONGTEXT, IN participants LONGTEXT, IN participantCount VARCHAR(400), IN duration VARCHAR(400), IN trainers LONGTEXT,
  IN test_id CHAR(36), IN department VARCHAR(400), IN trainingType_id INT, IN calendarColor INT, IN showInCurriculum BOOLEAN, IN isArchived BOOLEAN,
  IN user_id INT, IN objective LONGTEXT, IN notificationMailAddresses VARCHAR(4000), IN invitationMailTemplate_id CHAR(36), IN maxEventDurationDays INT,
  IN protocolType_id CHAR(36), IN contact_id CHAR(36), IN onlyQualifiedTrainersAllowed BOOLEAN, IN isWaitingListAutomaticallyAdvanced BOOLEAN,
  IN endFeedbackReminderMonths INT, IN allowReservation BOOLEAN, IN eventFeedback_id CHAR(36), IN eventFeedbackStartWeeks INT,
  IN eventFeedbackRepeatWeeks INT, IN eventFeedbackEndMonths INT, IN durationMinutes INT)
BEGIN
  INSERT INTO tblTrainingTitles (id, mandator_id, title, titleForLearners, educationTime, workflow, contents, target, approach, participants,
    participantCount, duration, trainers, test_id, department, trainingType_id, calendarColor, showInCurriculum, isArchived, createdBy_user_id,
    objective, notificationMailAddresses, invitationMailTemplate_id, maxEventDurationDays, protocolType_id, contact_id, onlyQualifiedTrainersAllowed,
    isWaitingListAutomaticallyAdvanced, endFeedbackReminderMonths, allowReservation, eventFeedback_id, eventFeedbackStartWeeks,
    eventFeedbackRepeatWeeks, eventFeedbackEndMonths, durationMinutes)
  SELECT id, mandator_id, i.title, i.titleForLearners, IFNULL(i.educationTime, 0), IFNULL(workflow, 0), contents, target, approach, participants,
    participantCount, duration, trainers, test_id, department, trainingType_id, calendarColor, IFNULL(showInCurriculum, 0), IFNULL(isArchived, 0), user_id,
    objective, notificationMailAddresses, invitationMailTemplate_id, maxEventDurationDays, protocolType_id, contact_id, IFNULL(onlyQualifiedTrainersAllowed, 0),
    IFNULL(isWaitingListAutomaticallyAdvanced, 0), endFeedbackReminderMonths, IFNULL(allowReservation, 0), eventFeedback_id, eventFeedbackStartWeeks,
    eventFeedbackRepeatWeeks, eventFeedbackEndMonths, durationMinutes
  FROM (SELECT 1) x
    LEFT JOIN tblItems i ON i.id = id AND i.isTempVersion = 0 AND i.version = (SELECT MAX(v.version) FROM tblItems v WHERE v.id = id AND v.isTempVersion = 0);
END //

-- 1: no such title. A workflow of NULL keeps the title's.
CREATE PROCEDURE sp_ChangeTrainingTitle(IN id CHAR(36), IN contents LONGTEXT, IN target LONGTEXT, IN approach LONGTEXT, IN participants LONGTEXT,
  IN participantCount VARCHAR(400), IN duration VARCHAR(400), IN trainers LONGTEXT, IN test_id CHAR(36), IN department VARCHAR(400),
  IN trainingType_id INT, IN workflow INT, IN calendarColor INT, IN showInCurriculum BOOLEAN, IN isArchived BOOLEAN, IN user_id INT,
  IN invitationMailTemplate_id CHAR(36), IN maxEventDurationDays INT, IN protocolType_id CHAR(36), IN objective LONGTEXT,
  IN notificationMailAddresses VARCHAR(4000), IN protocolType_version INT, IN onlyQualifiedTrainersAllowed BOOLEAN,
  IN isWaitingListAutomaticallyAdvanced BOOLEAN, IN endFeedbackReminderMonths INT, IN allowReservation BOOLEAN, IN eventFeedback_id CHAR(36),
  IN eventFeedbackStartWeeks INT, IN eventFeedbackRepeatWeeks INT, IN eventFeedbackEndMonths INT, IN durationMinutes INT, OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblTrainingTitles t
    LEFT JOIN tblItems i ON i.id = t.id AND i.isTempVersion = 0 AND i.version = (SELECT MAX(v.version) FROM tblItems v WHERE v.id = t.id AND v.isTempVersion = 0)
  SET t.title = IFNULL(i.title, t.title), t.titleForLearners = IFNULL(i.titleForLearners, t.titleForLearners),
    t.educationTime = IFNULL(i.educationTime, t.educationTime), t.contents = contents, t.target = target, t.approach = approach,
    t.participants = participants, t.participantCount = participantCount, t.duration = duration, t.trainers = trainers, t.test_id = test_id,
    t.department = department, t.trainingType_id = trainingType_id, t.workflow = IFNULL(workflow, t.workflow), t.calendarColor = calendarColor,
    t.showInCurriculum = IFNULL(showInCurriculum, 0), t.isArchived = IFNULL(isArchived, 0), t.invitationMailTemplate_id = invitationMailTemplate_id,
    t.maxEventDurationDays = maxEventDurationDays, t.protocolType_id = protocolType_id, t.protocolType_version = protocolType_version,
    t.objective = objective, t.notificationMailAddresses = notificationMailAddresses, t.onlyQualifiedTrainersAllowed = IFNULL(onlyQualifiedTrainersAllowed, 0),
    t.isWaitingListAutomaticallyAdvanced = IFNULL(isWaitingListAutomaticallyAdvanced, 0), t.endFeedbackReminderMonths = endFeedbackReminderMonths,
    t.allowReservation = IFNULL(allowReservation, 0), t.eventFeedback_id = eventFeedback_id, t.eventFeedbackStartWeeks = eventFeedbackStartWeeks,
    t.eventFeedbackRepeatWeeks = eventFeedbackRepeatWeeks, t.eventFeedbackEndMonths = eventFeedbackEndMonths, t.durationMinutes = durationMinutes,
    t.modified = NOW(3), t.modifiedBy_user_id = user_id
  WHERE t.id = id;
  UPDATE tblTrainings e JOIN tblTrainingTitles t ON t.id = e.trainingTitle_id
  SET e.workflow = t.workflow, e.onlyQualifiedTrainersAllowed = t.onlyQualifiedTrainersAllowed
  WHERE t.id = id;
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblTrainingTitles t WHERE t.id = id), 0, 1);
END //

CREATE PROCEDURE sp_GetTrainingContactPersons(IN training_id CHAR(36))
BEGIN
  SELECT c.user_id, fn_UserName(c.user_id) AS fullName, d.phone, IFNULL(d.email, u.email) AS email,
    TRIM(CONCAT_WS(' ', CONCAT_WS(' ', d.streetname, d.streetnumber), CONCAT_WS(' ', d.zipcode, d.town))) AS Address, d.country AS Country
  FROM tblTrainingContactPersons c JOIN tblUsers u ON u.user_id = c.user_id
    LEFT JOIN tblUsersContacts d ON d.user_id = c.user_id AND d.contactType_id = 1
  WHERE c.training_id = training_id
  ORDER BY u.lastname, u.firstname;
END //

-- The event's contact persons become the users of @user_ids (temporary table user_ids).
CREATE PROCEDURE sp_UpdateTrainingContactPersons(IN training_id CHAR(36))
BEGIN
  DELETE c FROM tblTrainingContactPersons c WHERE c.training_id = training_id;
  INSERT IGNORE INTO tblTrainingContactPersons (training_id, user_id) SELECT training_id, l.value FROM user_ids l WHERE l.value IS NOT NULL;
END //

-- Sets the seats of a unit or mandator on the event; a negative count removes them. The event's
-- maxParticipants are all its seats.
CREATE PROCEDURE sp_SetTrainingMandatorAssignedSeats(IN training_id CHAR(36), IN organisationUnit_id CHAR(36), IN seatCount INT)
BEGIN
  DELETE s FROM tblTrainingSeats s WHERE s.training_id = training_id AND s.organisationUnit_id = organisationUnit_id;
  IF seatCount >= 0 THEN
    INSERT INTO tblTrainingSeats (training_id, trainingTitle_id, organisationUnit_id, seatCount)
    SELECT training_id, t.trainingTitle_id, organisationUnit_id, seatCount FROM tblTrainings t WHERE t.id = training_id;
  END IF;
  UPDATE tblTrainings t SET t.maxParticipants = (SELECT SUM(s.seatCount) FROM tblTrainingSeats s WHERE s.training_id = training_id)
  WHERE t.id = training_id;
END //

-- Per booking unit of the event's bookings: the units' users holding seats, the cancelled ones (their
-- seats are released) and those waiting; users of other mandators only where trainings are shared.
CREATE PROCEDURE sp_GetTrainingRegisteredSeatsPerOrgUnits(IN training_id CHAR(36), IN multiMandator BOOLEAN)
BEGIN
  SELECT b.bookingOrganisationUnit_id, u.mandator_id,
    CAST(SUM(fn_TrainingStatusTakesSeat(b.statusCode)) AS INT) AS bookedUserCount,
    CAST(SUM(b.statusCode = 'S60_CANCELLED') AS INT) AS releasedSeatCount,
    CAST(SUM(b.statusCode = 'S27_IS_WAITING') AS INT) AS waitingListCount
  FROM tblTrainingUsers b JOIN tblUsers u ON u.user_id = b.user_id JOIN tblTrainings t ON t.id = b.training_id
  WHERE b.training_id = training_id AND b.deleted = 0 AND (IFNULL(multiMandator, 0) OR u.mandator_id = t.mandator_id)
  GROUP BY b.bookingOrganisationUnit_id, u.mandator_id
  ORDER BY u.mandator_id, b.bookingOrganisationUnit_id;
END //

CREATE PROCEDURE sp_RemoveAssignedUsersToTrainingHotel(IN training_id CHAR(36), IN hotel_id CHAR(36))
BEGIN
  DELETE o FROM tblTrainingUserOvernights o WHERE o.training_id = training_id AND o.hotel_id = hotel_id;
END //

-- Stores the user's stay (isRequired 0: the user needs none, so no nights are kept).
CREATE PROCEDURE sp_SetTrainingHostNightDates(IN training_id CHAR(36), IN user_id INT, IN hotel_id CHAR(36), IN isRequired BOOLEAN,
  IN startDate DATETIME(3), IN endDate DATETIME(3))
BEGIN
  INSERT INTO tblTrainingUserOvernights (training_id, user_id, hotel_id, overnightStartDate, overnightEndDate)
  VALUES (training_id, user_id, hotel_id, IF(isRequired, startDate, NULL), IF(isRequired, endDate, NULL))
  ON DUPLICATE KEY UPDATE hotel_id = VALUES(hotel_id), overnightStartDate = VALUES(overnightStartDate), overnightEndDate = VALUES(overnightEndDate);
END //

CREATE PROCEDURE sp_RemoveTrainingHostNightDates(IN training_id CHAR(36), IN user_id INT)
BEGIN
  DELETE o FROM tblTrainingUserOvernights o WHERE o.training_id = training_id AND o.user_id = user_id;
END //

-- The users holding a seat on the event (of the mandator, where given).
CREATE PROCEDURE sp_GetUsersForTrainingActive(IN mandator_id CHAR(36), IN training_id CHAR(36))
BEGIN
  SELECT b.user_id, u.descUserCn, u.firstname, u.lastname, u.email, u.Language_ID, u.mandator_id, b.statusCode, b.bookingOrganisationUnit_id,
    b.hybridParticipation, b.actionTime
  FROM tblTrainingUsers b JOIN tblUsers u ON u.user_id = b.user_id
  WHERE b.training_id = training_id AND b.deleted = 0 AND fn_TrainingStatusTakesSeat(b.statusCode) AND u.deleted IS NULL
    AND (mandator_id IS NULL OR u.mandator_id = mandator_id)
  ORDER BY u.lastname, u.firstname;
END //

-- The mandators with seats on the events of the title (where mandator_id is not empty, that one only).
CREATE PROCEDURE sp_SelectNeededSeats(IN mandator_id CHAR(36), IN trainingTitle_id CHAR(36))
BEGIN
  SELECT DISTINCT m.id AS mandator_id, m.name
  FROM tblTrainingSeats s JOIN tblMandators m ON m.id = s.organisationUnit_id
  WHERE s.trainingTitle_id = trainingTitle_id AND (mandator_id IS NULL OR mandator_id = '00000000-0000-0000-0000-000000000000' OR m.id = mandator_id)
  ORDER BY m.name;
END //

-- The title's mandators become those of @mandator_ids (temporary table mandator_ids).
CREATE PROCEDURE sp_ApplyMandatorsToTrainingTitle(IN trainingTitle_id CHAR(36))
BEGIN
  DELETE m FROM tblTrainingTitleMandators m WHERE m.trainingTitle_id = trainingTitle_id;
  INSERT IGNORE INTO tblTrainingTitleMandators (trainingTitle_id, mandator_id) SELECT trainingTitle_id, l.value FROM mandator_ids l WHERE l.value IS NOT NULL;
END //

CREATE PROCEDURE sp_GetTrainingEventTagsLike(IN pattern VARCHAR(4000))
BEGIN
  SELECT DISTINCT i.tag FROM tblItems i JOIN tblTrainings t ON t.id = i.id
  WHERE i.isTempVersion = 0 AND i.tag LIKE fn_LikePattern(pattern);
END //

-- The title's subjects become those of @subjectIds (temporary table subjectIds) in their order, as a new
-- version whose number goes back in newMainVersion.
CREATE PROCEDURE sp_UpdateTrainingTitleSubjects(IN trainingTitleId CHAR(36), OUT newMainVersion INT)
BEGIN
  SELECT IFNULL(MAX(s.version), 0) + 1 INTO newMainVersion FROM tblTrainingTitleSubjects s WHERE s.trainingTitle_id = trainingTitleId;
  SET @subjectOrder = 0;
  INSERT IGNORE INTO tblTrainingTitleSubjects (trainingTitle_id, version, subject_id, sortOrder)
  SELECT trainingTitleId, newMainVersion, l.value, (@subjectOrder := @subjectOrder + 1) FROM subjectIds l WHERE l.value IS NOT NULL;
END //

-- The subjects (id, title) of the title's version of subjects (the newest where mainVersion is NULL).
CREATE PROCEDURE sp_GetSubjectsByTrainingTitle(IN trainingTitleId CHAR(36), IN mainVersion INT)
BEGIN
  SELECT s.subject_id AS id, fn_ObjectTitle(s.subject_id) AS title, s.sortOrder
  FROM tblTrainingTitleSubjects s
  WHERE s.trainingTitle_id = trainingTitleId
    AND s.version = IFNULL(mainVersion, (SELECT MAX(x.version) FROM tblTrainingTitleSubjects x WHERE x.trainingTitle_id = trainingTitleId))
  ORDER BY s.sortOrder;
END //

-- Adds the main focuses of @mainFocus_ids (temporary table mainFocus_ids) to the title.
CREATE PROCEDURE sp_ApplyMainFocusesToTrainingTitle(IN trainingTitle_id CHAR(36))
BEGIN
  INSERT IGNORE INTO tblTrainingTitleMainFocuses (trainingTitle_id, version, mainFocus_id)
  SELECT trainingTitle_id, 0, l.value FROM mainFocus_ids l WHERE l.value IS NOT NULL;
END //

CREATE PROCEDURE sp_RemoveMainFocusesFromTrainingTitle(IN trainingTitle_id CHAR(36))
BEGIN
  DELETE f FROM tblTrainingTitleMainFocuses f
  WHERE f.trainingTitle_id = trainingTitle_id AND f.version = 0 AND f.mainFocus_id IN (SELECT l.value FROM mainFocus_ids l);
END //

CREATE PROCEDURE sp_GetTrainingTitleMainFocuses(IN trainingTitle_id CHAR(36))
BEGIN
  SELECT f.mainFocus_id AS id, f.mainFocus_id, fn_ObjectTitle(f.mainFocus_id) AS title
  FROM tblTrainingTitleMainFocuses f WHERE f.trainingTitle_id = trainingTitle_id AND f.version = 0
  ORDER BY title;
END //

-- Keeps the title's current main focuses as its next saved version.
CREATE PROCEDURE sp_UpdateTrainingTitleMainFocusesVersion(IN trainingTitle_id CHAR(36))
BEGIN
  DECLARE nextVersion INT;
  SELECT IFNULL(MAX(f.version), 0) + 1 INTO nextVersion FROM tblTrainingTitleMainFocuses f WHERE f.trainingTitle_id = trainingTitle_id;
  INSERT INTO tblTrainingTitleMainFocuses (trainingTitle_id, version, mainFocus_id)
  SELECT f.trainingTitle_id, nextVersion, f.mainFocus_id FROM tblTrainingTitleMainFocuses f WHERE f.trainingTitle_id = trainingTitle_id AND f.version = 0;
END //

-- The global right (right_global) of the training title's main version, where the user's mandator sees
-- the title: its own, or with trainings shared between mandators one that the title is shared with.
CREATE PROCEDURE sp_GetCurrentTrainingTitleGlobalRight(IN itemId CHAR(36), IN multiMandator INT, IN userMandatorId CHAR(36), IN itemMandatorId CHAR(36))
BEGIN
  SELECT i.id, i.globalRight AS right_global, i.mandator_id
  FROM tblItems i
  WHERE i.id = itemId AND i.isTempVersion = 0 AND i.deleted IS NULL
    AND i.version = (SELECT MAX(v.version) FROM tblItems v WHERE v.id = itemId AND v.isTempVersion = 0)
    AND (itemMandatorId IS NULL OR i.mandator_id = itemMandatorId)
    AND (i.mandator_id = userMandatorId
      OR (IFNULL(multiMandator, 0) AND EXISTS(SELECT 1 FROM tblTrainingTitleMandators m WHERE m.trainingTitle_id = itemId AND m.mandator_id = userMandatorId)));
END //

-- After an item's data changed: its users keep their direct assignments while it is open to learners
-- and not deleted. (IF NOT EXISTS: the items' scripts may hold it.)
CREATE PROCEDURE IF NOT EXISTS sp_UpdateItemUserAssignments(IN item_id CHAR(36), IN current_user_id INT)
BEGIN
  DELETE a FROM tblUserItemAssignments a
  WHERE a.item_id = item_id AND NOT EXISTS(SELECT 1 FROM tblItems i WHERE i.id = item_id AND i.isTempVersion = 0 AND i.deleted IS NULL AND i.isAvailableForLearners = 1);
END //

DELIMITER ;
