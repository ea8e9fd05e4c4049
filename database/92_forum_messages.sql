-- Forum messages (BOForums): the size of a forum's attachments, and deleting a message with its replies.

DELIMITER //

-- The bytes of all attachments of the forum's messages, as the return value.
CREATE PROCEDURE sp_ForumCalculateTotalAttachmentSize(IN forum_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  SELECT IFNULL(SUM(LENGTH(m.doc)), 0) INTO RETURN_VALUE
  FROM tblForumThreadMessages m JOIN tblForumThreads t ON t.id = m.forumThread_id WHERE t.forum_id = forum_id;
END //

-- Deletes a message with its replies (a thread's first message with its thread), as sp_DeleteForumMessagePhysical.
CREATE PROCEDURE sp_DeleteForumMessagesPhysical(IN message_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  CALL sp_DeleteForumMessagePhysical(message_id, NULL, RETURN_VALUE);
END //

DELIMITER ;
