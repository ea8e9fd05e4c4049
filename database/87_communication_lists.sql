-- The lists of the communication area: forums (a user's forums and latest postings, the administration's forum list
-- with its target groups and themes, the messages of a period for the reminder report), data-exchange areas (a member's
-- areas, the administration's list, an area's target groups, changing an area, searching its entries, the latest
-- entries) and the administration's paged news list.
-- Paging as everywhere: cursorPos rows are skipped (from 0), recordsPerPage rows are given (all where NULL).
-- The administration lists' sortOrder (BOForums.ForumSortOrder, DataExchangeSortSpec): 0/1 created, 2/3 title,
-- 4/5 title for learners, 6/7 created by, 8/9 modified by, 10/11 modified, each ascending then descending.

DELIMITER //

-- The titles of a forum's, area's or message's target groups (kind 'forum', 'area', 'message'), by title, separated by
-- ', '; the first maxCount of them where maxCount is set.
CREATE FUNCTION fn_CommunicationTargetGroupTitles(kind VARCHAR(10), owner_id CHAR(36), maxCount INT) RETURNS LONGTEXT
READS SQL DATA
BEGIN
  RETURN (SELECT GROUP_CONCAT(x.title ORDER BY x.title SEPARATOR ', ')
    FROM (SELECT g.title, ROW_NUMBER() OVER (ORDER BY g.title) AS n FROM tblTargetGroups g
          WHERE g.isTempVersion = 0 AND g.id IN (
            SELECT t.targetGroup_id FROM tblForumTargetGroups t WHERE kind = 'forum' AND t.forum_id = owner_id
            UNION SELECT t.targetGroup_id FROM tblDataExchangeAreaTargetGroups t WHERE kind = 'area' AND t.area_id = owner_id
            UNION SELECT t.targetGroup_id FROM tblMessageTargetGroups t WHERE kind = 'message' AND t.message_id = owner_id)) x
    WHERE maxCount IS NULL OR x.n <= maxCount);
END //

-- The titles of a forum's themes as fn_CommunicationTargetGroupTitles gives target groups.
CREATE FUNCTION fn_ForumThemeTitles(forum_id CHAR(36), maxCount INT) RETURNS LONGTEXT
READS SQL DATA
BEGIN
  RETURN (SELECT GROUP_CONCAT(x.title ORDER BY x.title SEPARATOR ', ')
    FROM (SELECT h.title, ROW_NUMBER() OVER (ORDER BY h.title) AS n FROM tblForumThemes t JOIN tblThemes h ON h.id = t.theme_id AND h.isTempVersion = 0
          WHERE t.forum_id = forum_id) x
    WHERE maxCount IS NULL OR x.n <= maxCount);
END //

-- Whether the target group manager (NULL: anyone) manages one of the target groups of a forum, area or message.
CREATE FUNCTION fn_CommunicationManagedByTgm(kind VARCHAR(10), owner_id CHAR(36), tgm_user_id INT) RETURNS BOOLEAN
READS SQL DATA
BEGIN
  RETURN tgm_user_id IS NULL OR EXISTS (SELECT 1 FROM tblTargetGroupManagers m WHERE m.user_id = tgm_user_id AND m.targetGroup_id IN (
    SELECT t.targetGroup_id FROM tblForumTargetGroups t WHERE kind = 'forum' AND t.forum_id = owner_id
    UNION SELECT t.targetGroup_id FROM tblDataExchangeAreaTargetGroups t WHERE kind = 'area' AND t.area_id = owner_id
    UNION SELECT t.targetGroup_id FROM tblMessageTargetGroups t WHERE kind = 'message' AND t.message_id = owner_id));
END //

