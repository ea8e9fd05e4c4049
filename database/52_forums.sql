-- Forums (BOForums): a forum (an item of type 4, made here and saved by sp_SaveItem) for everyone of the mandator or for its target groups or themes,
-- its threads, each with a tree of messages (the thread's first message has no parent), and which user read which
-- message when.

CREATE TABLE tblForums (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  parent_id CHAR(36) NULL,
  dependencyType_id INT NOT NULL DEFAULT 0,
  remind_admins INT NOT NULL DEFAULT 0,
  remind_receipients LONGTEXT NULL,
  recipientsNotifications INT NOT NULL DEFAULT 0,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  createdBy_user_id INT NULL,
  modified DATETIME(3) NULL,
  modifiedBy_user_id INT NULL
);

CREATE TABLE tblForumTargetGroups (
  forum_id CHAR(36) NOT NULL,
  targetGroup_id INT NOT NULL,
  PRIMARY KEY (forum_id, targetGroup_id)
);

CREATE TABLE tblForumThemes (
  forum_id CHAR(36) NOT NULL,
  theme_id CHAR(36) NOT NULL,
  PRIMARY KEY (forum_id, theme_id)
);

CREATE TABLE tblForumThreads (
  id CHAR(36) NOT NULL PRIMARY KEY,
  forum_id CHAR(36) NOT NULL,
  title VARCHAR(1000) NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  createdBy_user_id INT NULL
);

CREATE TABLE tblForumThreadMessages (
  id CHAR(36) NOT NULL PRIMARY KEY,
  forumThread_id CHAR(36) NOT NULL,
  parent_id CHAR(36) NULL,
  title VARCHAR(1000) NULL,
  body LONGTEXT NULL,
  doc LONGBLOB NULL,
  docName VARCHAR(400) NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  createdBy_user_id INT NULL,
  modified DATETIME(3) NULL,
  modifiedBy_user_id INT NULL,
  reminderSent BOOLEAN NOT NULL DEFAULT 0
);

CREATE TABLE tblForumMessagesRead (
  message_id CHAR(36) NOT NULL,
  user_id INT NOT NULL,
  readDate DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  PRIMARY KEY (message_id, user_id)
);

DELIMITER //

CREATE PROCEDURE sp_CreateForum(IN mandator_id CHAR(36), IN parent_id CHAR(36), IN dependencyType_id INT, IN remind_admins INT,
  IN remind_receipients LONGTEXT, IN current_user_id INT, OUT forum_id CHAR(36), IN recipientsNotifications INT)
BEGIN
  SET forum_id = UUID();
  INSERT INTO tblItems (id, mandator_id, itemType_id) VALUES (forum_id, mandator_id, 4);
  INSERT INTO tblForums (id, mandator_id, parent_id, dependencyType_id, remind_admins, remind_receipients, recipientsNotifications, createdBy_user_id)
  VALUES (forum_id, mandator_id, parent_id, IFNULL(dependencyType_id, 0), IFNULL(remind_admins, 0), remind_receipients, IFNULL(recipientsNotifications, 0), current_user_id);
END //

CREATE PROCEDURE sp_ChangeForum(IN forum_id CHAR(36), IN remind_admins INT, IN remind_receipients LONGTEXT, IN current_user_id INT,
  IN recipientsNotifications INT, OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblForums f SET f.remind_admins = IFNULL(remind_admins, 0), f.remind_receipients = remind_receipients,
    f.recipientsNotifications = IFNULL(recipientsNotifications, f.recipientsNotifications), f.modified = NOW(3), f.modifiedBy_user_id = current_user_id
  WHERE f.id = forum_id;
  SET RETURN_VALUE = IF(EXISTS (SELECT 1 FROM tblForums f WHERE f.id = forum_id), 0, 1);
END //

-- A forum with its item's title and its settings.
CREATE PROCEDURE sp_GetForum(IN forum_id CHAR(36))
BEGIN
  SELECT f.id, f.mandator_id, f.parent_id, f.dependencyType_id, f.remind_admins, f.remind_receipients, f.recipientsNotifications,
    i.title, i.titleForLearners, f.created
  FROM tblForums f LEFT JOIN tblItems i ON i.id = f.id WHERE f.id = forum_id;
END //

CREATE PROCEDURE sp_DeleteForumPhysical(IN forum_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  DELETE r FROM tblForumMessagesRead r JOIN tblForumThreadMessages m ON m.id = r.message_id JOIN tblForumThreads t ON t.id = m.forumThread_id
  WHERE t.forum_id = forum_id;
  DELETE m FROM tblForumThreadMessages m JOIN tblForumThreads t ON t.id = m.forumThread_id WHERE t.forum_id = forum_id;
  DELETE FROM tblForumThreads WHERE tblForumThreads.forum_id = forum_id;
  DELETE FROM tblForumTargetGroups WHERE tblForumTargetGroups.forum_id = forum_id;
  DELETE FROM tblForumThemes WHERE tblForumThemes.forum_id = forum_id;
  DELETE FROM tblForums WHERE id = forum_id;
  SET RETURN_VALUE = IF(ROW_COUNT() = 1, 0, 1);
  DELETE FROM tblItems WHERE id = forum_id AND itemType_id = 4;
END //

CREATE PROCEDURE sp_ApplyForumToTargetGroup(IN forum_id CHAR(36), IN targetgroup_id INT)
BEGIN
  INSERT IGNORE INTO tblForumTargetGroups (forum_id, targetGroup_id) VALUES (forum_id, targetgroup_id);
END //

CREATE PROCEDURE sp_RemoveForumFromTargetGroup(IN forum_id CHAR(36), IN targetgroup_id INT)
BEGIN
  DELETE FROM tblForumTargetGroups WHERE tblForumTargetGroups.forum_id = forum_id AND (targetgroup_id IS NULL OR tblForumTargetGroups.targetGroup_id = targetgroup_id);
END //

CREATE PROCEDURE sp_ApplyForumToTheme(IN forum_id CHAR(36), IN theme_id CHAR(36))
BEGIN
  INSERT IGNORE INTO tblForumThemes (forum_id, theme_id) VALUES (forum_id, theme_id);
END //

CREATE PROCEDURE sp_RemoveForumFromTheme(IN forum_id CHAR(36), IN theme_id CHAR(36))
BEGIN
  DELETE FROM tblForumThemes WHERE tblForumThemes.forum_id = forum_id AND (theme_id IS NULL OR tblForumThemes.theme_id = theme_id);
END //

-- 1 where the forum is blocked for the user in a module (see sp_ItemBlocking), else 0.
CREATE PROCEDURE fn_IsForumBlockedForUser(IN user_id INT, IN item_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  DECLARE v_moduleTime, v_itemTime, v_precondition BOOLEAN;
  CALL sp_ItemBlocking(user_id, item_id, NULL, v_moduleTime, v_itemTime, v_precondition);
  SET RETURN_VALUE = IF(v_moduleTime OR v_itemTime OR v_precondition, 1, 0);
END //

-- Starts a thread with its first message.
CREATE PROCEDURE sp_CreateForumThread_New(IN forum_id CHAR(36), IN intUserCn INT, IN title VARCHAR(1000), IN body LONGTEXT, OUT thread_id CHAR(36),
  IN doc LONGBLOB, IN docName VARCHAR(400), OUT message_id CHAR(36), OUT RETURN_VALUE INT)
proc: BEGIN
  IF NOT EXISTS (SELECT 1 FROM tblForums f WHERE f.id = forum_id) THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  SET thread_id = UUID();
  SET message_id = UUID();
  INSERT INTO tblForumThreads (id, forum_id, title, createdBy_user_id) VALUES (thread_id, forum_id, title, intUserCn);
  INSERT INTO tblForumThreadMessages (id, forumThread_id, parent_id, title, body, doc, docName, createdBy_user_id)
  VALUES (message_id, thread_id, NULL, title, body, doc, docName, intUserCn);
  INSERT INTO tblForumMessagesRead (message_id, user_id) VALUES (message_id, intUserCn);
  SET RETURN_VALUE = 0;
END //

-- A reply to a message of a thread (to the thread's first message where the parent is empty).
CREATE PROCEDURE sp_CreateForumThreadMessage_New(IN forumThread_id CHAR(36), IN parent_id CHAR(36), IN intUserCn INT, IN title VARCHAR(1000),
  IN body LONGTEXT, OUT message_id CHAR(36), IN doc LONGBLOB, IN docName VARCHAR(400), IN intInternalCall INT, OUT RETURN_VALUE INT)
proc: BEGIN
  DECLARE v_parent CHAR(36) DEFAULT NULLIF(parent_id, '00000000-0000-0000-0000-000000000000');
  IF NOT EXISTS (SELECT 1 FROM tblForumThreads t WHERE t.id = forumThread_id) THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  IF v_parent IS NULL THEN
    SELECT m.id INTO v_parent FROM tblForumThreadMessages m WHERE m.forumThread_id = forumThread_id AND m.parent_id IS NULL LIMIT 1;
  ELSEIF NOT EXISTS (SELECT 1 FROM tblForumThreadMessages m WHERE m.id = v_parent AND m.forumThread_id = forumThread_id) THEN
    SET RETURN_VALUE = 2;
    LEAVE proc;
  END IF;
  SET message_id = UUID();
  INSERT INTO tblForumThreadMessages (id, forumThread_id, parent_id, title, body, doc, docName, createdBy_user_id)
  VALUES (message_id, forumThread_id, v_parent, title, body, doc, docName, intUserCn);
  INSERT INTO tblForumMessagesRead (message_id, user_id) VALUES (message_id, intUserCn);
  SET RETURN_VALUE = 0;
END //

CREATE PROCEDURE sp_ChangeForumThreadMessage(IN message_id CHAR(36), IN title VARCHAR(1000), IN body LONGTEXT, IN current_user_id INT, OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblForumThreadMessages m SET m.title = title, m.body = body, m.modified = NOW(3), m.modifiedBy_user_id = current_user_id WHERE m.id = message_id;
  SET RETURN_VALUE = IF(EXISTS (SELECT 1 FROM tblForumThreadMessages m WHERE m.id = message_id), 0, 1);
END //

-- The threads of a forum with their first message, number of replies and last post.
CREATE PROCEDURE sp_GetForumThreads_New(IN forum_id CHAR(36))
BEGIN
  SELECT t.id, t.forum_id, t.title, t.created, t.createdBy_user_id, r.id AS message_id,
    TRIM(CONCAT(IFNULL(u.firstname, ''), ' ', IFNULL(u.lastname, ''))) AS author,
    (SELECT COUNT(*) FROM tblForumThreadMessages m WHERE m.forumThread_id = t.id AND m.parent_id IS NOT NULL) AS replies,
    (SELECT MAX(m.created) FROM tblForumThreadMessages m WHERE m.forumThread_id = t.id) AS lastPost
  FROM tblForumThreads t
  LEFT JOIN tblForumThreadMessages r ON r.forumThread_id = t.id AND r.parent_id IS NULL
  LEFT JOIN tblUsers u ON u.user_id = t.createdBy_user_id
  WHERE t.forum_id = forum_id
  ORDER BY lastPost DESC;
END //

-- The same with whether the user has read every message of the thread.
CREATE PROCEDURE sp_GetForumThreads(IN forum_id CHAR(36), IN user_id INT)
BEGIN
  SELECT t.id, t.forum_id, t.title, t.created, t.createdBy_user_id,
    (SELECT COUNT(*) FROM tblForumThreadMessages m WHERE m.forumThread_id = t.id) AS messages,
    (SELECT COUNT(*) FROM tblForumThreadMessages m WHERE m.forumThread_id = t.id
      AND NOT EXISTS (SELECT 1 FROM tblForumMessagesRead r WHERE r.message_id = m.id AND r.user_id = user_id)) AS unread
  FROM tblForumThreads t WHERE t.forum_id = forum_id ORDER BY t.created DESC;
END //

-- The messages of a thread, each after its parent (sortOrder 1: newest replies first), with its depth and whether the
-- user has read it.
CREATE PROCEDURE sp_GetForumThreadMessages_New(IN thread_id CHAR(36), IN returnBody INT, IN user_id INT, IN sortOrder INT)
BEGIN
  WITH RECURSIVE tree AS (
    SELECT m.id, 0 AS level, CAST(DATE_FORMAT(m.created, '%Y%m%d%H%i%s%f') AS CHAR(2000)) AS path
    FROM tblForumThreadMessages m WHERE m.forumThread_id = thread_id AND m.parent_id IS NULL
    UNION ALL
    SELECT m.id, tree.level + 1, CONCAT(tree.path, '/', IF(sortOrder = 1, 99999999999999999999 - CAST(DATE_FORMAT(m.created, '%Y%m%d%H%i%s%f') AS DECIMAL(20)),
      DATE_FORMAT(m.created, '%Y%m%d%H%i%s%f')), m.id)
    FROM tblForumThreadMessages m JOIN tree ON m.parent_id = tree.id
  )
  SELECT m.id, m.forumThread_id, m.parent_id, tree.level, m.title, CASE WHEN returnBody = 1 THEN m.body END AS body, m.docName,
    m.created, m.createdBy_user_id, m.modified, TRIM(CONCAT(IFNULL(u.firstname, ''), ' ', IFNULL(u.lastname, ''))) AS author,
    CAST(EXISTS (SELECT 1 FROM tblForumMessagesRead r WHERE r.message_id = m.id AND r.user_id = user_id) AS INT) AS isRead
  FROM tree JOIN tblForumThreadMessages m ON m.id = tree.id LEFT JOIN tblUsers u ON u.user_id = m.createdBy_user_id
  ORDER BY tree.path;
END //

-- One message (with its attachment where getDoc is 1).
CREATE PROCEDURE sp_GetForumThreadMessage_New(IN message_id CHAR(36), IN getDoc INT)
BEGIN
  SELECT m.id, m.forumThread_id, t.forum_id, m.parent_id, m.title, m.body, m.docName, CASE WHEN getDoc = 1 THEN m.doc END AS doc,
    m.created, m.createdBy_user_id, m.modified
  FROM tblForumThreadMessages m JOIN tblForumThreads t ON t.id = m.forumThread_id WHERE m.id = message_id;
END //

-- The first message of a thread, or of the thread of a message.
CREATE PROCEDURE sp_GetForumTheadMessageRoot(IN thread_id CHAR(36), IN message_id CHAR(36))
BEGIN
  SELECT r.id, r.forumThread_id, r.title, r.created, r.createdBy_user_id
  FROM tblForumThreadMessages r
  WHERE r.parent_id IS NULL AND r.forumThread_id = IFNULL((SELECT m.forumThread_id FROM tblForumThreadMessages m WHERE m.id = message_id), thread_id);
END //

CREATE PROCEDURE sp_ForumMsgRead(IN message_id CHAR(36), IN user_id INT, OUT RETURN_VALUE INT)
BEGIN
  INSERT INTO tblForumMessagesRead (message_id, user_id) VALUES (message_id, user_id) ON DUPLICATE KEY UPDATE readDate = NOW(3);
  SET RETURN_VALUE = 0;
END //

CREATE PROCEDURE sp_IsForumMsgRead(IN message_id CHAR(36), IN user_id INT)
BEGIN
  SELECT COUNT(*) FROM tblForumMessagesRead r WHERE r.message_id = message_id AND r.user_id = user_id;
END //

CREATE PROCEDURE sp_ForumUpdateAllMsgReadDate(IN user_id INT, IN forum_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  INSERT INTO tblForumMessagesRead (message_id, user_id)
  SELECT m.id, user_id FROM tblForumThreadMessages m JOIN tblForumThreads t ON t.id = m.forumThread_id WHERE t.forum_id = forum_id
  ON DUPLICATE KEY UPDATE readDate = NOW(3);
  SET RETURN_VALUE = 0;
END //

-- Deletes a message with its replies (a thread's first message deletes the thread).
CREATE PROCEDURE sp_DeleteForumMessagePhysical(IN message_id CHAR(36), IN user_id INT, OUT RETURN_VALUE INT)
proc: BEGIN
  DECLARE v_thread CHAR(36);
  DECLARE v_parent CHAR(36);
  SELECT m.forumThread_id, m.parent_id INTO v_thread, v_parent FROM tblForumThreadMessages m WHERE m.id = message_id;
  IF v_thread IS NULL THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  DROP TEMPORARY TABLE IF EXISTS tmpForumDelete;
  CREATE TEMPORARY TABLE tmpForumDelete AS
    WITH RECURSIVE tree AS (SELECT message_id AS id UNION ALL SELECT m.id FROM tblForumThreadMessages m JOIN tree ON m.parent_id = tree.id)
    SELECT id FROM tree;
  DELETE r FROM tblForumMessagesRead r JOIN tmpForumDelete d ON d.id = r.message_id;
  DELETE m FROM tblForumThreadMessages m JOIN tmpForumDelete d ON d.id = m.id;
  DROP TEMPORARY TABLE tmpForumDelete;
  IF v_parent IS NULL THEN
    DELETE FROM tblForumThreads WHERE id = v_thread;
  END IF;
  SET RETURN_VALUE = 0;
END //

-- Number of messages and of messages the user has not read, per thread of a forum.
CREATE PROCEDURE sp_GetForumThreadMessageCount(IN forum_id CHAR(36), IN user_id INT)
BEGIN
  SELECT t.id AS thread_id, COUNT(m.id) AS messageCount,
    SUM(CASE WHEN m.id IS NOT NULL AND r.message_id IS NULL THEN 1 ELSE 0 END) AS unreadCount
  FROM tblForumThreads t LEFT JOIN tblForumThreadMessages m ON m.forumThread_id = t.id
  LEFT JOIN tblForumMessagesRead r ON r.message_id = m.id AND r.user_id = user_id
  WHERE t.forum_id = forum_id GROUP BY t.id;
END //

DELIMITER ;

