-- Training events with their participants, trainers and costs, user and department budgets,
-- the waiting-list advancement and the yearly reset of statuses.

CREATE TABLE tblTrainings (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  trainingTitle_id CHAR(36) NULL,
  title VARCHAR(1000) NULL,
  beginDate DATETIME(3) NULL,
  endDate DATETIME(3) NULL,
  maxParticipants INT NULL,
  isWaitingListAutomaticallyAdvanced BOOLEAN NOT NULL DEFAULT 0
);

-- A user's booking of a training (statusCode S27_IS_WAITING, S30_BOOKED ...); deleted when the user was deleted.
CREATE TABLE tblTrainingUsers (
  id CHAR(36) NOT NULL PRIMARY KEY,
  training_id CHAR(36) NOT NULL,
  user_id INT NOT NULL,
  statusCode VARCHAR(50) NOT NULL,
  actionTime DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  actionBy_user_id INT NULL,
  bookingOrganisationUnit_id CHAR(36) NULL,
  hybridParticipation INT NULL,
  deleted BOOLEAN NOT NULL DEFAULT 0
);

-- Costs of a training event (trainingEventCostType_id: BOTrainingEventCosts.TrainingEventCostType), of a participant where user_id is set.
CREATE TABLE tblTrainingEventCosts (
  id CHAR(36) NOT NULL PRIMARY KEY,
  trainingEvent_id CHAR(36) NOT NULL,
  user_id INT NULL,
  trainingEventCostType_id INT NOT NULL,
  amount DECIMAL(18, 2) NOT NULL
);

CREATE TABLE tblUserBudgets (
  user_id INT NOT NULL,
  year INT NOT NULL,
  amount DECIMAL(18, 2) NOT NULL,
  PRIMARY KEY (user_id, year)
);

CREATE TABLE tblDepartmentBudgets (
  mandator_id CHAR(36) NOT NULL,
  department VARCHAR(200) NOT NULL,
  year INT NOT NULL,
  amount DECIMAL(18, 2) NOT NULL,
  PRIMARY KEY (mandator_id, department, year)
);

-- The mandator's training organizers.
CREATE TABLE tblTrainingOrganizers (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  name VARCHAR(400) NULL,
  email VARCHAR(400) NULL
);

-- The users of a target group, from validFrom until validTo where set.
CREATE TABLE tblTargetGroupUsers (
  targetGroup_id INT NOT NULL,
  user_id INT NOT NULL,
  validFrom DATETIME(3) NULL,
  validTo DATETIME(3) NULL
);

DELIMITER //

-- Sets the cost of a kind of an event (for a participant where user_id is set).
CREATE PROCEDURE sp_SaveTrainingEventCost(IN trainingEvent_id CHAR(36), IN user_id INT, IN trainingEventCostType_id INT, IN amount DECIMAL(18, 2))
BEGIN
  UPDATE tblTrainingEventCosts c SET c.amount = amount
  WHERE c.trainingEvent_id = trainingEvent_id AND c.user_id <=> user_id AND c.trainingEventCostType_id = trainingEventCostType_id;
  IF ROW_COUNT() = 0 THEN
    INSERT INTO tblTrainingEventCosts (id, trainingEvent_id, user_id, trainingEventCostType_id, amount)
    VALUES (UUID(), trainingEvent_id, user_id, trainingEventCostType_id, amount);
  END IF;
END //

-- 1: no such cost.
CREATE PROCEDURE sp_ChangeTrainingEventCostById(IN id CHAR(36), IN amount DECIMAL(18, 2), OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblTrainingEventCosts c SET c.amount = amount WHERE c.id = id;
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblTrainingEventCosts c WHERE c.id = id), 0, 1);
END //

CREATE PROCEDURE sp_DeleteTrainingEventCostPhysical(IN trainingEvent_id CHAR(36), IN user_id INT, IN trainingEventCostType_id INT)
BEGIN
  DELETE c FROM tblTrainingEventCosts c
  WHERE c.trainingEvent_id = trainingEvent_id AND c.user_id <=> user_id AND c.trainingEventCostType_id = trainingEventCostType_id;
END //

CREATE PROCEDURE sp_DeleteTrainingEventCostByIdPhysical(IN id CHAR(36))
BEGIN
  DELETE c FROM tblTrainingEventCosts c WHERE c.id = id;
END //

CREATE PROCEDURE sp_DeleteTrainingEventCostForTrainingEventPhysical(IN trainingEvent_id CHAR(36))
BEGIN
  DELETE c FROM tblTrainingEventCosts c WHERE c.trainingEvent_id = trainingEvent_id;
