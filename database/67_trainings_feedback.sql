-- Training events' feedback, listings and checks: a learner's feedback on an event is a finished
-- session (tblTasTestSessions, testSessionState 4) of the title's feedback test (eventFeedback_id)
-- within the event (training_id). It is due from the event's end plus eventFeedbackStartWeeks
-- until eventFeedbackEndMonths after it (open where not set), from the learners who took part
-- (with requireParticipation those marked present or participated, else also the booked ones).
-- Also: media overbooking at a location, an event's dependencies, simple event lists, a title's
-- user counts and reserved users, main focuses and subjects of titles and events, active
-- participants and feedback sessions for the trainer feedback report.

DELIMITER //

-- Whether a booking status lets the learner give feedback.
CREATE FUNCTION fn_TrainingFeedbackStatus(statusCode VARCHAR(50), requireParticipation BOOLEAN) RETURNS BOOLEAN DETERMINISTIC
BEGIN
  RETURN statusCode IN ('S82_WAS_PRESENT', 'S90_PARTICIPATED')
    OR (NOT IFNULL(requireParticipation, 0) AND statusCode IN ('S30_BOOKED', 'S50_INVITED', 'S55_INVITATION_ACKNOWLEDGED'));
END //

-- The feedbacks a learner gives on an event: one where the event's title has a feedback test.
CREATE FUNCTION fn_TrainingFeedbacksNeeded(training_id CHAR(36)) RETURNS INT READS SQL DATA
BEGIN
  RETURN IF(EXISTS(SELECT 1 FROM tblTrainings t JOIN tblTrainingTitles tt ON tt.id = t.trainingTitle_id
    WHERE t.id = training_id AND tt.eventFeedback_id IS NOT NULL), 1, 0);
END //

-- The feedbacks the learner gave on the event (no more than are needed).
CREATE FUNCTION fn_TrainingFeedbacksDone(training_id CHAR(36), user_id INT) RETURNS INT READS SQL DATA
BEGIN
  RETURN LEAST(fn_TrainingFeedbacksNeeded(training_id), (SELECT COUNT(*) FROM tblTasTestSessions s
    JOIN tblTrainings t ON t.id = s.training_id JOIN tblTrainingTitles tt ON tt.id = t.trainingTitle_id
    WHERE s.training_id = training_id AND s.user_id = user_id AND s.test_id = tt.eventFeedback_id AND s.testSessionState = 4));
END //

-- From when and until when the event's feedback is due.
CREATE FUNCTION fn_TrainingFeedbackFrom(training_id CHAR(36)) RETURNS DATETIME(3) READS SQL DATA
BEGIN
  RETURN (SELECT IFNULL(t.endDate, t.beginDate) + INTERVAL IFNULL(tt.eventFeedbackStartWeeks, 0) WEEK
    FROM tblTrainings t JOIN tblTrainingTitles tt ON tt.id = t.trainingTitle_id WHERE t.id = training_id);
END //

CREATE FUNCTION fn_TrainingFeedbackUntil(training_id CHAR(36)) RETURNS DATETIME(3) READS SQL DATA
BEGIN
  RETURN (SELECT IF(IFNULL(tt.eventFeedbackEndMonths, 0) = 0, NULL, IFNULL(t.endDate, t.beginDate) + INTERVAL tt.eventFeedbackEndMonths MONTH)
    FROM tblTrainings t JOIN tblTrainingTitles tt ON tt.id = t.trainingTitle_id WHERE t.id = training_id);
END //