-- The user's forums of the mandator (those of the target group only, where one is given), with their threads and
-- messages, the messages the user has not read and when the last was written.
CREATE PROCEDURE sp_ForumGetForumsForUser(IN user_id INT, IN mandator_id CHAR(36), IN targetGroup_id INT)
BEGIN
  SELECT f.id, f.dependencyType_id, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners, f.created,
    (SELECT COUNT(*) FROM tblForumThreads t WHERE t.forum_id = f.id) AS threadCount,
    COUNT(m.id) AS messageCount,
    SUM(CASE WHEN m.id IS NOT NULL AND r.message_id IS NULL THEN 1 ELSE 0 END) AS newMessageCount,
    MAX(m.created) AS lastMessageDate
  FROM tblForums f
    LEFT JOIN tblItems i ON i.id = f.id AND i.isTempVersion = 0
    LEFT JOIN tblForumThreads t ON t.forum_id = f.id
    LEFT JOIN tblForumThreadMessages m ON m.forumThread_id = t.id
    LEFT JOIN tblForumMessagesRead r ON r.message_id = m.id AND r.user_id = user_id
  WHERE f.mandator_id = mandator_id AND fn_IsForumOfUser(f.id, user_id)
    AND (targetGroup_id IS NULL OR EXISTS (SELECT 1 FROM tblForumTargetGroups g WHERE g.forum_id = f.id AND g.targetGroup_id = targetGroup_id))
  GROUP BY f.id, f.dependencyType_id, i.title, i.titleForLearners, f.created
  ORDER BY IFNULL(i.titleForLearners, i.title);
END //

-- The page of the administration's list in the temporary table adminList: rows whose search_filter column (title,
-- titleForLearners, createdBy, modifiedBy) is like search_text and whose titles are like globalSearch, in the list's sort order.
CREATE PROCEDURE sp_PageAdministrationList(IN search_filter VARCHAR(64), IN search_text VARCHAR(255), IN globalSearch VARCHAR(255),
  IN sortOrder INT, IN skipRows INT, IN takeRows INT, OUT recordsInDatabase INT)
BEGIN
  DELETE l FROM adminList l
  WHERE (IFNULL(search_text, '') <> '' AND NOT IFNULL(CASE search_filter WHEN 'titleForLearners' THEN l.titleForLearners WHEN 'createdBy' THEN l.createdBy
      WHEN 'modifiedBy' THEN l.modifiedBy ELSE l.title END, '') LIKE fn_LikePattern(search_text))
    OR (IFNULL(globalSearch, '') <> '' AND NOT (IFNULL(l.title, '') LIKE fn_LikePattern(globalSearch) OR IFNULL(l.titleForLearners, '') LIKE fn_LikePattern(globalSearch)));
  SELECT COUNT(*) INTO recordsInDatabase FROM adminList;
  SELECT * FROM adminList l
  ORDER BY
    CASE sortOrder WHEN 0 THEN l.created WHEN 10 THEN l.modified END ASC,
    CASE sortOrder WHEN 1 THEN l.created WHEN 11 THEN l.modified END DESC,
    CASE sortOrder WHEN 2 THEN l.title WHEN 4 THEN l.titleForLearners WHEN 6 THEN l.createdBy WHEN 8 THEN l.modifiedBy END ASC,
    CASE sortOrder WHEN 3 THEN l.title WHEN 5 THEN l.titleForLearners WHEN 7 THEN l.createdBy WHEN 9 THEN l.modifiedBy END DESC,
    l.title
  LIMIT skipRows, takeRows;
END //

-- The administration's page of the mandator's forums of a dependency type: of a target group manager's target groups
-- where tgm_user_id is set, of a target group or theme where given, whose search_filter column (title,
-- titleForLearners, createdBy, modifiedBy) is like search_text, whose titles are like globalSearch.
CREATE PROCEDURE sp_GetForumList(IN mandator_id CHAR(36), IN tgm_user_id INT, IN search_filter VARCHAR(64), IN search_text VARCHAR(255),
  IN dependencyType_id INT, IN language_id INT, IN sortOrder INT, IN cursorPos INT, IN globalSearch VARCHAR(255), IN targetGroupId INT,
  IN themeId CHAR(36), OUT recordsInDatabase INT, IN recordsPerPage INT)