END //

CREATE PROCEDURE sp_GetTrainingEventCosts(IN trainingEvent_id CHAR(36))
BEGIN
  SELECT c.id, c.trainingEvent_id, c.user_id, fn_UserName(c.user_id) AS userName, c.trainingEventCostType_id, c.amount
  FROM tblTrainingEventCosts c WHERE c.trainingEvent_id = trainingEvent_id
  ORDER BY c.user_id, c.trainingEventCostType_id;
END //

CREATE PROCEDURE sp_SaveUserBudget(IN user_id INT, IN year INT, IN amount DECIMAL(18, 2))
BEGIN
  IF amount IS NULL THEN
    DELETE b FROM tblUserBudgets b WHERE b.user_id = user_id AND b.year = year;
  ELSE
    INSERT INTO tblUserBudgets (user_id, year, amount) VALUES (user_id, year, amount) ON DUPLICATE KEY UPDATE amount = VALUES(amount);
  END IF;
END //

CREATE PROCEDURE sp_GetUserBudget(IN user_id INT)
BEGIN
  SELECT b.user_id, b.year, b.amount FROM tblUserBudgets b WHERE b.user_id = user_id ORDER BY b.year;
END //

CREATE PROCEDURE sp_SaveDepartmentBudget(IN mandator_id CHAR(36), IN department VARCHAR(200), IN year INT, IN amount DECIMAL(18, 2))
BEGIN
  IF amount IS NULL THEN
    DELETE b FROM tblDepartmentBudgets b WHERE b.mandator_id = mandator_id AND b.department = department AND b.year = year;
  ELSE
    INSERT INTO tblDepartmentBudgets (mandator_id, department, year, amount) VALUES (mandator_id, department, year, amount)
    ON DUPLICATE KEY UPDATE amount = VALUES(amount);
  END IF;
END //

CREATE PROCEDURE sp_GetDepartmentBudget(IN mandator_id CHAR(36), IN department VARCHAR(200))
BEGIN
  SELECT b.department, b.year, b.amount FROM tblDepartmentBudgets b
  WHERE b.mandator_id = mandator_id AND b.department = department ORDER BY b.year;
END //

CREATE PROCEDURE sp_GetYearsWithDepartmentBudget(IN mandator_id CHAR(36))
BEGIN
  SELECT DISTINCT b.year FROM tblDepartmentBudgets b WHERE b.mandator_id = mandator_id ORDER BY b.year;
END //

-- The costs of participants in events that begin in a year, per department (the users' division).
CREATE FUNCTION fn_DepartmentCosts(mandator_id CHAR(36), department VARCHAR(200), year INT) RETURNS DECIMAL(18, 2)
READS SQL DATA
BEGIN
  RETURN IFNULL((SELECT SUM(c.amount) FROM tblTrainingEventCosts c JOIN tblUsers u ON u.user_id = c.user_id
    JOIN tblTrainings t ON t.id = c.trainingEvent_id
    WHERE u.mandator_id = mandator_id AND u.division = department AND YEAR(t.beginDate) = year), 0);
END //

-- A page of the departments with a budget (in a year, where given) with what their users' trainings cost;
-- sortOrder 0 by department, 1 by department descending, 2 by year.
CREATE PROCEDURE sp_GetDepartmentsWithBudget(IN mandator_id CHAR(36), IN sortOrder INT, IN cursorPos INT, IN recordsPerPage INT,
  IN year INT, INOUT recordsInDatabase INT)
BEGIN
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(cursorPos, 0), 0);
  DECLARE takeRows INT DEFAULT IFNULL(recordsPerPage, 2147483647);
  SELECT COUNT(*) INTO recordsInDatabase FROM tblDepartmentBudgets b
  WHERE b.mandator_id = mandator_id AND (year IS NULL OR b.year = year);
  SELECT b.department, b.year, b.amount, fn_DepartmentCosts(mandator_id, b.department, b.year) AS costs,
    b.amount - fn_DepartmentCosts(mandator_id, b.department, b.year) AS remaining
  FROM tblDepartmentBudgets b
  WHERE b.mandator_id = mandator_id AND (year IS NULL OR b.year = year)
  ORDER BY CASE WHEN sortOrder = 1 THEN b.department END DESC, CASE WHEN sortOrder = 2 THEN b.year END, b.department, b.year
  LIMIT skipRows, takeRows;
