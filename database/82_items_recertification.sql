-- Recertification of items (tiles, gauge, exclusion of target groups) and the expiry and assignment jobs
-- (BOExpiredItems). A user's pass of an item with a certification span (tblItems.overrideSpanMonths > 0) is in one
-- expiration state: 1 valid, 2 in the alert period (overrideAlertSpanMonths before expiry), 3 in the final alert
-- period (override2ndAlertSpanWeeks before), 4 expired, or the caller's nowReadyForScore (6) when the user may score
-- it anew before any alert. A user of a target group excluded from the item's recertification has none.
-- tblUserItemCertifications is the quick view of each user's certification of an item (first and last pass, the
-- current period and when it is due), kept by sp_JobUpdateUserItemCertificationPeriod; the due date is
-- periodStart + overrideSpanMonths, for certificationType 2 (CalendarYearly) 1 January certYearlyInterval (1) years
-- after the period's year, for 3 (CalendarYearlyStartupDate) 1 January of the next year of the interval counted
-- from certYearlyStartYear.

CREATE TABLE tblUserItemCertifications (
  id CHAR(36) NOT NULL PRIMARY KEY,
  user_id INT NOT NULL,
  item_id CHAR(36) NOT NULL,
  firstPassedDate DATETIME(3) NULL,
  lastPassedDate DATETIME(3) NULL,
  periodStart DATE NULL,
  isInitialPeriod BOOLEAN NOT NULL DEFAULT 1,
  firstCalendarYearRecertificationDate DATETIME(3) NULL,
  scheduledRecertificationDate DATETIME(3) NULL,
  modified DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  UNIQUE KEY (user_id, item_id)
);

