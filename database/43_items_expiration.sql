-- Expiry and recertification of passed items: an item with a certification span (overrideSpanMonths) expires that
-- many months after the user passed it; an alert goes out overrideAlertSpanMonths before, a final one
-- override2ndAlertSpanWeeks before. tblUserItemExpirations keeps what was done for a user's pass of an item.

CREATE TABLE tblUserItemExpirations (
  user_id INT NOT NULL,
  item_id CHAR(36) NOT NULL,
  passedDate DATETIME(3) NOT NULL,
  alertSentDate DATETIME(3) NULL,
  finalAlertSentDate DATETIME(3) NULL,
  overrideAlertSentDate DATETIME(3) NULL,
  overrideDate DATETIME(3) NULL,
  readyForNewCreditPointsDate DATETIME(3) NULL,
  expiredDate DATETIME(3) NULL,
  createdBy_user_id INT NULL,
  createdReason_id INT NULL,
  PRIMARY KEY (user_id, item_id)
);

DELIMITER //

-- The pass of each user and item (its newest passed status), with the
-- dates of its expiry and alerts and what was done for it; mandator, item and user when given.
CREATE PROCEDURE sp_UserItemPasses(IN p_mandator_id CHAR(36), IN p_item_id CHAR(36), IN p_user_id INT)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS userItemPasses;
  CREATE TEMPORARY TABLE userItemPasses AS
    SELECT p.user_id, p.item_id, p.passedDate, p.firstPassedDate,
      p.passedDate + INTERVAL i.overrideSpanMonths MONTH AS expirationDate,
      p.passedDate + INTERVAL i.overrideSpanMonths MONTH - INTERVAL IFNULL(i.overrideAlertSpanMonths, 0) MONTH AS alertDate,
      p.passedDate + INTERVAL i.overrideSpanMonths MONTH - INTERVAL IFNULL(i.override2ndAlertSpanWeeks, 0) WEEK AS finalAlertDate,
      e.alertSentDate, e.finalAlertSentDate, e.overrideAlertSentDate, e.overrideDate, e.readyForNewCreditPointsDate, e.expiredDate,
      i.overrideSpanMonths, i.overrideAlertSpanMonths, i.override2ndAlertSpanWeeks
    FROM (SELECT s.user_id, s.item_id, MAX(IFNULL(s.endDate, s.startDate)) AS passedDate, MIN(IFNULL(s.endDate, s.startDate)) AS firstPassedDate
        FROM tblUserItemStatus s
        WHERE s.progressState = 4 AND s.preDeleted IS NULL AND (p_item_id IS NULL OR s.item_id = p_item_id) AND (p_user_id IS NULL OR s.user_id = p_user_id)
        GROUP BY s.user_id, s.item_id) p
    JOIN tblItems i ON i.id = p.item_id AND i.isTempVersion = 0
    LEFT JOIN tblUserItemExpirations e ON e.user_id = p.user_id AND e.item_id = p.item_id AND e.passedDate = p.passedDate
    WHERE i.deleted IS NULL AND (p_mandator_id IS NULL OR i.mandator_id = p_mandator_id);
END //

-- The dates of the user's pass of an item: first and last passed, and when it expires.
CREATE PROCEDURE sp_GetItemPassedDates(IN p_user_id INT, IN p_item_id CHAR(36))
BEGIN
  CALL sp_UserItemPasses(NULL, p_item_id, p_user_id);
  SELECT p.firstPassedDate, p.passedDate AS lastPassedDate, p.expirationDate FROM userItemPasses p;
  DROP TEMPORARY TABLE userItemPasses;
END //

-- The expiry of the user's pass of an item: status 1 (passed) until it expired.
CREATE PROCEDURE sp_StatsGetModuleItemExpiration(IN p_user_id INT, IN p_item_id CHAR(36))
BEGIN
  CALL sp_UserItemPasses(NULL, p_item_id, p_user_id);
  SELECT p.user_id, p.item_id, p.passedDate, p.expiredDate AS expirationDate, p.expirationDate AS scheduledExpirationDate,
    IF(p.expiredDate IS NULL, 1, 0) AS status, p.overrideDate, p.overrideAlertSentDate, p.readyForNewCreditPointsDate
  FROM userItemPasses p;
  DROP TEMPORARY TABLE userItemPasses;
END //

-- The passes of the mandator's items with a certification span (of moduleItem_id and user_id when given) that are due:
-- expirationAction 1 (Expire) from their expiry on, else 2 (SendFinalAlert) or 4 (SendAlert) from the alert's date
-- when it was not sent.
CREATE PROCEDURE sp_StatsHandleModuleItemExpiration(IN p_mandator_id CHAR(36), IN p_moduleItem_id CHAR(36), IN p_user_id INT)
BEGIN
  CALL sp_UserItemPasses(p_mandator_id, p_moduleItem_id, p_user_id);
  SELECT x.* FROM (
    SELECT p.user_id, p.item_id, p.passedDate, p.expirationDate, p.alertDate, p.finalAlertDate,
      CASE WHEN p.expirationDate <= NOW(3) THEN 1
        WHEN p.override2ndAlertSpanWeeks IS NOT NULL AND p.finalAlertDate <= NOW(3) AND p.finalAlertSentDate IS NULL THEN 2
        WHEN p.overrideAlertSpanMonths IS NOT NULL AND p.alertDate <= NOW(3) AND p.alertSentDate IS NULL THEN 4 END AS expirationAction
    FROM userItemPasses p WHERE p.overrideSpanMonths > 0 AND p.expiredDate IS NULL AND p.overrideDate IS NULL) x
  WHERE x.expirationAction IS NOT NULL ORDER BY x.user_id, x.expirationDate;
  DROP TEMPORARY TABLE userItemPasses;