END //

-- A page of the participant costs of events in a time span, for the users of the listed
-- organisation units and target groups (temporary tables orgUnitIds and targetGroupIds; an empty
-- list does not filter); every row carries the number of rows and the sum of all costs.
CREATE PROCEDURE sp_GetTrainingCosts(IN current_user_id INT, IN mandator_id CHAR(36), IN startDate DATETIME(3), IN endDate DATETIME(3),
  IN cursorPos INT, IN recordsPerPage INT, IN childManagersOnly BOOLEAN)
BEGIN
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(cursorPos, 0), 0);
  DECLARE takeRows INT DEFAULT IFNULL(recordsPerPage, 2147483647);
  DECLARE useOrgUnits BOOLEAN DEFAULT EXISTS(SELECT 1 FROM orgUnitIds);
  DECLARE useTargetGroups BOOLEAN DEFAULT EXISTS(SELECT 1 FROM targetGroupIds);
  DROP TEMPORARY TABLE IF EXISTS costList;
  CREATE TEMPORARY TABLE costList AS
    SELECT c.user_id, u.descUserCn, u.firstname, u.lastname, u.division, t.id AS trainingEvent_id, t.title, t.beginDate,
      SUM(c.amount) AS costs
    FROM tblTrainingEventCosts c JOIN tblUsers u ON u.user_id = c.user_id JOIN tblTrainings t ON t.id = c.trainingEvent_id
    WHERE u.mandator_id = mandator_id
      AND (startDate IS NULL OR t.beginDate >= startDate) AND (endDate IS NULL OR t.beginDate <= endDate)
      AND (NOT useOrgUnits OR EXISTS(SELECT 1 FROM tblUserOrganisationUnits o JOIN orgUnitIds l ON l.value = o.organisationUnit_id WHERE o.user_id = u.user_id))
      AND (NOT useTargetGroups OR EXISTS(SELECT 1 FROM tblTargetGroupUsers g JOIN targetGroupIds l ON l.value = g.targetGroup_id WHERE g.user_id = u.user_id))
    GROUP BY c.user_id, u.descUserCn, u.firstname, u.lastname, u.division, t.id, t.title, t.beginDate;
  SELECT l.*, (SELECT COUNT(*) FROM costList) AS recordsInDatabase, (SELECT CAST(IFNULL(SUM(x.costs), 0) AS INT) FROM costList x) AS costSummary
  FROM costList l ORDER BY l.lastname, l.firstname, l.beginDate
  LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE costList;
END //

-- The user's costs per event in a time span, each with the user's budget of the event's year
-- and what is left of it after all that year's costs.
CREATE PROCEDURE sp_StatsGetTrainingCostForUser(IN user_id INT, IN dateRange_start DATETIME(3), IN dateRange_end DATETIME(3))
BEGIN
  SELECT t.id AS trainingEvent_id, t.title, t.beginDate, YEAR(t.beginDate) AS year, SUM(c.amount) AS costs, b.amount AS budget,
    b.amount - (SELECT SUM(y.amount) FROM tblTrainingEventCosts y JOIN tblTrainings yt ON yt.id = y.trainingEvent_id
      WHERE y.user_id = user_id AND YEAR(yt.beginDate) = YEAR(t.beginDate)) AS budgetRemaining
  FROM tblTrainingEventCosts c JOIN tblTrainings t ON t.id = c.trainingEvent_id
    LEFT JOIN tblUserBudgets b ON b.user_id = c.user_id AND b.year = YEAR(t.beginDate)
  WHERE c.user_id = user_id AND (dateRange_start IS NULL OR t.beginDate >= dateRange_start)
    AND (dateRange_end IS NULL OR t.beginDate <= dateRange_end)
  GROUP BY t.id, t.title, t.beginDate, b.amount
  ORDER BY t.beginDate;
END //

-- The trainings that a (deleted) user was booked on, with the status of the booking.
CREATE PROCEDURE sp_GetDeletedUserTrainingStatuses(IN user_id INT, IN mandator_id CHAR(36))
BEGIN
  SELECT b.training_id, t.isWaitingListAutomaticallyAdvanced, b.statusCode, t.trainingTitle_id
  FROM tblTrainingUsers b JOIN tblTrainings t ON t.id = b.training_id
  WHERE b.user_id = user_id AND t.mandator_id = mandator_id;
END //

