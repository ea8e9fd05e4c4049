-- The e-mail reminders a user wants (BOMessages.GetEMailReminderSettings): of appointments, of forum entries at once
-- or daily, of news.

CREATE TABLE tblUserEMailReminderSettings (
  user_id INT NOT NULL PRIMARY KEY,
  remindAppointment BOOLEAN NOT NULL DEFAULT 0,
  remindForumASAP BOOLEAN NOT NULL DEFAULT 0,
  remindForumDaily BOOLEAN NOT NULL DEFAULT 0,
  remindNews BOOLEAN NOT NULL DEFAULT 0
);

DELIMITER //

-- The mandator's users (of a target group now, unless intTargetGroup is 0) with their reminder settings: those who
-- want every reminder whose filter is set.
CREATE PROCEDURE sp_GetUserEMailReminderSettings(IN mandator_id CHAR(36), IN intTargetGroup INT, IN filterRemindAppointment BOOLEAN,
  IN filterRemindForumASAP BOOLEAN, IN filterRemindForumDaily BOOLEAN, IN filterRemindNews BOOLEAN)
BEGIN
  SELECT u.user_id AS intUserCn, u.descUserCn, u.firstname AS Vorname, u.lastname AS Nachname, u.email, u.Language_ID,
    IFNULL(s.remindAppointment, 0) AS remindAppointment, IFNULL(s.remindForumASAP, 0) AS remindForumASAP,
    IFNULL(s.remindForumDaily, 0) AS remindForumDaily, IFNULL(s.remindNews, 0) AS remindNews
  FROM tblUsers u LEFT JOIN tblUserEMailReminderSettings s ON s.user_id = u.user_id
  WHERE (mandator_id IS NULL OR u.mandator_id = mandator_id) AND u.deleted IS NULL AND u.isBlocked = 0
    AND (IFNULL(intTargetGroup, 0) = 0 OR EXISTS (SELECT 1 FROM tblTargetGroupUsers g WHERE g.user_id = u.user_id AND g.targetGroup_id = intTargetGroup
      AND (g.validFrom IS NULL OR g.validFrom <= NOW(3)) AND (g.validTo IS NULL OR g.validTo >= NOW(3))))
    AND (NOT filterRemindAppointment OR s.remindAppointment) AND (NOT filterRemindForumASAP OR s.remindForumASAP)
    AND (NOT filterRemindForumDaily OR s.remindForumDaily) AND (NOT filterRemindNews OR s.remindNews)
  ORDER BY u.lastname, u.firstname;
END //

DELIMITER ;