BEGIN
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(cursorPos, 0), 0);
  DECLARE takeRows INT DEFAULT IFNULL(recordsPerPage, 2147483647);
  DROP TEMPORARY TABLE IF EXISTS adminList;
  CREATE TEMPORARY TABLE adminList AS
    SELECT f.id, f.parent_id, f.dependencyType_id, i.title, i.titleForLearners, f.remind_admins, f.remind_receipients, f.recipientsNotifications,
      i.created, fn_UserName(i.createdBy_user_id) AS createdBy, i.modified, fn_UserName(i.modifiedBy_user_id) AS modifiedBy,
      fn_CommunicationTargetGroupTitles('forum', f.id, NULL) AS targetGroups, fn_CommunicationTargetGroupTitles('forum', f.id, 2) AS firstTwoTargetGroups,
      fn_ForumThemeTitles(f.id, NULL) AS themes, fn_ForumThemeTitles(f.id, 2) AS firstTwoThemes
    FROM tblForums f LEFT JOIN tblItems i ON i.id = f.id AND i.isTempVersion = 0
    WHERE f.mandator_id = mandator_id AND (dependencyType_id IS NULL OR f.dependencyType_id = dependencyType_id)
      AND fn_CommunicationManagedByTgm('forum', f.id, tgm_user_id)
      AND (targetGroupId IS NULL OR EXISTS (SELECT 1 FROM tblForumTargetGroups t WHERE t.forum_id = f.id AND t.targetGroup_id = targetGroupId))
      AND (themeId IS NULL OR EXISTS (SELECT 1 FROM tblForumThemes t WHERE t.forum_id = f.id AND t.theme_id = themeId));
  CALL sp_PageAdministrationList(search_filter, search_text, globalSearch, sortOrder, skipRows, takeRows, recordsInDatabase);
  DROP TEMPORARY TABLE adminList;
END //

-- A forum's target groups (all of the mandator's with intGetAllTargetGroups, else the assigned ones; only those the
-- target group manager manages where tgm_user_id is set), each marked assigned or not.
CREATE PROCEDURE sp_GetTargetGroupsForForum(IN forum_id CHAR(36), IN mandator_id CHAR(36), IN intGetAllTargetGroups INT, IN tgm_user_id INT)
BEGIN
  SELECT g.id, g.id AS targetGroup_id, g.title, g.titleForLearnersAdmin AS titleForLearners,
    CAST(EXISTS (SELECT 1 FROM tblForumTargetGroups t WHERE t.forum_id = forum_id AND t.targetGroup_id = g.id) AS INT) AS assigned
  FROM tblTargetGroups g
  WHERE g.mandator_id = mandator_id AND g.isTempVersion = 0
    AND (intGetAllTargetGroups = 1 OR EXISTS (SELECT 1 FROM tblForumTargetGroups t WHERE t.forum_id = forum_id AND t.targetGroup_id = g.id))
    AND (tgm_user_id IS NULL OR EXISTS (SELECT 1 FROM tblTargetGroupManagers m WHERE m.targetGroup_id = g.id AND m.user_id = tgm_user_id))
  ORDER BY g.title;
END //

-- The themes of a forum; without a forum every theme of the mandator; each marked assigned or not.
CREATE PROCEDURE sp_GetThemesForForum(IN forum_id CHAR(36), IN mandator_id CHAR(36))
BEGIN
  SELECT h.id, h.id AS theme_id, h.title, IFNULL(h.titleForLearners, h.title) AS titleForLearners,
    CAST(EXISTS (SELECT 1 FROM tblForumThemes t WHERE t.forum_id = forum_id AND t.theme_id = h.id) AS INT) AS assigned
  FROM tblThemes h
  WHERE h.mandator_id = mandator_id AND h.isTempVersion = 0
    AND (forum_id IS NULL OR EXISTS (SELECT 1 FROM tblForumThemes t WHERE t.forum_id = forum_id AND t.theme_id = h.id))
  ORDER BY h.title;
END //

