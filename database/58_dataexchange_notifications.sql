-- Subscriptions to data-exchange areas (BODataExchangeAreas): a user hears of new and changed entries of an area at
-- once (notificationMode 1, QueueNotificationMails) or once a day (2, the daily subscribers and their entries).

CREATE TABLE tblDataExchangeAreaSubscriptions (
  user_id INT NOT NULL,
  area_id CHAR(36) NOT NULL,
  notificationMode INT NOT NULL,
  PRIMARY KEY (user_id, area_id)
);

DELIMITER //

-- Whether the user may see the area: for everyone of the user's mandator, or for one of the user's target groups now.
CREATE FUNCTION fn_IsDataExchangeAreaOfUser(area_id CHAR(36), user_id INT) RETURNS BOOLEAN
READS SQL DATA
BEGIN
  RETURN EXISTS (SELECT 1 FROM tblDataExchangeAreas a JOIN tblUsers u ON u.user_id = user_id AND u.mandator_id = a.mandator_id
    WHERE a.id = area_id AND (a.dependencyType_id = 0
      OR EXISTS (SELECT 1 FROM tblDataExchangeAreaTargetGroups t JOIN tblTargetGroupUsers g ON g.targetGroup_id = t.targetGroup_id
        WHERE t.area_id = a.id AND g.user_id = user_id AND (g.validFrom IS NULL OR g.validFrom <= NOW(3)) AND (g.validTo IS NULL OR g.validTo >= NOW(3)))));
END //

-- The users of the mandator who subscribed to the area at once and may see it.
CREATE PROCEDURE sp_GetDataExchangeASAPSubscribers(IN mandator_id CHAR(36), IN area_id CHAR(36))
BEGIN
  SELECT u.user_id AS intUserCn, u.descUserCn, u.firstname AS Vorname, u.lastname AS Nachname, u.email, u.Language_ID
  FROM tblDataExchangeAreaSubscriptions s JOIN tblUsers u ON u.user_id = s.user_id
  WHERE s.area_id = area_id AND s.notificationMode = 1 AND u.mandator_id = mandator_id AND u.deleted IS NULL AND u.isBlocked = 0
    AND fn_IsDataExchangeAreaOfUser(s.area_id, u.user_id)
  ORDER BY u.lastname, u.firstname;
END //

-- The users with at least one daily subscription.
CREATE PROCEDURE sp_GetDataExchangeDailySubscribers()
BEGIN
  SELECT u.user_id AS intUserCn, u.mandator_id, u.descUserCn, u.firstname AS Vorname, u.lastname AS Nachname, u.email, u.Language_ID
  FROM tblUsers u
  WHERE u.deleted IS NULL AND u.isBlocked = 0
    AND EXISTS (SELECT 1 FROM tblDataExchangeAreaSubscriptions s WHERE s.user_id = u.user_id AND s.notificationMode = 2)
  ORDER BY u.mandator_id, u.user_id;
END //

-- The entries made since a time in the areas of the mandator that the user subscribed to daily and may see.
CREATE PROCEDURE sp_GetDataExchangeDailyNotificationEntryBulk(IN intUserCn INT, IN mandator_id CHAR(36), IN since DATETIME(3))
BEGIN
  SELECT f.id, f.area_id, i.title AS areaTitle, f.filename, f.name, f.description, f.created, f.createdBy_user_id,
    TRIM(CONCAT(IFNULL(u.firstname, ''), ' ', IFNULL(u.lastname, ''))) AS author
  FROM tblDataExchangeAreaSubscriptions s
    JOIN tblDataExchangeAreas a ON a.id = s.area_id
    JOIN tblFiles f ON f.area_id = a.id AND f.fileClass = 1
    LEFT JOIN tblItems i ON i.id = a.id
    LEFT JOIN tblUsers u ON u.user_id = f.createdBy_user_id
  WHERE s.user_id = intUserCn AND s.notificationMode = 2 AND a.mandator_id = mandator_id AND f.created >= since
    AND fn_IsDataExchangeAreaOfUser(a.id, intUserCn)
  ORDER BY i.title, f.created;
END //

DELIMITER ;