CREATE PROCEDURE sp_GetTrainingUsersOnWaitList(IN training_id CHAR(36), IN mandator_id CHAR(36))
BEGIN
  SELECT b.user_id, b.statusCode, u.mandator_id, b.bookingOrganisationUnit_id, b.actionTime, IFNULL(b.hybridParticipation, 0) AS hybridParticipation
  FROM tblTrainingUsers b JOIN tblUsers u ON u.user_id = b.user_id
  WHERE b.training_id = training_id AND b.deleted = 0 AND u.deleted IS NULL AND (mandator_id IS NULL OR u.mandator_id = mandator_id)
  ORDER BY b.actionTime;
END //

-- Books a waiting user where the training has a free seat. 1: no free seat; 2: the user is not waiting.
CREATE PROCEDURE sp_SaveWaitingListAdvancement(IN training_id CHAR(36), IN user_id INT, IN mandator_id CHAR(36),
  IN organisationUnit_id CHAR(36), IN hybridParticipation INT, IN actionBy_user_id INT, OUT RETURN_VALUE INT)
proc: BEGIN
  DECLARE seats INT;
  SELECT t.maxParticipants INTO seats FROM tblTrainings t WHERE t.id = training_id;
  IF seats IS NOT NULL AND seats <= (SELECT COUNT(*) FROM tblTrainingUsers b WHERE b.training_id = training_id AND b.deleted = 0
      AND b.statusCode IN ('S30_BOOKED', 'S50_INVITED', 'S55_INVITATION_ACKNOWLEDGED')) THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  UPDATE tblTrainingUsers b SET b.statusCode = 'S30_BOOKED', b.actionTime = NOW(3), b.actionBy_user_id = actionBy_user_id,
    b.bookingOrganisationUnit_id = IFNULL(organisationUnit_id, b.bookingOrganisationUnit_id),
    b.hybridParticipation = IFNULL(hybridParticipation, b.hybridParticipation)
  WHERE b.training_id = training_id AND b.user_id = user_id AND b.deleted = 0 AND b.statusCode = 'S27_IS_WAITING';
  SET RETURN_VALUE = IF(ROW_COUNT() > 0, 0, 2);
END //

-- The latest passed statuses in items whose statuses are reset each year, where something is due
-- on currentDate (today where NULL): notificationType 1 within firstNotificationWeeks before the
-- reset on 1 January, 2 within secondNotificationWeeks, 0 when the reset itself is due.
CREATE PROCEDURE sp_UsersItemsForStatusReset(IN mandator_id CHAR(36), IN firstNotificationWeeks INT, IN secondNotificationWeeks INT,
  IN currentDate DATETIME(3))
BEGIN
  DECLARE today DATETIME(3) DEFAULT IFNULL(currentDate, NOW(3));
  SELECT s.user_id, u.descUserCn, u.firstname, u.lastname, u.email, s.item_id, i.title AS itemTitle, i.itemType_id, s.id AS status_id,
    s.endDate AS statusDate, MAKEDATE(YEAR(s.endDate) + 1, 1) AS resetDate,
    CASE
      WHEN today >= MAKEDATE(YEAR(s.endDate) + 1, 1) THEN 0
      WHEN today >= MAKEDATE(YEAR(s.endDate) + 1, 1) - INTERVAL secondNotificationWeeks WEEK THEN 2
      ELSE 1 END AS notificationType
  FROM tblUserItemStatus s JOIN tblItems i ON i.id = s.item_id JOIN tblUsers u ON u.user_id = s.user_id
  WHERE i.mandator_id = mandator_id AND i.yearlyStatusReset = 1 AND i.deleted IS NULL AND u.deleted IS NULL
    AND s.preDeleted IS NULL AND s.progressState = 4 AND s.endDate IS NOT NULL
    AND NOT EXISTS(SELECT 1 FROM tblUserItemStatus n WHERE n.user_id = s.user_id AND n.item_id = s.item_id
      AND n.preDeleted IS NULL AND n.startDate > s.startDate)
    AND today >= MAKEDATE(YEAR(s.endDate) + 1, 1) - INTERVAL GREATEST(IFNULL(firstNotificationWeeks, 0), IFNULL(secondNotificationWeeks, 0)) WEEK
  ORDER BY s.user_id, i.title;
END //

CREATE PROCEDURE sp_GetOrganizerEmail(IN mandator_id CHAR(36), IN organizer_id CHAR(36))
BEGIN
  SELECT o.email FROM tblTrainingOrganizers o WHERE o.id = organizer_id AND o.mandator_id = mandator_id;
END //

DELIMITER ;