END //

-- The passes due for recertification by runtime (now): their alert's date has come and they have not expired.
CREATE PROCEDURE sp_JobGetUsersItemsForRecertification(IN p_mandator_id CHAR(36), IN p_runtime DATETIME(3))
BEGIN
  CALL sp_UserItemPasses(p_mandator_id, NULL, NULL);
  SELECT p.user_id, p.item_id, p.passedDate, p.expirationDate, p.alertDate FROM userItemPasses p
  WHERE p.overrideSpanMonths > 0 AND p.expiredDate IS NULL AND p.overrideDate IS NULL
    AND p.alertDate <= IFNULL(p_runtime, NOW(3)) AND p.expirationDate > IFNULL(p_runtime, NOW(3))
  ORDER BY p.user_id, p.expirationDate;
  DROP TEMPORARY TABLE userItemPasses;
END //

-- Does an expiration action (expirationType: BOExpiredItems.ExpirationAction) for the user's pass of an item, at date
-- (now): Expire, CalendarYearlyReset and ResetStatus open the item again with an untouched status (Expire and
-- CalendarYearlyReset noting the expiry, a voluntary one as an override); SendAlert and SendFinalAlert note the
-- alert; ResetExpirations forgets what was done.
CREATE PROCEDURE sp_StatsExpireModuleItem(IN p_user_id INT, IN p_createdBy_user_id INT, IN p_item_id CHAR(36), IN p_expirationType INT,
  IN p_isVoluntary INT, IN p_createdReason_id INT, IN p_date DATETIME(3))
proc: BEGIN
  DECLARE v_date DATETIME(3) DEFAULT IFNULL(p_date, NOW(3));
  DECLARE v_passed DATETIME(3);
  SELECT MAX(IFNULL(s.endDate, s.startDate)) INTO v_passed FROM tblUserItemStatus s
  WHERE s.user_id = p_user_id AND s.item_id = p_item_id AND s.progressState = 4 AND s.preDeleted IS NULL;
  IF v_passed IS NULL THEN
    LEAVE proc;
  END IF;
  IF p_expirationType = -1 THEN
    DELETE e FROM tblUserItemExpirations e WHERE e.user_id = p_user_id AND e.item_id = p_item_id;
    LEAVE proc;
  END IF;
  INSERT IGNORE INTO tblUserItemExpirations (user_id, item_id, passedDate, createdBy_user_id, createdReason_id)
  VALUES (p_user_id, p_item_id, v_passed, p_createdBy_user_id, p_createdReason_id);
  UPDATE tblUserItemExpirations e SET
    e.alertSentDate = IF(p_expirationType & 4 AND p_expirationType <> 100, v_date, IF(e.passedDate = v_passed, e.alertSentDate, NULL)),
    e.finalAlertSentDate = IF(p_expirationType & 2 AND p_expirationType <> 100, v_date, IF(e.passedDate = v_passed, e.finalAlertSentDate, NULL)),
    e.overrideAlertSentDate = IF(IFNULL(p_isVoluntary, 0) <> 0 AND p_expirationType & 6 AND p_expirationType <> 100, v_date, e.overrideAlertSentDate),
    e.overrideDate = IF(IFNULL(p_isVoluntary, 0) <> 0 AND p_expirationType & 9 AND p_expirationType <> 100, v_date, IF(e.passedDate = v_passed, e.overrideDate, NULL)),
    e.expiredDate = IF(p_expirationType & 9 AND p_expirationType <> 100, v_date, IF(e.passedDate = v_passed, e.expiredDate, NULL)),
    e.createdBy_user_id = p_createdBy_user_id, e.createdReason_id = p_createdReason_id, e.passedDate = v_passed
  WHERE e.user_id = p_user_id AND e.item_id = p_item_id;
  IF p_expirationType = 100 OR p_expirationType & 9 THEN
    INSERT INTO tblUserItemStatus (id, user_id, item_id, statusCode, progressState, startDate)
    VALUES (UUID(), p_user_id, p_item_id, 'expired', 1, GREATEST(v_date, v_passed + INTERVAL 1 SECOND));
  END IF;
END //

-- Notes that the user may score the item anew.
CREATE PROCEDURE sp_StatsActivateReadyForNewScore(IN p_user_id INT, IN p_moduleItem_id CHAR(36))
BEGIN
  UPDATE tblUserItemExpirations e SET e.readyForNewCreditPointsDate = NOW(3) WHERE e.user_id = p_user_id AND e.item_id = p_moduleItem_id;
  IF ROW_COUNT() = 0 THEN
    INSERT INTO tblUserItemExpirations (user_id, item_id, passedDate, readyForNewCreditPointsDate)
    SELECT s.user_id, s.item_id, MAX(IFNULL(s.endDate, s.startDate)), NOW(3) FROM tblUserItemStatus s
    WHERE s.user_id = p_user_id AND s.item_id = p_moduleItem_id AND s.progressState = 4 AND s.preDeleted IS NULL
    GROUP BY s.user_id, s.item_id;
  END IF;
END //

DELIMITER ;
