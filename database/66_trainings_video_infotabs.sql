-- The info tabs of training events, training titles and videos.

-- What the video's info tab shows beside its file.
ALTER TABLE tblVideos ADD COLUMN learningObjective LONGTEXT NULL, ADD COLUMN threSholdPercentage INT NULL, ADD COLUMN durationSeconds INT NOT NULL DEFAULT 0;

DELIMITER //

-- The video data of the version (else the current one) with how far the user has watched it: the score
-- (percent) of the user's latest status in the item, NULL where the user has not started it.
CREATE PROCEDURE sp_GetVideoWithUser(IN item_id CHAR(36), IN version INT, IN user_id INT)
BEGIN
  SELECT v.id, v.mandator_id, v.version, v.folderName, v.fileName, v.learningObjective, v.threSholdPercentage, v.durationSeconds,
    (SELECT CAST(s.score AS DOUBLE) FROM tblUserItemStatus s WHERE s.item_id = v.id AND s.user_id = user_id AND s.preDeleted IS NULL
     ORDER BY s.startDate DESC LIMIT 1) AS currentStatusPercentage
  FROM tblVideos v
  WHERE v.id = item_id AND v.isTempVersion = 0
    AND v.version = IFNULL(version, (SELECT MAX(c.version) FROM tblVideos c WHERE c.id = item_id AND c.isTempVersion = 0));
END //

-- The event's agenda as its date-and-location tab reads it: one row per entry of its agenda days (a day without
-- entries gives one row without duration), each with the event's dates and location, the day's number counted
-- from the event's first day, its start time on the event's first date and whether it takes place; an event
-- without agenda gives one row of its dates and location.
CREATE PROCEDURE sp_GetTrainingAgendaEntriesInfo(IN item_id CHAR(36))
BEGIN
  SELECT t.beginDate AS startDate, t.endDate, t.location, TIMESTAMP(DATE(t.beginDate), d.startTime) AS startTime,
    e.duration, d.orderId - (SELECT MIN(f.orderId) FROM tblTrainingAgendaDays f WHERE f.training_id = t.id) AS dayNumber, d.isActive AS active
  FROM tblTrainings t
    LEFT JOIN tblTrainingAgendaDays d ON d.training_id = t.id
    LEFT JOIN tblTrainingAgendaDayEntries e ON e.agendaDay_id = d.id
  WHERE t.id = item_id
  ORDER BY d.orderId, e.orderId;
END //

-- The published events of a training title as the user sees them (those of other mandators only where trainings
-- are shared; hidePastEvents leaves out the ended ones; module_id keeps those of the module's titles): dates,
-- location, the user's status, free seats and waiting places, deadlines, the education time the user can receive
-- (none where the user's booking gives no credit points), the user's overnight stay and booking expectations.
CREATE PROCEDURE sp_GetTrainingsForTrainingTitle(IN mandator_id CHAR(36), IN multiMandator BOOLEAN, IN trainingTitle_id CHAR(36), IN user_id INT,
  IN hidePastEvents BOOLEAN, IN module_id CHAR(36))
BEGIN
  SELECT t.id, t.id AS trainingId, IFNULL(t.titleForLearners, t.title) AS title, t.beginDate AS startDate, t.endDate,
    IFNULL(t.location, IFNULL(l.titleForLearners, l.title)) AS location,
    fn_GetTrainingStatusCodeForUser(mandator_id, t.id, user_id) AS trainingUserStatus,
    GREATEST(IFNULL(t.maxParticipants, 0) - fn_TrainingBookedUserCount(t.id, NULL), 0) AS freeSeatsCount,
    fn_TrainingWaitingCount(t.id) AS waitListCount,
    IF(t.maxWaitList IS NULL, NULL, GREATEST(t.maxWaitList - fn_TrainingWaitingCount(t.id), 0)) AS freeWaitListCount,
    CAST(NOT EXISTS(SELECT 1 FROM tblTrainingUsers b WHERE b.training_id = t.id AND b.user_id = user_id AND b.deleted = 0 AND b.noCreditpoints = 1) AS INT) AS canReceiveScore,
    NULLIF(IF(t.inheritCreditPoints, tt.educationTime, t.educationTime), 0) AS potentialUserEducationTime,
    t.latestCancellation, t.latestBookingDate,
    EXISTS(SELECT 1 FROM tblTrainingUserOvernights n WHERE n.training_id = t.id) AS hasOvernightInformation,
    o.overnightStartDate, o.overnightEndDate, IF(o.user_id IS NULL, NULL, o.overnightStartDate IS NOT NULL) AS overnightRequired,
    t.expectationMandatory,
    (SELECT a.expectations FROM tblTrainingActions a WHERE a.training_id = t.id AND a.user_id = user_id AND a.expectations IS NOT NULL
      ORDER BY a.actionTime DESC LIMIT 1) AS bookingExpectations
  FROM tblTrainings t
    LEFT JOIN tblTrainingTitles tt ON tt.id = t.trainingTitle_id
    LEFT JOIN tblTrainingLocations l ON l.id = t.trainingLocation_id
    LEFT JOIN tblTrainingUserOvernights o ON o.training_id = t.id AND o.user_id = user_id
  WHERE t.trainingTitle_id = trainingTitle_id AND t.deleted IS NULL AND t.isPublished = 1 AND t.isHiddenFromLearners = 0
    AND (t.mandator_id = mandator_id OR IFNULL(multiMandator, 0))
    AND (NOT IFNULL(hidePastEvents, 0) OR t.endDate >= NOW(3))
    AND (module_id IS NULL OR EXISTS(SELECT 1 FROM tblModuleItems m WHERE m.module_id = module_id AND m.item_id = t.trainingTitle_id))
  ORDER BY t.beginDate;
END //

DELIMITER ;