-- The user's events (of the mandator) whose feedback is due now and not all given.
CREATE PROCEDURE sp_GetUserTrainingsWithOpenFeedback(IN mandator_id CHAR(36), IN user_id INT, IN requireParticipation BOOLEAN)
BEGIN
  SELECT t.id, IFNULL(t.titleForLearners, t.title) AS titleForLearners, t.trainingTitle_id,
    fn_TrainingFeedbackFrom(t.id) AS availableFrom, fn_TrainingFeedbackUntil(t.id) AS availableTo,
    fn_TrainingFeedbacksDone(t.id, b.user_id) AS doneFeedbacks, fn_TrainingFeedbacksNeeded(t.id) AS neededFeedbacks
  FROM tblTrainingUsers b JOIN tblTrainings t ON t.id = b.training_id
  WHERE b.user_id = user_id AND b.deleted = 0 AND t.deleted IS NULL AND t.isCancelled = 0 AND (mandator_id IS NULL OR t.mandator_id = mandator_id)
    AND fn_TrainingFeedbackStatus(b.statusCode, requireParticipation)
    AND fn_TrainingFeedbacksDone(t.id, b.user_id) < fn_TrainingFeedbacksNeeded(t.id)
    AND fn_TrainingFeedbackFrom(t.id) <= NOW(3) AND (fn_TrainingFeedbackUntil(t.id) IS NULL OR fn_TrainingFeedbackUntil(t.id) >= NOW(3))
  ORDER BY availableTo IS NULL, availableTo, t.beginDate;
END //

-- The feedback tiles of the learner: the open feedbacks of sp_GetUserTrainingsWithOpenFeedback with
-- their title and event; ExpirationStatus 1 where the feedback ends within a week, else 0.
CREATE PROCEDURE sp_TileFeedbacks(IN userId INT, IN mandatorId CHAR(36), IN languageId INT, IN recordsPerPage INT,
  IN trainingsRequireParticipationForPoll BOOLEAN, OUT recordsInDatabase INT)
BEGIN
  DECLARE takeRows INT DEFAULT IFNULL(recordsPerPage, 2147483647);
  DROP TEMPORARY TABLE IF EXISTS openFeedbacks;
  CREATE TEMPORARY TABLE openFeedbacks AS
    SELECT t.id AS TrainingId, t.trainingTitle_id AS TrainingTitleId, IFNULL(tt.titleForLearners, tt.title) AS TrainingTitleName,
      IFNULL(t.titleForLearners, t.title) AS TrainingTitle, t.id AS TrainingEventId, t.title AS TrainingEventTitle,
      CAST(NULL AS INT) AS TrainingEventLevel, fn_TrainingFeedbacksNeeded(t.id) AS NeededFeedbacks,
      fn_TrainingFeedbacksDone(t.id, b.user_id) AS SubmittedFeedbacks,
      fn_TrainingFeedbackFrom(t.id) AS ExpirationFromDate, fn_TrainingFeedbackUntil(t.id) AS ExpirationDate,
      t.beginDate AS MinDate, t.endDate AS MaxDate
    FROM tblTrainingUsers b JOIN tblTrainings t ON t.id = b.training_id JOIN tblTrainingTitles tt ON tt.id = t.trainingTitle_id
    WHERE b.user_id = userId AND b.deleted = 0 AND t.deleted IS NULL AND t.isCancelled = 0 AND (mandatorId IS NULL OR t.mandator_id = mandatorId)
      AND fn_TrainingFeedbackStatus(b.statusCode, trainingsRequireParticipationForPoll)
      AND fn_TrainingFeedbacksDone(t.id, b.user_id) < fn_TrainingFeedbacksNeeded(t.id)
      AND fn_TrainingFeedbackFrom(t.id) <= NOW(3) AND (fn_TrainingFeedbackUntil(t.id) IS NULL OR fn_TrainingFeedbackUntil(t.id) >= NOW(3));
  SELECT COUNT(*) INTO recordsInDatabase FROM openFeedbacks;
  SELECT f.TrainingId, f.TrainingTitleId, f.TrainingTitleName, CONCAT(f.SubmittedFeedbacks, ' / ', f.NeededFeedbacks) AS ProgressDescription,
    f.TrainingTitle, f.TrainingEventId, f.TrainingEventTitle, f.TrainingEventLevel, f.NeededFeedbacks, f.SubmittedFeedbacks,
    CAST(IF(f.ExpirationDate IS NOT NULL AND f.ExpirationDate < NOW(3) + INTERVAL 7 DAY, 1, 0) AS INT) AS ExpirationStatus,
    f.ExpirationDate, f.ExpirationFromDate, f.MinDate, f.MaxDate
  FROM openFeedbacks f
  ORDER BY f.ExpirationDate IS NULL, f.ExpirationDate, f.MinDate
  LIMIT takeRows;
  DROP TEMPORARY TABLE openFeedbacks;
END //

