-- Forums as a user sees them (BOForums): which forums are the user's, the messages in them that the user has not
-- read yet, and marking the threads' first messages read.

DELIMITER //

-- Whether a forum is the user's: of the user's mandator, for everyone or for one of the user's target groups now or
-- for a theme assigned to the user (as sp_GetMessages decides for news).
CREATE FUNCTION fn_IsForumOfUser(forum_id CHAR(36), user_id INT) RETURNS BOOLEAN
READS SQL DATA
BEGIN
  RETURN EXISTS (SELECT 1 FROM tblForums f JOIN tblUsers u ON u.user_id = user_id AND u.mandator_id = f.mandator_id
    WHERE f.id = forum_id AND (f.dependencyType_id = 0
      OR (f.dependencyType_id = 1 AND EXISTS (SELECT 1 FROM tblForumTargetGroups t JOIN tblTargetGroupUsers g ON g.targetGroup_id = t.targetGroup_id
            WHERE t.forum_id = f.id AND g.user_id = user_id AND (g.validFrom IS NULL OR g.validFrom <= NOW(3)) AND (g.validTo IS NULL OR g.validTo >= NOW(3))))
      OR (f.dependencyType_id = 2 AND EXISTS (SELECT 1 FROM tblForumThemes t JOIN tblUserItemAssignments a ON a.item_id = t.theme_id
            WHERE t.forum_id = f.id AND a.user_id = user_id))));
END //

-- The user's forums of the mandator and dependency type with their item's title, their threads and messages, the
-- messages the user has not read and when the last was written.
CREATE PROCEDURE sp_GetForums(IN mandator_id CHAR(36), IN intUserCn INT, IN dependencyType_id INT)
BEGIN
  SELECT f.id, f.mandator_id, f.parent_id, f.dependencyType_id, i.title, i.titleForLearners, f.created,
    (SELECT COUNT(*) FROM tblForumThreads t WHERE t.forum_id = f.id) AS threadCount,
    COUNT(m.id) AS messageCount,
    SUM(CASE WHEN m.id IS NOT NULL AND r.message_id IS NULL THEN 1 ELSE 0 END) AS newMessageCount,
    MAX(m.created) AS lastMessageDate
  FROM tblForums f
    LEFT JOIN tblItems i ON i.id = f.id
    LEFT JOIN tblForumThreads t ON t.forum_id = f.id
    LEFT JOIN tblForumThreadMessages m ON m.forumThread_id = t.id
    LEFT JOIN tblForumMessagesRead r ON r.message_id = m.id AND r.user_id = intUserCn
  WHERE f.mandator_id = mandator_id AND f.dependencyType_id = dependencyType_id AND fn_IsForumOfUser(f.id, intUserCn)
  GROUP BY f.id, f.mandator_id, f.parent_id, f.dependencyType_id, i.title, i.titleForLearners, f.created
  ORDER BY i.title;
END //

-- The number of messages in the user's forums that the user has not read.
CREATE PROCEDURE sp_ForumUserIsNewMessage(IN user_id INT, INOUT messageCount INT)
BEGIN
  SELECT COUNT(*) INTO messageCount
  FROM tblForumThreadMessages m JOIN tblForumThreads t ON t.id = m.forumThread_id
  WHERE fn_IsForumOfUser(t.forum_id, user_id)
    AND NOT EXISTS (SELECT 1 FROM tblForumMessagesRead r WHERE r.message_id = m.id AND r.user_id = user_id);
END //

-- Marks the first message of every thread in the user's forums of the mandator read by the user.
CREATE PROCEDURE sp_ForumMarkTopLevelEntriesRead(IN user_id INT, IN mandator_id CHAR(36))
BEGIN
  INSERT IGNORE INTO tblForumMessagesRead (message_id, user_id)
  SELECT m.id, user_id
  FROM tblForumThreadMessages m JOIN tblForumThreads t ON t.id = m.forumThread_id JOIN tblForums f ON f.id = t.forum_id
  WHERE m.parent_id IS NULL AND f.mandator_id = mandator_id AND fn_IsForumOfUser(f.id, user_id);
END //

DELIMITER ;