-- The messages written in the mandator's forums from startDT until endDT (either open where NULL), with their forum
-- and thread; with onlyUnsentReminders those no reminder was sent for yet.
CREATE PROCEDURE sp_GetForumsThreadsMessages(IN mandantId CHAR(36), IN startDT DATETIME(3), IN endDT DATETIME(3), IN onlyUnsentReminders BOOLEAN)
BEGIN
  SELECT f.id AS forum_id, i.title AS forumTitle, t.id AS thread_id, t.title AS threadTitle, m.id, m.id AS message_id, m.parent_id, m.title,
    m.body, m.created, m.createdBy_user_id, fn_UserName(m.createdBy_user_id) AS author, m.reminderSent
  FROM tblForumThreadMessages m JOIN tblForumThreads t ON t.id = m.forumThread_id JOIN tblForums f ON f.id = t.forum_id
    LEFT JOIN tblItems i ON i.id = f.id AND i.isTempVersion = 0
  WHERE f.mandator_id = mandantId AND (startDT IS NULL OR m.created >= startDT) AND (endDT IS NULL OR m.created <= endDT)
    AND (NOT IFNULL(onlyUnsentReminders, 0) OR m.reminderSent = 0)
  ORDER BY i.title, t.created, m.created;
END //

-- The newest maxCount messages in the user's forums of the mandator, with whether the user has read them.
CREATE PROCEDURE sp_GetLatestForumMessages(IN user_id INT, IN mandator_id CHAR(36), IN maxCount INT)
BEGIN
  SELECT m.id, m.forumThread_id, t.forum_id, IFNULL(i.titleForLearners, i.title) AS forumTitle, t.title AS threadTitle, m.title, m.created,
    m.createdBy_user_id, fn_UserName(m.createdBy_user_id) AS author,
    CAST(EXISTS (SELECT 1 FROM tblForumMessagesRead r WHERE r.message_id = m.id AND r.user_id = user_id) AS INT) AS isRead
  FROM tblForumThreadMessages m JOIN tblForumThreads t ON t.id = m.forumThread_id JOIN tblForums f ON f.id = t.forum_id
    LEFT JOIN tblItems i ON i.id = f.id AND i.isTempVersion = 0
  WHERE f.mandator_id = mandator_id AND fn_IsForumOfUser(f.id, user_id)
  ORDER BY m.created DESC
  LIMIT maxCount;
END //

-- The threads of the user's forums of the mandator that were posted to last, maxRecords of them, each with its last
-- posting, its author and the number of messages.
CREATE PROCEDURE sp_GetLatestForumPostings(IN user_id INT, IN mandator_id CHAR(36), IN maxRecords INT)
BEGIN
  SELECT t.id AS thread_id, t.forum_id, IFNULL(i.titleForLearners, i.title) AS forumTitle, t.title AS threadTitle, m.id AS message_id, m.title,
    m.created, m.createdBy_user_id, fn_UserName(m.createdBy_user_id) AS author,
    (SELECT COUNT(*) FROM tblForumThreadMessages c WHERE c.forumThread_id = t.id) AS messageCount
  FROM tblForumThreads t JOIN tblForums f ON f.id = t.forum_id
    JOIN tblForumThreadMessages m ON m.id = (SELECT l.id FROM tblForumThreadMessages l WHERE l.forumThread_id = t.id ORDER BY l.created DESC, l.id LIMIT 1)
    LEFT JOIN tblItems i ON i.id = f.id AND i.isTempVersion = 0
  WHERE f.mandator_id = mandator_id AND fn_IsForumOfUser(f.id, user_id)
  ORDER BY m.created DESC
  LIMIT maxRecords;
END //