-- Feedback statistics per event of the mandator's title (or of one event): the learners whose
-- feedback is asked (by TrainingsRequireParticipationForPoll of the mandator, else of the mandator
-- `default`, as Mandator.GetSetting reads it; of the units of orgUnitIds and target groups of
-- targetGroupIds where listed), the feedbacks needed and given. Events from startDate until endDate where given.
CREATE PROCEDURE sp_GetTrainingFeedbackStatsOfEvents(IN mandatorId CHAR(36), IN trainingTitleId CHAR(36), IN trainingEventId CHAR(36),
  IN startDate DATETIME(3), IN endDate DATETIME(3))
BEGIN
  DECLARE useOrgUnits BOOLEAN DEFAULT EXISTS(SELECT 1 FROM orgUnitIds);
  DECLARE useTargetGroups BOOLEAN DEFAULT EXISTS(SELECT 1 FROM targetGroupIds);
  DECLARE requireParticipation BOOLEAN DEFAULT IFNULL((SELECT s.value IN ('1', 'true', 'True') FROM tblMandatorSettings s JOIN tblMandators d ON d.id = s.mandator_id
    WHERE (s.mandator_id = mandatorId OR d.name = 'default') AND s.codekey = 'TrainingsRequireParticipationForPoll' AND s.value <> ''
    ORDER BY s.mandator_id = mandatorId DESC LIMIT 1), 0);
  SELECT t.id AS training_id, t.title, t.beginDate AS startDate, t.endDate, t.trainingTitle_id,
    CAST(COUNT(b.user_id) AS INT) AS participantCount,
    CAST(IFNULL(SUM(IF(b.user_id IS NULL, 0, fn_TrainingFeedbacksNeeded(t.id))), 0) AS INT) AS neededFeedbacks,
    CAST(IFNULL(SUM(fn_TrainingFeedbacksDone(t.id, b.user_id)), 0) AS INT) AS submittedFeedbacks,
    CAST(IFNULL(SUM(IF(b.user_id IS NULL, 0, fn_TrainingFeedbacksNeeded(t.id) - fn_TrainingFeedbacksDone(t.id, b.user_id))), 0) AS INT) AS openFeedbacks
  FROM tblTrainings t
    LEFT JOIN tblTrainingUsers b ON b.training_id = t.id AND b.deleted = 0 AND fn_TrainingFeedbackStatus(b.statusCode, requireParticipation)
      AND (NOT useOrgUnits OR EXISTS(SELECT 1 FROM tblUserOrganisationUnits o JOIN orgUnitIds l ON l.value = o.organisationUnit_id WHERE o.user_id = b.user_id))
      AND (NOT useTargetGroups OR EXISTS(SELECT 1 FROM tblTargetGroupUsers g JOIN targetGroupIds l ON l.value = g.targetGroup_id WHERE g.user_id = b.user_id))
  WHERE t.mandator_id = mandatorId AND t.deleted IS NULL
    AND (trainingTitleId IS NULL OR t.trainingTitle_id = trainingTitleId) AND (trainingEventId IS NULL OR t.id = trainingEventId)
    AND (startDate IS NULL OR t.beginDate >= startDate) AND (endDate IS NULL OR t.beginDate <= endDate)
  GROUP BY t.id, t.title, t.beginDate, t.endDate, t.trainingTitle_id
  ORDER BY t.beginDate;
END //

CREATE PROCEDURE sp_GetTrainingTitleFeedbackStats(IN mandatorId CHAR(36), IN trainingTitleId CHAR(36), IN startDate DATETIME(3), IN endDate DATETIME(3))
BEGIN
  CALL sp_GetTrainingFeedbackStatsOfEvents(mandatorId, trainingTitleId, NULL, startDate, endDate);
END //

CREATE PROCEDURE sp_GetTrainingEventFeedbackStats(IN mandatorId CHAR(36), IN trainingEventId CHAR(36), IN startDate DATETIME(3), IN endDate DATETIME(3))
BEGIN
  CALL sp_GetTrainingFeedbackStatsOfEvents(mandatorId, NULL, trainingEventId, startDate, endDate);
END //