-- The certification periods set for a user's item (periodActionType: CertificationPeriodActionType).
CREATE TABLE tblUserItemCertificationPeriods (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  user_id INT NOT NULL,
  item_id CHAR(36) NOT NULL,
  periodStart DATE NOT NULL,
  isInitialPeriod BOOLEAN NOT NULL DEFAULT 0,
  periodActionType INT NULL,
  createdUser_id INT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

-- Every pass of a certification item, with when it was due and when it expired.
CREATE TABLE tblUserItemCertificationHistory (
  user_id INT NOT NULL,
  item_id CHAR(36) NOT NULL,
  passedDate DATETIME(3) NOT NULL,
  dueDate DATETIME(3) NULL,
  expiredDate DATETIME(3) NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  PRIMARY KEY (user_id, item_id, passedDate)
);

-- Assignments by target group: the users of the target groups a curriculum (tblEduOfferTargetGroups) is assigned to
-- get it; the assignment job queues them here, then adds them to tblUserItemAssignments (byTargetGroup 1) and takes
-- away those it added that are no longer queued.
CREATE TABLE tblUserItemAssignmentQueue (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  user_id INT NOT NULL,
  item_id CHAR(36) NOT NULL
);

ALTER TABLE tblUserItemAssignments ADD COLUMN byTargetGroup BOOLEAN NOT NULL DEFAULT 0;

-- Per item: its assigned users, those of them who passed it and the share in percent.
CREATE TABLE tblStatsLearningStatusQuota (
  mandator_id CHAR(36) NOT NULL,
  item_id CHAR(36) NOT NULL PRIMARY KEY,
  assignedUsers INT NOT NULL,
  passedUsers INT NOT NULL,
  quota DECIMAL(5,2) NOT NULL,
  calculated DATETIME(3) NOT NULL
);

DELIMITER //

-- When a certification period that starts on periodStart is due (see above); NULL for an item without certification.
CREATE FUNCTION fn_CertificationDueDate(certificationType INT, spanMonths INT, yearlyInterval INT, startYear INT, periodStart DATETIME(3))
RETURNS DATETIME(3) DETERMINISTIC
BEGIN
  DECLARE n INT DEFAULT GREATEST(IFNULL(yearlyInterval, 1), 1);
  DECLARE y INT DEFAULT YEAR(periodStart);
  RETURN CASE
    WHEN periodStart IS NULL THEN NULL
    WHEN certificationType = 2 THEN MAKEDATE(y + n, 1)
    WHEN certificationType = 3 THEN MAKEDATE(y + n - MOD(MOD(y - IFNULL(startYear, y), n) + n, n), 1)
    WHEN IFNULL(spanMonths, 0) <= 0 THEN NULL
    ELSE DATE(periodStart) + INTERVAL spanMonths MONTH END;
END //

-- The expiration state (see above) of the recertification passes of the mandator's users (of user_id when given) in
-- items of the certification types in certificationTypes (when a table of that name exists, else all) and the item
-- type (0 and 98: all), into the temporary table userItemStates.
CREATE PROCEDURE sp_UserItemStates(IN p_mandator_id CHAR(36), IN p_user_id INT, IN p_itemType INT, IN p_nowReadyForScore INT, IN p_byCertificationType BOOLEAN)
BEGIN
  CALL sp_UserItemPasses(NULL, NULL, p_user_id);
  DROP TEMPORARY TABLE IF EXISTS userItemStates;
  CREATE TEMPORARY TABLE userItemStates (user_id INT, item_id CHAR(36), itemType INT, title VARCHAR(400), passedDate DATETIME(3),
    expirationDate DATETIME(3), expiredDate DATETIME(3), expirationState INT, PRIMARY KEY (user_id, item_id));
  INSERT INTO userItemStates
  SELECT p.user_id, p.item_id, i.itemType_id, i.title, p.passedDate, IFNULL(p.expiredDate, p.expirationDate), p.expiredDate,
    CASE WHEN p.expiredDate IS NOT NULL OR p.expirationDate <= NOW(3) THEN 4
      WHEN p.override2ndAlertSpanWeeks IS NOT NULL AND p.finalAlertDate <= NOW(3) THEN 3
      WHEN p.overrideAlertSpanMonths IS NOT NULL AND p.alertDate <= NOW(3) THEN 2
      WHEN p.readyForNewCreditPointsDate IS NOT NULL THEN IFNULL(p_nowReadyForScore, 6)
      ELSE 1 END
  FROM userItemPasses p
  JOIN tblItems i ON i.id = p.item_id AND i.isTempVersion = 0
  JOIN tblUsers u ON u.user_id = p.user_id AND u.deleted IS NULL
  WHERE p.overrideSpanMonths > 0 AND p.overrideDate IS NULL AND u.mandator_id = p_mandator_id
    AND (IFNULL(p_itemType, 0) IN (0, 98) OR i.itemType_id = p_itemType)
    AND NOT fn_IsUserExcludedFromRecertification(p.user_id, p.item_id);
  IF p_byCertificationType THEN
    DELETE s FROM userItemStates s JOIN tblItems i ON i.id = s.item_id AND i.isTempVersion = 0
    WHERE IFNULL(NULLIF(i.certificationType, 0), 1) NOT IN (SELECT c.value FROM certificationTypes c WHERE c.value IS NOT NULL);
  END IF;
  DROP TEMPORARY TABLE userItemPasses;
END //

-- The gauge of the user's recertifications: how many of them are in each expiration state, of the certification
-- types in certificationTypes.
CREATE PROCEDURE sp_GetRecertificationDataForGauge(IN p_userId INT, IN p_mandatorId CHAR(36), IN p_nowReadyForScore INT)
BEGIN
  CALL sp_UserItemStates(p_mandatorId, p_userId, NULL, p_nowReadyForScore, 1);
  SELECT s.expirationState, COUNT(*) AS count FROM userItemStates s GROUP BY s.expirationState ORDER BY s.expirationState;
  DROP TEMPORARY TABLE userItemStates;
END //

-- One page (pageIndex from 0) of the user's recertification tiles, in expirationState (0 or none: all), soonest due
-- first, with the item's assigned users of the mandator, those who started it and those who passed it, and the user's
-- organisation units (myOrgUnit: the first, otherOrgUnits: the others). recordsInDatabase: all that match.
CREATE PROCEDURE sp_TileRecertificationItems(IN p_userId INT, IN p_mandatorId CHAR(36), IN p_pageIndex INT, IN p_recordsPerPage INT,
  IN p_expirationState INT, OUT recordsInDatabase INT)
BEGIN
  DECLARE takeRows INT DEFAULT IFNULL(p_recordsPerPage, 2147483647);
  DECLARE skipRows INT DEFAULT IF(p_recordsPerPage IS NULL, 0, GREATEST(IFNULL(p_pageIndex, 0), 0) * p_recordsPerPage);
  DECLARE v_userMandator CHAR(36);
  SELECT u.mandator_id INTO v_userMandator FROM tblUsers u WHERE u.user_id = p_userId;
  CALL sp_UserItemStates(v_userMandator, p_userId, NULL, NULL, 1);
  DELETE s FROM userItemStates s WHERE IFNULL(p_expirationState, 0) <> 0 AND s.expirationState <> p_expirationState;
  SELECT COUNT(*) INTO recordsInDatabase FROM userItemStates;
  DROP TEMPORARY TABLE IF EXISTS recertificationTiles;
  CREATE TEMPORARY TABLE recertificationTiles (item_id CHAR(36), version INT, typ INT, title VARCHAR(400), description TEXT,
    myOrgUnit VARCHAR(400), otherOrgUnits TEXT, organisationUnit_id CHAR(36), expirationState INT, expirationDate DATETIME(3),
    numberAssigned INT, numberStarted INT, numberCompleted INT, itemCreationErrors INT, linked BOOLEAN, isHidden BOOLEAN,
    linkedItemId CHAR(36), linkedItemVersion INT, linkedItemTitle VARCHAR(400), item_MandatorId CHAR(36));
  INSERT INTO recertificationTiles
  SELECT i.id, i.version, i.itemType_id, IFNULL(i.titleForLearners, i.title), i.description,
    (SELECT o.name FROM tblUserOrganisationUnits uo JOIN tblOrganisationUnits o ON o.id = uo.organisationUnit_id
      WHERE uo.user_id = p_userId ORDER BY uo.position, o.name LIMIT 1),
    (SELECT GROUP_CONCAT(x.name ORDER BY x.position, x.name SEPARATOR ', ') FROM (
      SELECT o.name, uo.position FROM tblUserOrganisationUnits uo JOIN tblOrganisationUnits o ON o.id = uo.organisationUnit_id
      WHERE uo.user_id = p_userId ORDER BY uo.position, o.name LIMIT 1, 1000) x),
    (SELECT MIN(uo.organisationUnit_id) FROM tblUserOrganisationUnits uo WHERE uo.user_id = p_userId
      HAVING COUNT(*) = 1),
    s.expirationState, s.expirationDate,
    (SELECT COUNT(*) FROM tblUserItemAssignments a JOIN tblUsers u ON u.user_id = a.user_id
      WHERE a.item_id = i.id AND u.mandator_id = p_mandatorId AND u.deleted IS NULL),
    (SELECT COUNT(DISTINCT a.user_id) FROM tblUserItemAssignments a JOIN tblUsers u ON u.user_id = a.user_id
      JOIN tblUserItemStatus st ON st.user_id = a.user_id AND st.item_id = a.item_id AND st.preDeleted IS NULL AND st.progressState IN (3, 4, 5)
      WHERE a.item_id = i.id AND u.mandator_id = p_mandatorId AND u.deleted IS NULL),
    (SELECT COUNT(DISTINCT a.user_id) FROM tblUserItemAssignments a JOIN tblUsers u ON u.user_id = a.user_id
      JOIN tblUserItemStatus st ON st.user_id = a.user_id AND st.item_id = a.item_id AND st.preDeleted IS NULL AND st.progressState = 4
      WHERE a.item_id = i.id AND u.mandator_id = p_mandatorId AND u.deleted IS NULL),
    0, i.mandator_id <> p_mandatorId, NOT i.isAvailableForLearners, NULL, NULL, NULL, i.mandator_id
  FROM userItemStates s JOIN tblItems i ON i.id = s.item_id AND i.isTempVersion = 0;
  SELECT t.* FROM recertificationTiles t ORDER BY t.expirationDate, t.title LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE recertificationTiles;
  DROP TEMPORARY TABLE userItemStates;
END //

-- One page (pageIndex from 0) of the mandator's items that count education time (educationTime minutes), open to
-- learners, of the types in availableItemTypes and of itemType (0 and 98: all), by title. With nowReadyForScore
-- (not 0) only those the user may score now: never passed, or ready for a new score (readyForNewCreditPointsDate,
-- else newCreditPointsSpanMonths after the pass; validFrom). The user's best score (grade) and certificate in them go
-- with them. With qualificationId only the items that count towards that qualification (tblQualificationItems), and
-- qualification_id hands it back. recordsInDatabase: all that match.
CREATE PROCEDURE sp_TileEducationTimeItems(IN p_userId INT, IN p_mandatorId CHAR(36), IN p_pageIndex INT, IN p_recordsPerPage INT,
  IN p_itemType INT, IN p_qualificationId CHAR(36), IN p_nowReadyForScore INT, OUT recordsInDatabase INT)
BEGIN
  DECLARE takeRows INT DEFAULT IFNULL(p_recordsPerPage, 2147483647);
  DECLARE skipRows INT DEFAULT IF(p_recordsPerPage IS NULL, 0, GREATEST(IFNULL(p_pageIndex, 0), 0) * p_recordsPerPage);
  CALL sp_UserItemPasses(p_mandatorId, NULL, p_userId);
  DROP TEMPORARY TABLE IF EXISTS educationTimeTiles;
  CREATE TEMPORARY TABLE educationTimeTiles (item_id CHAR(36), version INT, typ INT, title VARCHAR(400), description TEXT,
    numberChildren INT, validFrom DATETIME(3), validTo DATETIME(3), changeDescription TEXT, hours INT, minutes INT,
    searchItemUrl VARCHAR(2000), itemCreationErrors INT, qualification_id CHAR(36), linked BOOLEAN, isHidden BOOLEAN,
    grade INT, hasCertificate BOOLEAN, isCertificateAvailable BOOLEAN, certificate_id CHAR(36), linkedItemId CHAR(36),
    linkedItemVersion INT, linkedItemTitle VARCHAR(400));
  INSERT INTO educationTimeTiles
  SELECT i.id, i.version, i.itemType_id, IFNULL(i.titleForLearners, i.title), i.description,
    (SELECT COUNT(*) FROM tblModuleItems mi WHERE mi.module_id = i.id AND mi.isTempVersion = 0),
    IFNULL(p.readyForNewCreditPointsDate, p.passedDate + INTERVAL i.newCreditPointsSpanMonths MONTH), NULL, NULL,
    i.educationTime DIV 60, i.educationTime MOD 60, i.infoUrl, 0, p_qualificationId, 0, 0,
    (SELECT MAX(st.score) FROM tblUserItemStatus st WHERE st.user_id = p_userId AND st.item_id = i.id AND st.preDeleted IS NULL),
    EXISTS(SELECT 1 FROM tblUserItemCertificates c WHERE c.user_id = p_userId AND c.item_id = i.id),
    i.certificate_id IS NOT NULL AND p.passedDate IS NOT NULL,
    IFNULL((SELECT c.certificate_id FROM tblUserItemCertificates c WHERE c.user_id = p_userId AND c.item_id = i.id ORDER BY c.created DESC LIMIT 1),
      i.certificate_id),
    NULL, NULL, NULL
  FROM tblItems i
  LEFT JOIN userItemPasses p ON p.item_id = i.id
  WHERE i.mandator_id = p_mandatorId AND i.isTempVersion = 0 AND i.deleted IS NULL AND i.isAvailableForLearners = 1 AND i.educationTime > 0
    AND i.itemType_id IN (SELECT t.value FROM availableItemTypes t) AND (IFNULL(p_itemType, 0) IN (0, 98) OR i.itemType_id = p_itemType)
    AND (p_qualificationId IS NULL OR EXISTS(SELECT 1 FROM tblQualificationItems q
      WHERE q.qualification_id = p_qualificationId AND q.item_id = i.id AND q.isTempVersion = 0))
    AND (IFNULL(p_nowReadyForScore, 0) = 0 OR p.passedDate IS NULL
      OR IFNULL(p.readyForNewCreditPointsDate, p.passedDate + INTERVAL i.newCreditPointsSpanMonths MONTH) <= NOW(3));
  SELECT COUNT(*) INTO recordsInDatabase FROM educationTimeTiles;
  SELECT t.* FROM educationTimeTiles t ORDER BY t.title LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE educationTimeTiles;
  DROP TEMPORARY TABLE userItemPasses;
END //

-- One page (recordsPerPage from cursorPos) of the users of the item's mandator in the target groups of
-- excludedTargetGroups, whose first or last name or login matches pattern1 (and pattern2), with the titles of those
-- groups they are in (targetGroups: all, first2targetGroups: the first two); by sortSpec (BOUser.SortSpec: names,
-- login). recordsInDatabase: all that match.
CREATE PROCEDURE sp_GetRecertificationExcludedUsersPreview(IN p_item_id CHAR(36), IN p_sortSpec INT, IN p_pattern1 VARCHAR(400),
  IN p_pattern2 VARCHAR(400), IN p_cursorPos INT, IN p_recordsPerPage INT, INOUT recordsInDatabase INT)
BEGIN
  DECLARE takeRows INT DEFAULT IFNULL(p_recordsPerPage, 2147483647);
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(p_cursorPos, 0), 0);
  DECLARE v_mandator CHAR(36);
  SELECT i.mandator_id INTO v_mandator FROM tblItems i WHERE i.id = p_item_id AND i.isTempVersion = 0;
  DROP TEMPORARY TABLE IF EXISTS excludedUsers;
  CREATE TEMPORARY TABLE excludedUsers AS
    SELECT u.user_id, u.descUserCn AS login, u.firstname, u.lastname,
      GROUP_CONCAT(DISTINCT g.title ORDER BY g.title SEPARATOR ', ') AS targetGroups
    FROM tblUsers u
    JOIN tblTargetGroupUsers m ON m.user_id = u.user_id AND (m.validFrom IS NULL OR m.validFrom <= NOW(3)) AND (m.validTo IS NULL OR m.validTo > NOW(3))
    JOIN tblTargetGroups g ON g.id = m.targetGroup_id AND g.isTempVersion = 0
    WHERE u.mandator_id = v_mandator AND u.deleted IS NULL AND m.targetGroup_id IN (SELECT t.value FROM excludedTargetGroups t)
      AND (p_pattern1 IS NULL OR u.firstname LIKE fn_LikePattern(p_pattern1) OR u.lastname LIKE fn_LikePattern(p_pattern1) OR u.descUserCn LIKE fn_LikePattern(p_pattern1))
      AND (p_pattern2 IS NULL OR u.firstname LIKE fn_LikePattern(p_pattern2) OR u.lastname LIKE fn_LikePattern(p_pattern2))
    GROUP BY u.user_id, u.descUserCn, u.firstname, u.lastname;
  SELECT COUNT(*) INTO recordsInDatabase FROM excludedUsers;
  SELECT e.user_id, e.login, e.firstname, e.lastname, e.targetGroups,
    SUBSTRING_INDEX(e.targetGroups, ', ', 2) AS first2targetGroups
  FROM excludedUsers e
  ORDER BY CASE IFNULL(p_sortSpec, 0) WHEN 0 THEN e.lastname WHEN 2 THEN e.firstname WHEN 4 THEN e.login END,
    CASE p_sortSpec WHEN 1 THEN e.lastname WHEN 3 THEN e.firstname WHEN 5 THEN e.login END DESC,
    e.lastname, e.user_id
  LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE excludedUsers;