-- Changes an area's upload option and parent (none: a root area). 1: no such area.
CREATE PROCEDURE sp_ChangeDataExchangeArea(IN area_id CHAR(36), IN enableLearnerUpload BOOLEAN, IN parent_id CHAR(36), IN current_user_id INT,
  OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblDataExchangeAreas a SET a.enableLearnerUpload = IFNULL(enableLearnerUpload, 0), a.parent_id = parent_id WHERE a.id = area_id;
  SET RETURN_VALUE = IF(EXISTS (SELECT 1 FROM tblDataExchangeAreas a WHERE a.id = area_id), 0, 1);
END //

-- The areas of the mandator that the user may see, with their entries and the newest entry's date.
CREATE PROCEDURE sp_GetDataExchangeAreas(IN mandator_id CHAR(36), IN user_id INT)
BEGIN
  SELECT a.id, a.parent_id, a.dependencyType_id, a.enableLearnerUpload, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners,
    (SELECT COUNT(*) FROM tblFiles f WHERE f.area_id = a.id AND f.fileClass = 1) AS fileCount,
    (SELECT MAX(f.created) FROM tblFiles f WHERE f.area_id = a.id AND f.fileClass = 1) AS lastFileDate
  FROM tblDataExchangeAreas a LEFT JOIN tblItems i ON i.id = a.id AND i.isTempVersion = 0
  WHERE a.mandator_id = mandator_id AND fn_IsDataExchangeAreaOfUser(a.id, user_id)
  ORDER BY IFNULL(i.titleForLearners, i.title);
END //

-- The administration's page of the mandator's areas of a dependency type, filtered as sp_GetForumList filters forums;
-- tgm_user_id (sent for every user without PFUSelection) keeps only those of the areas depending on target groups
-- (dependencyType 1) that belong to one of the manager's groups: the others have no target groups to manage.
CREATE PROCEDURE sp_GetDataExchangeAreasEx(IN mandator_id CHAR(36), IN tgm_user_id INT, IN search_filter VARCHAR(64), IN search_text VARCHAR(255),
  IN dependencyType_id INT, IN sortOrder INT, IN cursorPos INT, IN globalSearch VARCHAR(255), IN targetGroupId INT, IN recordsPerPage INT,
  OUT recordsInDatabase INT)
BEGIN
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(cursorPos, 0), 0);
  DECLARE takeRows INT DEFAULT IFNULL(recordsPerPage, 2147483647);
  DROP TEMPORARY TABLE IF EXISTS adminList;
  CREATE TEMPORARY TABLE adminList AS
    SELECT a.id, a.parent_id, a.dependencyType_id, a.enableLearnerUpload, i.title, i.titleForLearners,
      i.created, fn_UserName(i.createdBy_user_id) AS createdBy, i.modified, fn_UserName(i.modifiedBy_user_id) AS modifiedBy,
      fn_CommunicationTargetGroupTitles('area', a.id, NULL) AS targetGroups, fn_CommunicationTargetGroupTitles('area', a.id, 2) AS firstTwoTargetGroups,
      (SELECT COUNT(*) FROM tblFiles f WHERE f.area_id = a.id AND f.fileClass = 1) AS fileCount
    FROM tblDataExchangeAreas a LEFT JOIN tblItems i ON i.id = a.id AND i.isTempVersion = 0
    WHERE a.mandator_id = mandator_id AND (dependencyType_id IS NULL OR a.dependencyType_id = dependencyType_id)
      AND (a.dependencyType_id <> 1 OR fn_CommunicationManagedByTgm('area', a.id, tgm_user_id))
      AND (targetGroupId IS NULL OR EXISTS (SELECT 1 FROM tblDataExchangeAreaTargetGroups t WHERE t.area_id = a.id AND t.targetGroup_id = targetGroupId));
  CALL sp_PageAdministrationList(search_filter, search_text, globalSearch, sortOrder, skipRows, takeRows, recordsInDatabase);
  DROP TEMPORARY TABLE adminList;
END //

-- An area's target groups ('1' in assigned_only: the assigned ones, else all of the mandator's; only those the target
-- group manager manages where tgm_user_id is set), each marked assigned and whether the user is in it now.
CREATE PROCEDURE sp_GetDataExchangeAreasTargetGroups(IN mandator_id CHAR(36), IN area_id CHAR(36), IN assigned_only VARCHAR(1), IN user_id INT,
  IN tgm_user_id INT)