-- The mandator's training titles on whose events feedback was given.
CREATE PROCEDURE sp_GetTrainingTitlesWithFeedback(IN mandator_id CHAR(36))
BEGIN
  SELECT tt.id, tt.title FROM tblTrainingTitles tt
  WHERE tt.mandator_id = mandator_id AND EXISTS(SELECT 1 FROM tblTrainings t JOIN tblTasTestSessions s ON s.training_id = t.id
    WHERE t.trainingTitle_id = tt.id AND s.testSessionState = 4)
  ORDER BY tt.title;
END //

-- The mandator's events (beginning from `from` until `to` where given) on which feedback was given.
CREATE PROCEDURE sp_GetTrainingEventsWithFeedback(IN mandator_id CHAR(36), IN `from` DATETIME(3), IN `to` DATETIME(3))
BEGIN
  SELECT t.id, t.title, t.beginDate AS startDate, t.endDate FROM tblTrainings t
  WHERE t.mandator_id = mandator_id AND t.deleted IS NULL AND (`from` IS NULL OR t.beginDate >= `from`) AND (`to` IS NULL OR t.beginDate <= `to`)
    AND EXISTS(SELECT 1 FROM tblTasTestSessions s WHERE s.training_id = t.id AND s.testSessionState = 4)
  ORDER BY t.beginDate, t.title;
END //

-- Whether an event matches the trainer feedback report's filters (Guid.Empty or NULL: any): the
-- mandator, the event, the title, a trainer of the event, events beginning from fromDate until toDate.
CREATE FUNCTION fn_TrainingMatchesReport(training_id CHAR(36), mandator_id CHAR(36), filterTraining CHAR(36), filterTitle CHAR(36),
  filterTrainer CHAR(36), fromDate DATETIME(3), toDate DATETIME(3)) RETURNS BOOLEAN READS SQL DATA
BEGIN
  RETURN EXISTS(SELECT 1 FROM tblTrainings t WHERE t.id = training_id AND t.deleted IS NULL
    AND (mandator_id IS NULL OR t.mandator_id = mandator_id)
    AND (IFNULL(filterTraining, '00000000-0000-0000-0000-000000000000') = '00000000-0000-0000-0000-000000000000' OR t.id = filterTraining)
    AND (IFNULL(filterTitle, '00000000-0000-0000-0000-000000000000') = '00000000-0000-0000-0000-000000000000' OR t.trainingTitle_id = filterTitle)
    AND (IFNULL(filterTrainer, '00000000-0000-0000-0000-000000000000') = '00000000-0000-0000-0000-000000000000'
      OR EXISTS(SELECT 1 FROM tblTrainingsTrainers tt WHERE tt.training_id = t.id AND tt.trainer_id = filterTrainer))
    AND (fromDate IS NULL OR t.beginDate >= fromDate) AND (toDate IS NULL OR t.beginDate <= toDate));
END //