END //

-- Adds the target groups of excludedTargetGroups to those excluded from the item's recertification (its committed
-- set). 1: no such item.
CREATE PROCEDURE sp_ApplyRecertificationExcludedTargetGroups(IN p_item_id CHAR(36), OUT RETURN_VALUE INT)
proc: BEGIN
  DECLARE v_version INT;
  IF NOT EXISTS(SELECT 1 FROM tblItems i WHERE i.id = p_item_id AND i.isTempVersion = 0) THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  SELECT IFNULL(MAX(r.version), 1) INTO v_version FROM tblRecertificationExcludedTargetGroups r WHERE r.item_id = p_item_id AND r.isTempVersion = 0;
  INSERT IGNORE INTO tblRecertificationExcludedTargetGroups (item_id, version, isTempVersion, targetGroup_id)
  SELECT DISTINCT p_item_id, v_version, 0, t.value FROM excludedTargetGroups t WHERE t.value IS NOT NULL;
  SET RETURN_VALUE = 0;
END //

-- Takes the target groups of excludedTargetGroups from those excluded from the item's recertification.
CREATE PROCEDURE sp_RemoveRecertificationExcludedTargetGroups(IN p_item_id CHAR(36))
BEGIN
  DELETE r FROM tblRecertificationExcludedTargetGroups r
  WHERE r.item_id = p_item_id AND r.isTempVersion = 0 AND r.targetGroup_id IN (SELECT t.value FROM excludedTargetGroups t);