BEGIN
  SELECT g.id AS TargetGroupID, g.title, g.titleForLearnersAdmin AS titleForLearners,
    CAST(EXISTS (SELECT 1 FROM tblDataExchangeAreaTargetGroups t WHERE t.area_id = area_id AND t.targetGroup_id = g.id) AS INT) AS assigned,
    CAST(EXISTS (SELECT 1 FROM tblTargetGroupUsers u WHERE u.targetGroup_id = g.id AND u.user_id = user_id
      AND (u.validFrom IS NULL OR u.validFrom <= NOW(3)) AND (u.validTo IS NULL OR u.validTo >= NOW(3))) AS INT) AS isMember
  FROM tblTargetGroups g
  WHERE g.mandator_id = mandator_id AND g.isTempVersion = 0
    AND (assigned_only <> '1' OR EXISTS (SELECT 1 FROM tblDataExchangeAreaTargetGroups t WHERE t.area_id = area_id AND t.targetGroup_id = g.id))
    AND (tgm_user_id IS NULL OR EXISTS (SELECT 1 FROM tblTargetGroupManagers m WHERE m.targetGroup_id = g.id AND m.user_id = tgm_user_id))
  ORDER BY g.title;
END //

-- The entries of an area (of every area of the mandator where none is given) that the user may see, whose file name,
-- title or description contains search_string, newest first, at most recordsPerPage of them from cursorPos.
CREATE PROCEDURE sp_SearchDataExchangeFile(IN mandator_id CHAR(36), IN user_id INT, IN search_string VARCHAR(512), IN cursorPos INT,
  IN area_id CHAR(36), IN recordsPerPage INT, OUT recordsInDatabase INT)
BEGIN
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(cursorPos, 0), 0);
  DECLARE takeRows INT DEFAULT IFNULL(recordsPerPage, 2147483647);
  DROP TEMPORARY TABLE IF EXISTS fileList;
  CREATE TEMPORARY TABLE fileList AS
    SELECT f.id, f.area_id, IFNULL(i.titleForLearners, i.title) AS areaTitle, f.filename, f.name, f.description, f.mimeType, f.filesize, f.links,
      f.created, f.createdBy_user_id, fn_UserName(f.createdBy_user_id) AS author
    FROM tblFiles f JOIN tblDataExchangeAreas a ON a.id = f.area_id LEFT JOIN tblItems i ON i.id = a.id AND i.isTempVersion = 0
    WHERE a.mandator_id = mandator_id AND f.fileClass = 1 AND (area_id IS NULL OR f.area_id = area_id)
      AND fn_IsDataExchangeAreaOfUser(a.id, user_id)
      AND (IFNULL(search_string, '') = '' OR CONCAT_WS(' ', f.filename, f.name, f.description) LIKE CONCAT('%', search_string, '%'));
  SELECT COUNT(*) INTO recordsInDatabase FROM fileList;
  SELECT * FROM fileList l ORDER BY l.created DESC LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE fileList;
END //

-- The newest maxCount entries of the areas of the mandator that the user may see, without those the user put away.
CREATE PROCEDURE sp_GetLatestDataExchangePostings(IN user_id INT, IN mandator_id CHAR(36), IN maxCount INT)
BEGIN
  SELECT f.id, f.area_id, IFNULL(i.titleForLearners, i.title) AS areaTitle, f.filename, f.name, f.description, f.mimeType, f.filesize,
    f.created, f.createdBy_user_id, fn_UserName(f.createdBy_user_id) AS author
  FROM tblFiles f JOIN tblDataExchangeAreas a ON a.id = f.area_id LEFT JOIN tblItems i ON i.id = a.id AND i.isTempVersion = 0
  WHERE a.mandator_id = mandator_id AND f.fileClass = 1 AND fn_IsDataExchangeAreaOfUser(a.id, user_id)
    AND NOT EXISTS (SELECT 1 FROM tblDataExchangeFileHistory h WHERE h.file_id = f.id AND h.user_id = user_id)
  ORDER BY f.created DESC
  LIMIT maxCount;
END //

