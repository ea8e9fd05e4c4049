-- Who hears of new forum entries (BOForums.GetUsersForForumNotifications): the forum's users who want forum
-- reminders (tblUserEMailReminderSettings) at once, or daily for a report, and the managers of its target groups and
-- the tutors of the forum.

DELIMITER //

-- The users to notify of an entry in the forum: for an announcement those who want forum reminders at once (and those
-- who want them daily with includeDailySubscribedUsers), for a report (isReport) those who want them daily; with
-- includeTGMsOrTutors also the managers of the forum's target groups (isTGM) and its tutors (isTutor).
CREATE PROCEDURE sp_GetUsersForForumNotifications(IN forum_id CHAR(36), IN includeDailySubscribedUsers BOOLEAN, IN includeTGMsOrTutors BOOLEAN,
  IN isReport BOOLEAN)
BEGIN
  SELECT u.user_id, u.descUserCn AS logonname, u.firstname, u.lastname, u.email, u.Language_ID AS language_id,
    CAST(MAX(n.isTGM) AS INT) AS isTGM, CAST(MAX(n.isTutor) AS INT) AS isTutor
  FROM (
    SELECT s.user_id, 0 AS isTGM, 0 AS isTutor FROM tblUserEMailReminderSettings s
    WHERE fn_IsForumOfUser(forum_id, s.user_id)
      AND IF(isReport, s.remindForumDaily, s.remindForumASAP OR (includeDailySubscribedUsers AND s.remindForumDaily))
    UNION ALL
    SELECT m.user_id, 1, 0 FROM tblForumTargetGroups t JOIN tblTargetGroupManagers m ON m.targetGroup_id = t.targetGroup_id
    WHERE t.forum_id = forum_id AND includeTGMsOrTutors
    UNION ALL
    SELECT r.user_id, 0, 1 FROM tblItemTutors r WHERE r.item_id = forum_id AND includeTGMsOrTutors
  ) n JOIN tblUsers u ON u.user_id = n.user_id
  WHERE u.deleted IS NULL AND u.isBlocked = 0 AND u.email IS NOT NULL
  GROUP BY u.user_id, u.descUserCn, u.firstname, u.lastname, u.email, u.Language_ID
  ORDER BY u.lastname, u.firstname;
END //

DELIMITER ;