END //

-- The item no longer has a requalification: no user's pass of it is ready for a new score any more.
CREATE PROCEDURE sp_ResetItemRequalification(IN p_itemId CHAR(36))
BEGIN
  UPDATE tblUserItemExpirations e SET e.readyForNewCreditPointsDate = NULL WHERE e.item_id = p_itemId;
END //

-- Forgets the alerts sent for the item's calendar-yearly certification (of user_id when given), so they go out anew.
CREATE PROCEDURE sp_ClearCalendarYearlyNotificationDates(IN p_item_id CHAR(36), IN p_user_id INT)
BEGIN
  UPDATE tblUserItemExpirations e SET e.alertSentDate = NULL, e.finalAlertSentDate = NULL
  WHERE e.item_id = p_item_id AND (p_user_id IS NULL OR e.user_id = p_user_id);
END //

-- RETURN_VALUE -1 when the user is in a target group excluded from the item's recertification, else how often the
-- user's pass of it expired (0: never).
CREATE PROCEDURE fn_GetUserItemExpirationStatusLD(IN p_user_id INT, IN p_item_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  IF fn_IsUserExcludedFromRecertification(p_user_id, p_item_id) THEN
    SET RETURN_VALUE = -1;
  ELSE
    SELECT COUNT(*) INTO RETURN_VALUE FROM tblUserItemStatus s
    WHERE s.user_id = p_user_id AND s.item_id = p_item_id AND s.statusCode = 'expired' AND s.preDeleted IS NULL;
  END IF;
END //

-- The ids of the users (not deleted) of the mandator, of all mandators without one.
CREATE PROCEDURE sp_GetAllUserIDs(IN p_mandator_id CHAR(36))
BEGIN
  SELECT u.user_id FROM tblUsers u WHERE u.deleted IS NULL AND (p_mandator_id IS NULL OR u.mandator_id = p_mandator_id) ORDER BY u.user_id;
END //

-- sp_StatsHandleModuleItemExpiration for the users from userStart_id to userEnd_id (both included).
CREATE PROCEDURE sp_StatsHandleModuleItemExpirationRange(IN p_mandator_id CHAR(36), IN p_userStart_id INT, IN p_userEnd_id INT)
BEGIN
  CALL sp_UserItemPasses(p_mandator_id, NULL, NULL);
  SELECT x.* FROM (
    SELECT p.user_id, p.item_id, p.passedDate, p.expirationDate, p.alertDate, p.finalAlertDate,
      CASE WHEN p.expirationDate <= NOW(3) THEN 1
        WHEN p.override2ndAlertSpanWeeks IS NOT NULL AND p.finalAlertDate <= NOW(3) AND p.finalAlertSentDate IS NULL THEN 2
        WHEN p.overrideAlertSpanMonths IS NOT NULL AND p.alertDate <= NOW(3) AND p.alertSentDate IS NULL THEN 4 END AS expirationAction
    FROM userItemPasses p WHERE p.overrideSpanMonths > 0 AND p.expiredDate IS NULL AND p.overrideDate IS NULL
      AND p.user_id BETWEEN p_userStart_id AND p_userEnd_id) x
  WHERE x.expirationAction IS NOT NULL ORDER BY x.user_id, x.expirationDate;
  DROP TEMPORARY TABLE userItemPasses;
END //

-- The passes whose requalification is due by runtime (now): newCreditPointsSpanMonths after the pass, not yet ready
-- for a new score.
CREATE PROCEDURE sp_JobGetUsersItemsForRequalification(IN p_mandator_id CHAR(36), IN p_runtime DATETIME(3))
BEGIN
  CALL sp_UserItemPasses(p_mandator_id, NULL, NULL);
  SELECT p.user_id, p.item_id, p.passedDate, p.passedDate + INTERVAL i.newCreditPointsSpanMonths MONTH AS readyForNewScoreDate
  FROM userItemPasses p JOIN tblItems i ON i.id = p.item_id AND i.isTempVersion = 0
  WHERE i.newCreditPointsSpanMonths IS NOT NULL AND p.readyForNewCreditPointsDate IS NULL
    AND p.passedDate + INTERVAL i.newCreditPointsSpanMonths MONTH <= IFNULL(p_runtime, NOW(3))
  ORDER BY p.user_id, p.item_id;
  DROP TEMPORARY TABLE userItemPasses;
END //

-- The target groups of the mandator (those user tgm_user_id manages, when given) whose users have expired passes (of
-- items of moduleItemType when given): how many users and passes.
CREATE PROCEDURE sp_GetTargetGroupsWithExpiredItems(IN p_mandator_id CHAR(36), IN p_moduleItemType INT, IN p_tgm_user_id INT)
BEGIN
  CALL sp_UserItemStates(p_mandator_id, NULL, p_moduleItemType, NULL, 0);
  SELECT g.id AS targetGroup_id, g.title, COUNT(DISTINCT s.user_id) AS usersCount, COUNT(*) AS expiredItemsCount
  FROM tblTargetGroups g
  JOIN tblTargetGroupUsers m ON m.targetGroup_id = g.id AND (m.validFrom IS NULL OR m.validFrom <= NOW(3)) AND (m.validTo IS NULL OR m.validTo > NOW(3))
  JOIN userItemStates s ON s.user_id = m.user_id AND s.expirationState = 4
  WHERE g.mandator_id = p_mandator_id AND g.isTempVersion = 0
    AND (p_tgm_user_id IS NULL OR EXISTS(SELECT 1 FROM tblTargetGroupManagers t WHERE t.targetGroup_id = g.id AND t.user_id = p_tgm_user_id))
  GROUP BY g.id, g.title ORDER BY g.title;
  DROP TEMPORARY TABLE userItemStates;
END //

-- The users with expired passes (of items of moduleItemType when given) who are in the target groups of targetGroupIds
-- or the organisation units of orgUnitIds (of all when both are empty); without isAuthorizedForAllTgsContent only in
-- target groups that current_user_id manages; with childManagersOnly only managers of units without child units.
-- Their first expiry and number of expired passes, by sortSpec (BOExpiredItems.UserSortSpec).
CREATE PROCEDURE sp_GetUsersWithExpiredItemsForTargetGroup(IN p_current_user_id INT, IN p_mandator_id CHAR(36), IN p_moduleItemType INT,
  IN p_sortSpec INT, IN p_childManagersOnly BOOLEAN, IN p_isAuthorizedForAllTgsContent BOOLEAN)
BEGIN
  DECLARE hasGroups BOOLEAN DEFAULT EXISTS(SELECT 1 FROM targetGroupIds);
  DECLARE hasUnits BOOLEAN DEFAULT EXISTS(SELECT 1 FROM orgUnitIds);
  CALL sp_UserItemStates(p_mandator_id, NULL, p_moduleItemType, NULL, 0);
  DROP TEMPORARY TABLE IF EXISTS expiredUsers;
  CREATE TEMPORARY TABLE expiredUsers AS
    SELECT u.user_id, u.descUserCn AS login, u.firstname, u.lastname, u.division, u.office, MIN(s.expirationDate) AS expirationDate,
      COUNT(*) AS expiredItems
    FROM userItemStates s JOIN tblUsers u ON u.user_id = s.user_id
    WHERE s.expirationState = 4
      AND ((NOT hasGroups AND NOT hasUnits)
        OR EXISTS(SELECT 1 FROM tblTargetGroupUsers m WHERE m.user_id = u.user_id AND m.targetGroup_id IN (SELECT t.value FROM targetGroupIds t))
        OR EXISTS(SELECT 1 FROM tblUserOrganisationUnits o WHERE o.user_id = u.user_id AND o.organisationUnit_id IN (SELECT t.value FROM orgUnitIds t)))
      AND (IFNULL(p_isAuthorizedForAllTgsContent, 0) = 1 OR EXISTS(SELECT 1 FROM tblTargetGroupUsers m
        JOIN tblTargetGroupManagers g ON g.targetGroup_id = m.targetGroup_id AND g.user_id = p_current_user_id WHERE m.user_id = u.user_id))
      AND (IFNULL(p_childManagersOnly, 0) = 0 OR EXISTS(SELECT 1 FROM tblOrganisationUnits o WHERE o.manager_user_id = u.user_id
        AND NOT EXISTS(SELECT 1 FROM tblOrganisationUnits c WHERE c.parent_id = o.id)))
    GROUP BY u.user_id, u.descUserCn, u.firstname, u.lastname, u.division, u.office;
  SELECT e.user_id, e.login, e.firstname, e.lastname, e.division, e.office, e.expirationDate, e.expiredItems FROM expiredUsers e
  ORDER BY
    CASE IFNULL(p_sortSpec, 0) WHEN 0 THEN e.lastname WHEN 2 THEN e.firstname WHEN 4 THEN e.login WHEN 8 THEN e.division WHEN 10 THEN e.office END,
    CASE p_sortSpec WHEN 1 THEN e.lastname WHEN 3 THEN e.firstname WHEN 5 THEN e.login WHEN 9 THEN e.division WHEN 11 THEN e.office END DESC,
    CASE p_sortSpec WHEN 6 THEN e.expirationDate END,
    CASE p_sortSpec WHEN 7 THEN e.expirationDate END DESC,
    e.lastname, e.user_id;
  DROP TEMPORARY TABLE expiredUsers;
  DROP TEMPORARY TABLE userItemStates;
END //

-- The user's expired passes (of items of moduleItemType when given), when given only if the user is in targetGroup_id.
CREATE PROCEDURE sp_GetExpiredItemsForUserAndTargetGroup(IN p_mandator_id CHAR(36), IN p_user_id INT, IN p_moduleItemType INT, IN p_targetGroup_id INT)
BEGIN
  CALL sp_UserItemStates(p_mandator_id, p_user_id, p_moduleItemType, NULL, 0);
  SELECT s.item_id, s.title, s.itemType AS itemType_id, s.passedDate, s.expirationDate FROM userItemStates s
  WHERE s.expirationState = 4
    AND (p_targetGroup_id IS NULL OR EXISTS(SELECT 1 FROM tblTargetGroupUsers m WHERE m.user_id = s.user_id AND m.targetGroup_id = p_targetGroup_id))
  ORDER BY s.expirationDate, s.title;
  DROP TEMPORARY TABLE userItemStates;
END //

-- Per item of the mandator (of moduleItemType when given) with recertification passes: how many are valid, in an
-- alert period, expired, and all together.
CREATE PROCEDURE sp_GetExpiredItemStats(IN p_mandator_id CHAR(36), IN p_moduleItemType INT)
BEGIN
  CALL sp_UserItemStates(p_mandator_id, NULL, p_moduleItemType, NULL, 0);
  SELECT s.item_id, s.title, s.itemType AS itemType_id, SUM(s.expirationState NOT IN (2, 3, 4)) AS validCount,
    SUM(s.expirationState IN (2, 3)) AS alertCount, SUM(s.expirationState = 4) AS expiredCount, COUNT(*) AS totalCount
  FROM userItemStates s GROUP BY s.item_id, s.title, s.itemType ORDER BY s.title;
  DROP TEMPORARY TABLE userItemStates;
END //

-- The certifications (of the mandator's users) whose alert is due and not sent, before they are due: character 1 the
-- first alert (overrideAlertSpanMonths before), 2 the final one (override2ndAlertSpanWeeks before); the days the
-- alerts come before. Users in a target group excluded from the item's recertification are left out.
CREATE PROCEDURE sp_UsersItemsForRecertificationNotification(IN p_mandator_id CHAR(36))
BEGIN
  SELECT x.* FROM (
    SELECT u.user_id, u.firstname AS firstName, u.lastname, u.email, c.id AS certificationAssignment_id, i.id AS item_id,
      IFNULL(i.titleForLearners, i.title) AS itemTitle, ce.image_id AS certificateImage,
      CASE WHEN i.override2ndAlertSpanWeeks IS NOT NULL AND c.scheduledRecertificationDate - INTERVAL i.override2ndAlertSpanWeeks WEEK <= NOW(3)
          AND e.finalAlertSentDate IS NULL THEN 2
        WHEN i.overrideAlertSpanMonths IS NOT NULL AND c.scheduledRecertificationDate - INTERVAL i.overrideAlertSpanMonths MONTH <= NOW(3)
          AND e.alertSentDate IS NULL AND e.finalAlertSentDate IS NULL THEN 1 END AS `character`,
      c.scheduledRecertificationDate, u.Language_ID AS languageCode,
      DATEDIFF(c.scheduledRecertificationDate, c.scheduledRecertificationDate - INTERVAL i.overrideAlertSpanMonths MONTH) AS firstNotificationDays,
      i.override2ndAlertSpanWeeks * 7 AS secondNotificationDays, IFNULL(NULLIF(i.certificationType, 0), 1) AS certificationType
    FROM tblUserItemCertifications c
    JOIN tblUsers u ON u.user_id = c.user_id AND u.deleted IS NULL
    JOIN tblItems i ON i.id = c.item_id AND i.isTempVersion = 0 AND i.deleted IS NULL
    LEFT JOIN tblCertificates ce ON ce.id = i.certificate_id
    LEFT JOIN tblUserItemExpirations e ON e.user_id = c.user_id AND e.item_id = c.item_id AND e.passedDate = c.lastPassedDate
    WHERE (p_mandator_id IS NULL OR u.mandator_id = p_mandator_id) AND c.scheduledRecertificationDate > NOW(3)
      AND e.expiredDate IS NULL AND e.overrideDate IS NULL AND NOT fn_IsUserExcludedFromRecertification(c.user_id, c.item_id)) x
  WHERE x.`character` IS NOT NULL ORDER BY x.user_id, x.scheduledRecertificationDate;
END //

-- Keeps the quick view of each certification of the mandator's items (all mandators without one): first and last
-- pass, the current period (from the last pass, or a later period set for it) and when the first calendar-yearly and
-- the current period are due; drops those whose passes are gone.
CREATE PROCEDURE sp_JobUpdateUserItemCertificationPeriod(IN p_mandator_id CHAR(36))
BEGIN
  CALL sp_UserItemPasses(p_mandator_id, NULL, NULL);
  DROP TEMPORARY TABLE IF EXISTS certificationPeriods;
  CREATE TEMPORARY TABLE certificationPeriods AS
    SELECT p.user_id, p.item_id, p.firstPassedDate, p.passedDate, i.certificationType, i.overrideSpanMonths, i.certYearlyInterval,
      i.certYearlyStartYear, GREATEST(DATE(p.passedDate), IFNULL((SELECT MAX(x.periodStart) FROM tblUserItemCertificationPeriods x
        WHERE x.user_id = p.user_id AND x.item_id = p.item_id), DATE(p.passedDate))) AS periodStart,
      p.passedDate = p.firstPassedDate AND NOT EXISTS(SELECT 1 FROM tblUserItemCertificationPeriods x
        WHERE x.user_id = p.user_id AND x.item_id = p.item_id AND x.periodStart > DATE(p.passedDate) AND x.isInitialPeriod = 0) AS isInitialPeriod
    FROM userItemPasses p JOIN tblItems i ON i.id = p.item_id AND i.isTempVersion = 0
    WHERE p.overrideSpanMonths > 0 OR i.certificationType IN (2, 3);
  INSERT INTO tblUserItemCertifications (id, user_id, item_id, firstPassedDate, lastPassedDate, periodStart, isInitialPeriod,
    firstCalendarYearRecertificationDate, scheduledRecertificationDate, modified)
  SELECT UUID(), c.user_id, c.item_id, c.firstPassedDate, c.passedDate, c.periodStart, c.isInitialPeriod,
    IF(c.certificationType IN (2, 3), fn_CertificationDueDate(c.certificationType, c.overrideSpanMonths, c.certYearlyInterval, c.certYearlyStartYear, c.firstPassedDate), NULL),
    fn_CertificationDueDate(c.certificationType, c.overrideSpanMonths, c.certYearlyInterval, c.certYearlyStartYear, c.periodStart), NOW(3)
  FROM certificationPeriods c
  ON DUPLICATE KEY UPDATE firstPassedDate = VALUES(firstPassedDate), lastPassedDate = VALUES(lastPassedDate), periodStart = VALUES(periodStart),
    isInitialPeriod = VALUES(isInitialPeriod), firstCalendarYearRecertificationDate = VALUES(firstCalendarYearRecertificationDate),
    scheduledRecertificationDate = VALUES(scheduledRecertificationDate), modified = VALUES(modified);
  DELETE c FROM tblUserItemCertifications c JOIN tblItems i ON i.id = c.item_id AND i.isTempVersion = 0
  WHERE (p_mandator_id IS NULL OR i.mandator_id = p_mandator_id)
    AND NOT EXISTS(SELECT 1 FROM certificationPeriods x WHERE x.user_id = c.user_id AND x.item_id = c.item_id);
  DROP TEMPORARY TABLE certificationPeriods;
  DROP TEMPORARY TABLE userItemPasses;
END //

-- Writes every pass of the certification items of the mandator (all without one) into the history, with when it was
-- due and when it expired.
CREATE PROCEDURE sp_JobUpdateUserItemCertificationHistory(IN p_mandator_id CHAR(36))
BEGIN
  INSERT INTO tblUserItemCertificationHistory (user_id, item_id, passedDate, dueDate, expiredDate)
  SELECT s.user_id, s.item_id, IFNULL(s.endDate, s.startDate),
    fn_CertificationDueDate(i.certificationType, i.overrideSpanMonths, i.certYearlyInterval, i.certYearlyStartYear, IFNULL(s.endDate, s.startDate)),
    (SELECT e.expiredDate FROM tblUserItemExpirations e WHERE e.user_id = s.user_id AND e.item_id = s.item_id AND e.passedDate = IFNULL(s.endDate, s.startDate))
  FROM tblUserItemStatus s JOIN tblItems i ON i.id = s.item_id AND i.isTempVersion = 0
  WHERE s.progressState = 4 AND s.preDeleted IS NULL AND (i.overrideSpanMonths > 0 OR i.certificationType IN (2, 3))
    AND (p_mandator_id IS NULL OR i.mandator_id = p_mandator_id)
  ON DUPLICATE KEY UPDATE dueDate = VALUES(dueDate), expiredDate = VALUES(expiredDate);
END //

-- Sets a new certification period of the user's item from periodStart and puts it into the quick view.
CREATE PROCEDURE sp_UpdateCertificationPeriod(IN p_user_id INT, IN p_item_id CHAR(36), IN p_periodStart DATE, IN p_isInitialPeriod BOOLEAN,
  IN p_periodActionType INT, IN p_createdUser_id INT)
BEGIN
  INSERT INTO tblUserItemCertificationPeriods (user_id, item_id, periodStart, isInitialPeriod, periodActionType, createdUser_id)
  VALUES (p_user_id, p_item_id, p_periodStart, IFNULL(p_isInitialPeriod, 0), p_periodActionType, p_createdUser_id);
  INSERT INTO tblUserItemCertifications (id, user_id, item_id, periodStart, isInitialPeriod, scheduledRecertificationDate)
  SELECT UUID(), p_user_id, i.id, p_periodStart, IFNULL(p_isInitialPeriod, 0),
    fn_CertificationDueDate(i.certificationType, i.overrideSpanMonths, i.certYearlyInterval, i.certYearlyStartYear, p_periodStart)
  FROM tblItems i WHERE i.id = p_item_id AND i.isTempVersion = 0
  ON DUPLICATE KEY UPDATE periodStart = VALUES(periodStart), isInitialPeriod = VALUES(isInitialPeriod),
    scheduledRecertificationDate = VALUES(scheduledRecertificationDate), modified = NOW(3);
END //

-- The assignments by target group that the users of the mandator (all without one; of userStart_id to userEnd_id when
-- given) should have, into the queue.
CREATE PROCEDURE sp_QueueUserItemAssignments(IN p_mandator_id CHAR(36), IN p_userStart_id INT, IN p_userEnd_id INT)
BEGIN
  INSERT INTO tblUserItemAssignmentQueue (mandator_id, user_id, item_id)
  SELECT DISTINCT u.mandator_id, u.user_id, i.id
  FROM tblEduOfferTargetGroups t
  JOIN tblItems i ON i.id = t.eduOffer_id AND i.isTempVersion = 0 AND i.deleted IS NULL
  JOIN tblTargetGroupUsers m ON m.targetGroup_id = t.targetGroup_id AND (m.validFrom IS NULL OR m.validFrom <= NOW(3)) AND (m.validTo IS NULL OR m.validTo > NOW(3))
  JOIN tblUsers u ON u.user_id = m.user_id AND u.deleted IS NULL AND u.mandator_id = i.mandator_id
  WHERE (p_mandator_id IS NULL OR u.mandator_id = p_mandator_id)
    AND (p_userStart_id IS NULL OR u.user_id >= p_userStart_id) AND (p_userEnd_id IS NULL OR u.user_id <= p_userEnd_id);
END //

-- Starts the assignment job for the mandator (all without one): its queue anew.
CREATE PROCEDURE sp_JobStartUserItemAssignment(IN p_mandator_id CHAR(36))
BEGIN
  DELETE q FROM tblUserItemAssignmentQueue q WHERE p_mandator_id IS NULL OR q.mandator_id = p_mandator_id;
  CALL sp_QueueUserItemAssignments(p_mandator_id, NULL, NULL);
END //

-- Keeps one queue entry of each user and item.
CREATE PROCEDURE sp_JobRemoveDuplicatesUserItemAssignment(IN p_mandator_id CHAR(36))
BEGIN
  DELETE q FROM tblUserItemAssignmentQueue q JOIN tblUserItemAssignmentQueue d ON d.user_id = q.user_id AND d.item_id = q.item_id AND d.id < q.id
  WHERE p_mandator_id IS NULL OR q.mandator_id = p_mandator_id;
END //

-- Assigns the queued items that the users do not have yet.
CREATE PROCEDURE sp_JobProcessUserItemAssignment()
BEGIN
  INSERT IGNORE INTO tblUserItemAssignments (user_id, item_id, byTargetGroup)
  SELECT DISTINCT q.user_id, q.item_id, 1 FROM tblUserItemAssignmentQueue q;
END //

-- Takes away the assignments by target group of the mandator's users (all without one) that are no longer queued.
CREATE PROCEDURE sp_JobUnassignUserItemAssignment(IN p_mandator_id CHAR(36))
BEGIN
  DELETE a FROM tblUserItemAssignments a JOIN tblUsers u ON u.user_id = a.user_id
  WHERE a.byTargetGroup = 1 AND (p_mandator_id IS NULL OR u.mandator_id = p_mandator_id)
    AND NOT EXISTS(SELECT 1 FROM tblUserItemAssignmentQueue q WHERE q.user_id = a.user_id AND q.item_id = a.item_id);
END //

-- The batch form of the assignment job: queues anew the users from userStart_id to userEnd_id (of the mandator).
CREATE PROCEDURE sp_StatsUpdateUserItemAssignmentBatch(IN p_userStart_id INT, IN p_userEnd_id INT, IN p_mandator_id CHAR(36))
BEGIN
  DELETE q FROM tblUserItemAssignmentQueue q
  WHERE q.user_id BETWEEN p_userStart_id AND p_userEnd_id AND (p_mandator_id IS NULL OR q.mandator_id = p_mandator_id);
  CALL sp_QueueUserItemAssignments(p_mandator_id, p_userStart_id, p_userEnd_id);
END //

-- Ends the batch form: applies the queue of the mandator (all without one).
CREATE PROCEDURE sp_StatsUpdateUserItemAssignmentFinish(IN p_mandator_id CHAR(36))
BEGIN
  CALL sp_JobRemoveDuplicatesUserItemAssignment(p_mandator_id);
  CALL sp_JobProcessUserItemAssignment();
  CALL sp_JobUnassignUserItemAssignment(p_mandator_id);
END //

-- Per item with assigned users: how many of them passed it (their newest status), and the share in percent.
CREATE PROCEDURE sp_StatsCalculateLearningStatusQuota()
BEGIN
  DELETE FROM tblStatsLearningStatusQuota;
  INSERT INTO tblStatsLearningStatusQuota (mandator_id, item_id, assignedUsers, passedUsers, quota, calculated)
  SELECT i.mandator_id, i.id, COUNT(*),
    SUM(IFNULL((SELECT s.progressState FROM tblUserItemStatus s WHERE s.user_id = a.user_id AND s.item_id = a.item_id AND s.preDeleted IS NULL
      ORDER BY s.startDate DESC LIMIT 1), 0) = 4),
    ROUND(100 * SUM(IFNULL((SELECT s.progressState FROM tblUserItemStatus s WHERE s.user_id = a.user_id AND s.item_id = a.item_id AND s.preDeleted IS NULL
      ORDER BY s.startDate DESC LIMIT 1), 0) = 4) / COUNT(*), 2), NOW(3)
  FROM tblUserItemAssignments a
  JOIN tblItems i ON i.id = a.item_id AND i.isTempVersion = 0 AND i.deleted IS NULL
  JOIN tblUsers u ON u.user_id = a.user_id AND u.deleted IS NULL
  GROUP BY i.mandator_id, i.id;
END //

DELIMITER ;