-- The administration's page of the mandator's messages of a type and dependency type (of a target group manager's
-- target groups where tgm_user_id is set, of a target group where given), whose title and last editor are like
-- titleFilter and modifiedyBy, in the language (else their first), sorted by orderBy (title, headline, validFrom,
-- validTo, lastModified, lastModifiedBy) ascending (sortOrder 0) or descending (1). allLanguagesAvailable: the message
-- has its text in every language of @mandatorLanguages (temporary table mandatorLanguages). Each row carries the number
-- of matching messages in totalCount.
CREATE PROCEDURE sp_GetMessageList(IN mandator_id CHAR(36), IN tgm_user_id INT, IN messageType_id INT, IN dependencyType_id INT,
  IN orderBy VARCHAR(100), IN sortOrder INT, IN cursorPos INT, IN recordsPerPage INT, IN titleFilter VARCHAR(4000), IN modifiedyBy VARCHAR(4000),
  IN language_id INT, IN targetGroupId INT)
BEGIN
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(cursorPos, 0), 0);
  DECLARE takeRows INT DEFAULT IFNULL(recordsPerPage, 2147483647);
  DECLARE v_total INT;
  DROP TEMPORARY TABLE IF EXISTS messageList;
  CREATE TEMPORARY TABLE messageList AS
    SELECT m.id, m.messageType_id, m.dependencyType_id, m.validFrom, m.validTo, m.lastModified, fn_UserName(m.lastModifiedBy_user_id) AS lastModifiedBy,
      m.foto_file_id, m.category_id, COALESCE(c.language_id, f.language_id) AS language_id, COALESCE(c.headline, f.headline) AS headline,
      COALESCE(c.title, f.title) AS title,
      fn_CommunicationTargetGroupTitles('message', m.id, NULL) AS targetGroups, fn_CommunicationTargetGroupTitles('message', m.id, 2) AS firstTwoTargetGroups,
      CAST(NOT EXISTS (SELECT 1 FROM mandatorLanguages l WHERE NOT EXISTS (SELECT 1 FROM tblMessageContents x
        WHERE x.message_id = m.id AND x.language_id = l.value)) AS INT) AS allLanguagesAvailable
    FROM tblMessages m
      LEFT JOIN tblMessageContents c ON c.message_id = m.id AND c.language_id = language_id
      LEFT JOIN tblMessageContents f ON f.message_id = m.id AND f.language_id = (SELECT MIN(x.language_id) FROM tblMessageContents x WHERE x.message_id = m.id)
    WHERE m.mandator_id = mandator_id AND (messageType_id IS NULL OR m.messageType_id = messageType_id)
      AND (dependencyType_id IS NULL OR m.dependencyType_id = dependencyType_id)
      AND fn_CommunicationManagedByTgm('message', m.id, tgm_user_id)
      AND (targetGroupId IS NULL OR EXISTS (SELECT 1 FROM tblMessageTargetGroups t WHERE t.message_id = m.id AND t.targetGroup_id = targetGroupId));
  DELETE l FROM messageList l
  WHERE (IFNULL(titleFilter, '') <> '' AND NOT IFNULL(l.title, '') LIKE fn_LikePattern(titleFilter))
    OR (IFNULL(modifiedyBy, '') <> '' AND NOT IFNULL(l.lastModifiedBy, '') LIKE fn_LikePattern(modifiedyBy));
  SELECT COUNT(*) INTO v_total FROM messageList;
  SELECT l.*, v_total AS totalCount FROM messageList l
  ORDER BY
    CASE WHEN IFNULL(sortOrder, 0) = 0 THEN CASE orderBy WHEN 'title' THEN l.title WHEN 'headline' THEN l.headline WHEN 'lastModifiedBy' THEN l.lastModifiedBy END END ASC,
    CASE WHEN sortOrder = 1 THEN CASE orderBy WHEN 'title' THEN l.title WHEN 'headline' THEN l.headline WHEN 'lastModifiedBy' THEN l.lastModifiedBy END END DESC,
    CASE WHEN IFNULL(sortOrder, 0) = 0 THEN CASE orderBy WHEN 'validFrom' THEN l.validFrom WHEN 'validTo' THEN l.validTo WHEN 'lastModified' THEN l.lastModified END END ASC,
    CASE WHEN sortOrder = 1 THEN CASE orderBy WHEN 'validFrom' THEN l.validFrom WHEN 'validTo' THEN l.validTo WHEN 'lastModified' THEN l.lastModified END END DESC,
    l.lastModified DESC, l.id
  LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE messageList;
END //

DELIMITER ;