-- The learners holding a seat on the events the filters give (of the department, the users' division, where given).
CREATE PROCEDURE sp_GetTrainingActiveParticipants(IN current_user_id INT, IN mandator_id CHAR(36), IN training_id CHAR(36), IN trainingTitle_id CHAR(36),
  IN trainer_id CHAR(36), IN department VARCHAR(200), IN fromDate DATETIME(3), IN toDate DATETIME(3))
BEGIN
  SELECT b.user_id, b.training_id, u.descUserCn, u.firstname, u.lastname, u.division, b.statusCode
  FROM tblTrainingUsers b JOIN tblUsers u ON u.user_id = b.user_id
  WHERE b.deleted = 0 AND fn_TrainingStatusTakesSeat(b.statusCode) AND u.deleted IS NULL
    AND (IFNULL(department, '') = '' OR u.division = department)
    AND fn_TrainingMatchesReport(b.training_id, mandator_id, training_id, trainingTitle_id, trainer_id, fromDate, toDate)
  ORDER BY u.lastname, u.firstname, b.training_id;
END //

-- The finished feedback sessions on the events the filters give, one row a session; with a trainer,
-- those on that trainer or on the event as a whole.
CREATE PROCEDURE sp_GetTrainingFeedbackSessions(IN mandator_id CHAR(36), IN training_id CHAR(36), IN trainingTitle_id CHAR(36),
  IN trainer_id CHAR(36), IN department VARCHAR(200), IN fromDate DATETIME(3), IN toDate DATETIME(3))
BEGIN
  SELECT s.id, s.test_id, s.user_id, s.training_id, s.trainer_id, s.endDate
  FROM tblTasTestSessions s JOIN tblUsers u ON u.user_id = s.user_id
  WHERE s.testSessionState = 4 AND s.training_id IS NOT NULL
    AND (IFNULL(department, '') = '' OR u.division = department)
    AND (IFNULL(trainer_id, '00000000-0000-0000-0000-000000000000') = '00000000-0000-0000-0000-000000000000' OR s.trainer_id IS NULL OR s.trainer_id = trainer_id)
    AND fn_TrainingMatchesReport(s.training_id, mandator_id, training_id, trainingTitle_id, trainer_id, fromDate, toDate)
  ORDER BY s.test_id, s.user_id, s.endDate;
END //

-- Per medium of the location: what the location holds (sumLocationMedia) and what the other events
-- at the same time (buffers included) have booked of it (sumMedia); training_id is left out.
CREATE PROCEDURE sp_CheckLocationMediaOverbooking(IN location_id CHAR(36), IN startDate DATETIME(3), IN endDate DATETIME(3), IN training_id CHAR(36))
BEGIN
  SELECT m.id, m.title, m.quantity AS sumLocationMedia,
    CAST(IFNULL((SELECT SUM(im.quantity) FROM tblItemMedia im JOIN tblTrainings o ON o.id = im.item_id
      WHERE im.media_id = m.id AND o.id <> IFNULL(training_id, '') AND o.deleted IS NULL AND o.isCancelled = 0
        AND o.beginDate - INTERVAL o.bufferBefore MINUTE < endDate AND startDate < o.endDate + INTERVAL o.bufferAfter MINUTE), 0) AS INT) AS sumMedia
  FROM tblTrainingLocationMedia m
  WHERE m.trainingLocation_id = location_id
  ORDER BY m.title;
END //

-- What hangs on an event: its bookings by status, feedback and test sessions, booked rooms and media, costs.
CREATE PROCEDURE sp_GetTrainingEventDependencies(IN training_id CHAR(36), IN version INT)
BEGIN
  SELECT t.id AS training_id, t.title,
    (SELECT COUNT(*) FROM tblTrainingUsers b WHERE b.training_id = t.id AND b.deleted = 0 AND fn_TrainingStatusTakesSeat(b.statusCode)) AS bookedUserCount,
    (SELECT COUNT(*) FROM tblTrainingUsers b WHERE b.training_id = t.id AND b.deleted = 0 AND b.statusCode = 'S27_IS_WAITING') AS waitingUserCount,
    (SELECT COUNT(*) FROM tblTrainingUsers b WHERE b.training_id = t.id AND b.deleted = 0 AND b.statusCode = 'S60_CANCELLED') AS cancelledUserCount,
    (SELECT COUNT(*) FROM tblTasTestSessions s WHERE s.training_id = t.id) AS testSessionCount,
    (SELECT COUNT(*) FROM tblTrainingRoomBookings r WHERE r.training_id = t.id) AS roomBookingCount,
    (SELECT COUNT(*) FROM tblItemMedia im WHERE im.item_id = t.id) AS mediaCount,
    (SELECT COUNT(*) FROM tblTrainingEventCosts c WHERE c.trainingEvent_id = t.id) AS costCount
  FROM tblTrainings t WHERE t.id = training_id;
END //

-- The events that the user may see in the admin's lists under the filters: the mandator's (and, with
-- multiMandator, those of titles shared with it), of the workflow (0: any), whose title or tag holds
-- searchText, of the tag, title and location, whose item gives rights to the units of
-- organisation_unit_ids (with includeSubUnits also below them) and is offered to the target groups
-- of targetGroup_ids (where listed), published or not, cancelled, closed, archived, micro or virtual
-- where asked, and running from fromDate until untilDate.
CREATE PROCEDURE sp_SelectEventsSimple(IN mandator_id CHAR(36), IN multiMandator BOOLEAN, IN user_id INT, IN workflow INT, IN searchText VARCHAR(4000),
  IN tag VARCHAR(400), IN trainingTitle_id CHAR(36), IN trainingLocation_id CHAR(36), IN includeSubUnits BOOLEAN,
  IN seeAllTrainingsWithLimitedView BOOLEAN, IN onlyPublished BOOLEAN, IN onlyNotPublished BOOLEAN, IN onlyCancelled BOOLEAN, IN onlyClosed BOOLEAN,
  IN onlyArchived BOOLEAN, IN onlyMicroTrainings BOOLEAN, IN onlyVirtual BOOLEAN, IN fromDate DATETIME(3), IN untilDate DATETIME(3))
BEGIN
  DECLARE useUnits BOOLEAN DEFAULT EXISTS(SELECT 1 FROM organisationUnit_ids);
  DECLARE useTargetGroups BOOLEAN DEFAULT EXISTS(SELECT 1 FROM targetGroup_ids);
  DROP TEMPORARY TABLE IF EXISTS selectedUnits;
  CREATE TEMPORARY TABLE selectedUnits (id CHAR(36) PRIMARY KEY);
  INSERT IGNORE INTO selectedUnits
    WITH RECURSIVE units AS (
      SELECT l.value AS id, 0 AS depth FROM organisationUnit_ids l WHERE l.value IS NOT NULL
      UNION ALL SELECT o.id, u.depth + 1 FROM tblOrganisationUnits o JOIN units u ON o.parent_id = u.id WHERE IFNULL(includeSubUnits, 0) AND u.depth < 50)
    SELECT id FROM units;
  SELECT t.id, t.title, t.titleForLearners, t.beginDate AS startDate, t.endDate, t.trainingTitle_id, tt.title AS trainingTitle, t.mandator_id,
    t.trainingLocation_id, t.location, t.workflow, t.isPublished, t.isCancelled, t.isClosed, t.isArchived, t.isMicroTraining, t.isVirtual,
    (SELECT i.tag FROM tblItems i WHERE i.id = t.id AND i.isTempVersion = 0 ORDER BY i.version DESC LIMIT 1) AS tag,
    fn_TrainingBookedUserCount(t.id, NULL) AS bookedUserCount, t.maxParticipants
  FROM tblTrainings t LEFT JOIN tblTrainingTitles tt ON tt.id = t.trainingTitle_id
  WHERE t.deleted IS NULL
    AND (t.mandator_id = mandator_id OR (IFNULL(multiMandator, 0)
      AND EXISTS(SELECT 1 FROM tblTrainingTitleMandators tm WHERE tm.trainingTitle_id = t.trainingTitle_id AND tm.mandator_id = mandator_id)))
    AND (IFNULL(workflow, 0) <= 0 OR t.workflow = workflow)
    AND (IFNULL(searchText, '') = '' OR t.title LIKE fn_LikePattern(searchText) OR tt.title LIKE fn_LikePattern(searchText)
      OR EXISTS(SELECT 1 FROM tblItems i WHERE i.id = t.id AND i.tag LIKE fn_LikePattern(searchText)))
    AND (IFNULL(tag, '') = '' OR EXISTS(SELECT 1 FROM tblItems i WHERE i.id = t.id AND i.isTempVersion = 0 AND i.tag = tag))
    AND (trainingTitle_id IS NULL OR t.trainingTitle_id = trainingTitle_id)
    AND (trainingLocation_id IS NULL OR t.trainingLocation_id = trainingLocation_id)
    AND (NOT useUnits OR EXISTS(SELECT 1 FROM tblItemsOUPermissions p JOIN selectedUnits s ON s.id = p.organisationUnit_id
      WHERE p.item_id = t.id AND p.isTempVersion = 0))
    AND (NOT useTargetGroups OR EXISTS(SELECT 1 FROM tblItemEduCatalogTargetGroups g JOIN targetGroup_ids l ON l.value = g.targetGroup_id
      WHERE g.item_id IN (t.id, t.trainingTitle_id)))
    AND (NOT IFNULL(onlyPublished, 0) OR t.isPublished = 1) AND (NOT IFNULL(onlyNotPublished, 0) OR t.isPublished = 0)
    AND (NOT IFNULL(onlyCancelled, 0) OR t.isCancelled = 1) AND (NOT IFNULL(onlyClosed, 0) OR t.isClosed = 1)
    AND (NOT IFNULL(onlyArchived, 0) OR t.isArchived = 1) AND (NOT IFNULL(onlyMicroTrainings, 0) OR t.isMicroTraining = 1)
    AND (NOT IFNULL(onlyVirtual, 0) OR t.isVirtual = 1)
    AND (fromDate IS NULL OR IFNULL(t.endDate, t.beginDate) >= fromDate) AND (untilDate IS NULL OR t.beginDate <= untilDate)
  ORDER BY t.beginDate, t.title;
  DROP TEMPORARY TABLE selectedUnits;
END //

-- The users on the title's events (beginning from eventsFromDate until eventsUntilDate where given), of
-- the units of orgUnitIds and target groups of targetGroupIds where listed: all of them and by status.
CREATE PROCEDURE sp_GetUserCountForTrainingTitle(IN current_user_id INT, IN trainingTitle_id CHAR(36), IN eventsFromDate DATETIME(3),
  IN eventsUntilDate DATETIME(3), IN childManagersOnly BOOLEAN)
BEGIN
  DECLARE useOrgUnits BOOLEAN DEFAULT EXISTS(SELECT 1 FROM orgUnitIds);
  DECLARE useTargetGroups BOOLEAN DEFAULT EXISTS(SELECT 1 FROM targetGroupIds);
  SELECT COUNT(DISTINCT b.user_id) AS userCount,
    COUNT(DISTINCT IF(fn_TrainingStatusTakesSeat(b.statusCode), b.user_id, NULL)) AS bookedUserCount,
    COUNT(DISTINCT IF(b.statusCode = 'S27_IS_WAITING', b.user_id, NULL)) AS waitingUserCount,
    COUNT(DISTINCT IF(b.statusCode IN ('S82_WAS_PRESENT', 'S85_PARTICIPATED_NO_POLLS', 'S90_PARTICIPATED'), b.user_id, NULL)) AS participatedUserCount,
    COUNT(DISTINCT IF(b.statusCode = 'S60_CANCELLED', b.user_id, NULL)) AS cancelledUserCount,
    (SELECT COUNT(*) FROM tblTrainings e WHERE e.trainingTitle_id = trainingTitle_id AND e.deleted IS NULL
      AND (eventsFromDate IS NULL OR e.beginDate >= eventsFromDate) AND (eventsUntilDate IS NULL OR e.beginDate <= eventsUntilDate)) AS eventCount
  FROM tblTrainings t JOIN tblTrainingUsers b ON b.training_id = t.id AND b.deleted = 0 JOIN tblUsers u ON u.user_id = b.user_id AND u.deleted IS NULL
  WHERE t.trainingTitle_id = trainingTitle_id AND t.deleted IS NULL
    AND (eventsFromDate IS NULL OR t.beginDate >= eventsFromDate) AND (eventsUntilDate IS NULL OR t.beginDate <= eventsUntilDate)
    AND (NOT useOrgUnits OR EXISTS(SELECT 1 FROM tblUserOrganisationUnits o JOIN orgUnitIds l ON l.value = o.organisationUnit_id WHERE o.user_id = b.user_id))
    AND (NOT useTargetGroups OR EXISTS(SELECT 1 FROM tblTargetGroupUsers g JOIN targetGroupIds l ON l.value = g.targetGroup_id WHERE g.user_id = b.user_id));
END //

-- The users who reserved a place on the titles of trainingTitle_ids, with the title's events that can
-- be booked now (published, not begun, closed or cancelled), one row a user and event.
CREATE PROCEDURE sp_GetUsersForTrainingTitleReservedUserNotifications()
BEGIN
  SELECT r.trainingTitle_id, tt.title AS trainingTitle, r.user_id, u.descUserCn, u.firstname, u.lastname, u.email, u.Language_ID, u.mandator_id,
    t.id AS training_id, IFNULL(t.titleForLearners, t.title) AS trainingTitleForLearners, t.beginDate AS startDate, t.endDate, t.location
  FROM tblTrainingTitleUserReservations r JOIN tblTrainingTitles tt ON tt.id = r.trainingTitle_id
    JOIN tblUsers u ON u.user_id = r.user_id AND u.deleted IS NULL
    JOIN tblTrainings t ON t.trainingTitle_id = r.trainingTitle_id AND t.deleted IS NULL AND t.isPublished = 1 AND t.isCancelled = 0
      AND t.isClosed = 0 AND (t.beginDate IS NULL OR t.beginDate > NOW(3))
  WHERE r.trainingTitle_id IN (SELECT l.value FROM trainingTitle_ids l)
  ORDER BY r.trainingTitle_id, u.lastname, u.firstname, t.beginDate;
END //

-- The main focuses of the title's events, with how many events have each.
CREATE PROCEDURE sp_GetMainFocusesAssigned2Trainings(IN trainingTitle_id CHAR(36))
BEGIN
  SELECT t.mainFocus_id AS id, t.mainFocus_id, fn_ObjectTitle(t.mainFocus_id) AS title, COUNT(*) AS trainingCount
  FROM tblTrainings t WHERE t.trainingTitle_id = trainingTitle_id AND t.deleted IS NULL AND t.mainFocus_id IS NOT NULL
  GROUP BY t.mainFocus_id ORDER BY title;
END //

-- The main focuses that training titles have, with how many titles have each.
CREATE PROCEDURE sp_GetMainFocusesAssigned2TrainingTitles()
BEGIN
  SELECT f.mainFocus_id AS id, f.mainFocus_id, fn_ObjectTitle(f.mainFocus_id) AS title, COUNT(DISTINCT f.trainingTitle_id) AS trainingTitleCount
  FROM tblTrainingTitleMainFocuses f WHERE f.version = 0
  GROUP BY f.mainFocus_id ORDER BY title;
END //

-- The subjects planned in the agendas of the title's events, each with those events' titles.
CREATE PROCEDURE sp_GetSubjectsAssignedToTrainingTitleEvents(IN trainingTitleId CHAR(36))
BEGIN
  SELECT e.topic_id AS subject_id, fn_ObjectTitle(e.topic_id) AS title,
    GROUP_CONCAT(DISTINCT t.title ORDER BY t.title SEPARATOR ', ') AS trainingEvents
  FROM tblTrainings t JOIN tblTrainingAgendaDays d ON d.training_id = t.id JOIN tblTrainingAgendaDayEntries e ON e.agendaDay_id = d.id
  WHERE t.trainingTitle_id = trainingTitleId AND t.deleted IS NULL AND e.topic_id IS NOT NULL
  GROUP BY e.topic_id ORDER BY title;
END //

-- The info of a training event as its info page shows it: the event's data, its title's, its place,
-- seats and the user's status where a user is given.
CREATE PROCEDURE sp_GetItemInfoTraining(IN trainingId CHAR(36), IN trainingMainVersion INT, IN userId INT)
BEGIN
  SELECT t.id, t.title, IFNULL(t.titleForLearners, t.title) AS titleForLearners, t.trainingTitle_id, tt.title AS trainingTitle,
    t.beginDate AS startDate, t.endDate, t.location, IFNULL(l.titleForLearners, l.title) AS trainingLocationTitle,
    t.latestBookingDate, t.latestCancellation, t.courseunits, t.contents, t.target, t.trainerInfo, t.hintsForParticipants,
    t.isVirtual, t.isMsTeams, t.isHybrid, t.isCancelled, t.isClosed, t.maxParticipants AS seatCount,
    fn_TrainingBookedUserCount(t.id, NULL) AS bookedUserCount,
    CAST(GREATEST(IFNULL(t.maxParticipants, 0) - fn_TrainingBookedUserCount(t.id, NULL), 0) AS INT) AS freeSeats,
    fn_GetTrainingFreeWaitlistSeats(t.mandator_id, t.id) AS freeWaitListSeats,
    IF(userId IS NULL, NULL, fn_GetTrainingStatusCodeForUser(t.mandator_id, t.id, userId)) AS trainingStatusCode
  FROM tblTrainings t LEFT JOIN tblTrainingTitles tt ON tt.id = t.trainingTitle_id LEFT JOIN tblTrainingLocations l ON l.id = t.trainingLocation_id
  WHERE t.id = trainingId AND t.deleted IS NULL;
END //

DELIMITER ;
