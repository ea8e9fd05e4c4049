-- Content: items, FAQ entries, bookmarks, the administration and learner favourites, contacts,
-- site texts and print templates.

CREATE TABLE tblItems (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  itemType_id INT NOT NULL,
  version INT NOT NULL DEFAULT 1,
  title VARCHAR(400) NULL,
  description TEXT NULL,
  isExternal BOOLEAN NOT NULL DEFAULT 0,
  yearlyStatusReset BOOLEAN NOT NULL DEFAULT 0,
  statusDeleteAfterYears INT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  deleted DATETIME(3) NULL
);

-- A user's status in an item (progressState: ProgressState). A pre-deleted status belongs to the
-- archive user of its original user until it is restored or deleted.
CREATE TABLE tblUserItemStatus (
  id CHAR(36) NOT NULL PRIMARY KEY,
  user_id INT NOT NULL,
  item_id CHAR(36) NOT NULL,
  statusCode VARCHAR(50) NULL,
  progressState INT NOT NULL DEFAULT 0,
  score INT NULL,
  startDate DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  endDate DATETIME(3) NULL,
  session_id CHAR(36) NULL,
  certificate_id CHAR(36) NULL,
  educationTime_id CHAR(36) NULL,
  preDeleted DATETIME(3) NULL,
  dailyLog_id INT NULL,
  originalUser_id INT NULL
);

CREATE TABLE tblFAQEntries (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  category_id CHAR(36) NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  createdBy_user_id INT NULL,
  modified DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  modifiedBy_user_id INT NULL
);

CREATE TABLE tblFAQEntryTexts (
  faq_id CHAR(36) NOT NULL,
  language_id INT NOT NULL,
  title VARCHAR(1000) NULL,
  body LONGTEXT NULL,
  PRIMARY KEY (faq_id, language_id)
);

CREATE TABLE tblBookmarks (
  id CHAR(36) NOT NULL PRIMARY KEY,
  user_id INT NOT NULL,
  theme_id CHAR(36) NOT NULL,
  manifest_ref_id VARCHAR(400) NULL,
  title VARCHAR(400) NULL,
  sortOrder INT NOT NULL DEFAULT 0,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

-- The administration pages a user marked (generated 0) or visited (generated 1).
CREATE TABLE tblUserFavorites (
  id CHAR(36) NOT NULL PRIMARY KEY,
  user_id INT NOT NULL,
  roomId VARCHAR(200) NOT NULL,
  generated INT NOT NULL DEFAULT 0,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

CREATE TABLE tblLearnerFavorites (
  user_id INT NOT NULL,
  item_id CHAR(36) NOT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  PRIMARY KEY (user_id, item_id)
);

-- Contacts of items and topic areas, and the mandator's own contacts (isVeldabexContact).
CREATE TABLE tblContacts (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  name VARCHAR(400) NULL,
  description TEXT NULL,
  telephoneNumber VARCHAR(100) NULL,
  email VARCHAR(400) NULL,
  foto_file_id CHAR(36) NULL,
  item_id CHAR(36) NULL,
  topicArea_id CHAR(36) NULL,
  isVeldabexContact BOOLEAN NOT NULL DEFAULT 0,
  sortOrder INT NOT NULL DEFAULT 0
);

-- Stored results of learners' searches: the items a search (search_id) found.
CREATE TABLE tblSearchResults (
  search_id CHAR(36) NOT NULL,
  user_id INT NOT NULL,
  item_id CHAR(36) NOT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

CREATE TABLE tblTexts (
  mandator_id CHAR(36) NOT NULL,
  language_id INT NOT NULL,
  codekey VARCHAR(100) NOT NULL,
  text LONGTEXT NULL,
  PRIMARY KEY (mandator_id, language_id, codekey)
);

CREATE TABLE tblPrintTemplates (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  code VARCHAR(200) NOT NULL,
  html LONGTEXT NULL
);

DELIMITER //

-- The name of a user as lists show it.
CREATE FUNCTION fn_UserName(user_id INT) RETURNS VARCHAR(401)
READS SQL DATA
BEGIN
  RETURN (SELECT TRIM(CONCAT(IFNULL(u.firstname, ''), ' ', IFNULL(u.lastname, ''))) FROM tblUsers u WHERE u.user_id = user_id);
END //

CREATE PROCEDURE sp_GetFAQEntries(IN mandator_id CHAR(36), IN language_id INT)
BEGIN
  SELECT f.id, f.id AS faq_id, f.category_id, t.title, t.body, f.created, f.modified, fn_UserName(f.modifiedBy_user_id) AS modifiedBy
  FROM tblFAQEntries f JOIN tblFAQEntryTexts t ON t.faq_id = f.id AND t.language_id = language_id
  WHERE f.mandator_id = mandator_id
  ORDER BY t.title;
END //

-- A page of the mandator's entries in a language (sortOrder: BOFAQEntries.FAQSortOrder); the
-- number of matching entries goes to recordsInDatabase.
CREATE PROCEDURE sp_GetFAQEntryList(IN mandator_id CHAR(36), IN language_id INT, IN mandatorLanguages INT,
  IN globalSearch VARCHAR(1000), IN lastModifiedByFilter VARCHAR(400), IN sortOrder INT, IN cursorPos INT,
  IN recordsPerPage INT, INOUT recordsInDatabase INT)
BEGIN
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(cursorPos, 0), 0);
  DECLARE takeRows INT DEFAULT IFNULL(recordsPerPage, 2147483647);
  DROP TEMPORARY TABLE IF EXISTS faqList;
  CREATE TEMPORARY TABLE faqList AS
    SELECT f.id, f.id AS faq_id, f.category_id, IFNULL(t.title, d.title) AS title, IFNULL(t.body, d.body) AS body,
      f.created, f.modified, fn_UserName(f.modifiedBy_user_id) AS modifiedBy,
      (SELECT COUNT(*) FROM tblFAQEntryTexts a WHERE a.faq_id = f.id) >= IFNULL(mandatorLanguages, 1) AS allLanguagesAvailable
    FROM tblFAQEntries f
      LEFT JOIN tblFAQEntryTexts t ON t.faq_id = f.id AND t.language_id = language_id
      LEFT JOIN tblFAQEntryTexts d ON d.faq_id = f.id AND d.language_id = (SELECT MIN(x.language_id) FROM tblFAQEntryTexts x WHERE x.faq_id = f.id)
    WHERE f.mandator_id = mandator_id;
  DELETE l FROM faqList l
  WHERE (globalSearch IS NOT NULL AND globalSearch <> '' AND NOT (l.title LIKE CONCAT('%', globalSearch, '%') OR l.body LIKE CONCAT('%', globalSearch, '%')))
    OR (lastModifiedByFilter IS NOT NULL AND lastModifiedByFilter <> '' AND NOT l.modifiedBy LIKE CONCAT('%', lastModifiedByFilter, '%'));
  SELECT COUNT(*) INTO recordsInDatabase FROM faqList;
  SELECT * FROM faqList l
  ORDER BY
    CASE WHEN sortOrder = 1 THEN l.title END DESC,
    CASE WHEN sortOrder = 2 THEN l.modified END ASC,
    CASE WHEN sortOrder = 3 THEN l.modified END DESC,
    CASE WHEN sortOrder = 4 THEN l.modifiedBy END ASC,
    CASE WHEN sortOrder = 5 THEN l.modifiedBy END DESC,
    l.title
  LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE faqList;
END //

-- Creates an entry (faq_id NULL) or changes one, with its text in a language; returns its id.
CREATE PROCEDURE sp_CreateFAQEntry(IN mandator_id CHAR(36), IN user_id INT, IN language_id INT, IN title VARCHAR(1000),
  IN body LONGTEXT, IN category_id CHAR(36), IN faq_id CHAR(36))
BEGIN
  DECLARE entryId CHAR(36) DEFAULT IFNULL(faq_id, UUID());
  IF faq_id IS NULL THEN
    INSERT INTO tblFAQEntries (id, mandator_id, category_id, createdBy_user_id, modifiedBy_user_id)
    VALUES (entryId, mandator_id, category_id, user_id, user_id);
  ELSE
    UPDATE tblFAQEntries f SET f.category_id = category_id, f.modified = NOW(3), f.modifiedBy_user_id = user_id WHERE f.id = entryId;
  END IF;
  INSERT INTO tblFAQEntryTexts (faq_id, language_id, title, body) VALUES (entryId, language_id, title, body)
  ON DUPLICATE KEY UPDATE title = VALUES(title), body = VALUES(body);
  SELECT f.id FROM tblFAQEntries f WHERE f.id = entryId;
END //

CREATE PROCEDURE sp_GetFAQEntry(IN faq_id CHAR(36), IN language_id INT)
BEGIN
  SELECT f.id, f.id AS faq_id, f.mandator_id, f.category_id, t.language_id, t.title, t.body, f.created, f.modified,
    fn_UserName(f.modifiedBy_user_id) AS modifiedBy
  FROM tblFAQEntries f JOIN tblFAQEntryTexts t ON t.faq_id = f.id AND t.language_id = language_id
  WHERE f.id = faq_id;
END //

CREATE PROCEDURE sp_DeleteFAQEntryPhysical(IN faq_id CHAR(36))
BEGIN
  DELETE t FROM tblFAQEntryTexts t WHERE t.faq_id = faq_id;
  DELETE f FROM tblFAQEntries f WHERE f.id = faq_id;
END //

CREATE PROCEDURE sp_CreateBookmark(IN uidTheme CHAR(36), IN sGUID_LU VARCHAR(400), IN intUserCn INT, IN FriendlyName VARCHAR(400))
BEGIN
  DECLARE place INT;
  SELECT IFNULL(MAX(b.sortOrder), 0) + 1 INTO place FROM tblBookmarks b WHERE b.user_id = intUserCn;
  INSERT INTO tblBookmarks (id, user_id, theme_id, manifest_ref_id, title, sortOrder)
  VALUES (UUID(), intUserCn, uidTheme, sGUID_LU, FriendlyName, place);
END //

CREATE PROCEDURE sp_DeleteBookmarkPhysical(IN GUID_Bookmark CHAR(36))
BEGIN
  DELETE b FROM tblBookmarks b WHERE b.id = GUID_Bookmark;
END //

CREATE PROCEDURE sp_ChangeBookmark(IN GUID_Bookmark CHAR(36), IN BookmarkTitel VARCHAR(400))
BEGIN
  UPDATE tblBookmarks b SET b.title = BookmarkTitel WHERE b.id = GUID_Bookmark;
END //

-- A user's bookmarks in their order (everybody's where intUserCn is NULL).
CREATE PROCEDURE sp_GetBookmarks(IN intUserCn INT)
BEGIN
  SELECT b.id AS GUID_Bookmark, b.id, b.user_id, b.theme_id, b.manifest_ref_id AS GUID_LU, b.title AS BookmarkTitel,
    b.sortOrder, b.created, t.title AS ThemeTitle
  FROM tblBookmarks b LEFT JOIN tblThemes t ON t.id = b.theme_id AND t.isTempVersion = 0
  WHERE intUserCn IS NULL OR b.user_id = intUserCn
  ORDER BY b.user_id, b.sortOrder;
END //

-- Swaps a bookmark with its neighbour: direction < 0 moves it up, > 0 down.
CREATE PROCEDURE sp_MoveBookmark(IN bookmark_id CHAR(36), IN direction INT)
BEGIN
  DECLARE userId, ownSort, otherSort INT;
  DECLARE otherId CHAR(36);
  SELECT b.user_id, b.sortOrder INTO userId, ownSort FROM tblBookmarks b WHERE b.id = bookmark_id;
  IF direction < 0 THEN
    SELECT b.id, b.sortOrder INTO otherId, otherSort FROM tblBookmarks b WHERE b.user_id = userId AND b.sortOrder < ownSort ORDER BY b.sortOrder DESC LIMIT 1;
  ELSE
    SELECT b.id, b.sortOrder INTO otherId, otherSort FROM tblBookmarks b WHERE b.user_id = userId AND b.sortOrder > ownSort ORDER BY b.sortOrder LIMIT 1;
  END IF;
  IF otherId IS NOT NULL THEN
    UPDATE tblBookmarks b SET b.sortOrder = otherSort WHERE b.id = bookmark_id;
    UPDATE tblBookmarks b SET b.sortOrder = ownSort WHERE b.id = otherId;
  END IF;
END //

CREATE PROCEDURE sp_GetBookmarkForUserAndTheme(IN intUserCn INT, IN theme_id CHAR(36))
BEGIN
  SELECT b.id AS GUID_Bookmark, b.id, b.user_id, b.theme_id, b.manifest_ref_id AS GUID_LU, b.title AS BookmarkTitel, b.sortOrder, b.created
  FROM tblBookmarks b WHERE b.user_id = intUserCn AND b.theme_id = theme_id
  ORDER BY b.created DESC LIMIT 1;
END //

CREATE PROCEDURE sp_GetBookmarksByTheme(IN mandator_id CHAR(36), IN user_id INT, IN theme_id CHAR(36))
BEGIN
  SELECT b.id AS GUID_Bookmark, b.id, b.user_id, b.theme_id, b.manifest_ref_id AS GUID_LU, b.title AS BookmarkTitel,
    b.sortOrder, b.created, t.title AS ThemeTitle
  FROM tblBookmarks b JOIN tblUsers u ON u.user_id = b.user_id LEFT JOIN tblThemes t ON t.id = b.theme_id AND t.isTempVersion = 0
  WHERE u.mandator_id = mandator_id AND b.user_id = user_id AND (theme_id IS NULL OR b.theme_id = theme_id)
  ORDER BY b.sortOrder;
END //

-- The user's favourites: every page the user marked (generated 0, VisitedRoom.Type.manual), which Favorites looks
-- up to toggle them off, and with generatedType 1 (automatic) also the latest `records` pages the user visited.
CREATE PROCEDURE sp_GetUserFavorites(IN user_id INT, IN records INT, IN generatedType INT)
BEGIN
  SELECT f.id, f.user_id, f.roomId, f.generated, f.created FROM tblUserFavorites f
  WHERE f.user_id = user_id AND f.generated = 0
  UNION
  SELECT v.id, v.user_id, v.roomId, v.generated, v.created FROM (
    SELECT f.id, f.user_id, f.roomId, f.generated, f.created FROM tblUserFavorites f
    WHERE f.user_id = user_id AND f.generated = generatedType AND generatedType <> 0
      AND NOT EXISTS (SELECT 1 FROM tblUserFavorites m WHERE m.user_id = f.user_id AND m.roomId = f.roomId AND m.generated = 0)
    ORDER BY f.created DESC LIMIT records) v
  ORDER BY created DESC;
END //

CREATE PROCEDURE sp_SaveUserFavorites(INOUT id CHAR(36), IN roomId VARCHAR(200), IN generated INT, IN user_id INT)
BEGIN
  IF id IS NULL THEN
    SET id = UUID();
    INSERT INTO tblUserFavorites (id, user_id, roomId, generated) VALUES (id, user_id, roomId, generated);
  ELSE
    UPDATE tblUserFavorites f SET f.roomId = roomId, f.generated = generated WHERE f.id = id;
  END IF;
END //

CREATE PROCEDURE sp_DeleteUserFavorite(IN id CHAR(36), IN user_id INT)
BEGIN
  DELETE f FROM tblUserFavorites f WHERE f.id = id AND f.user_id = user_id;
END //

-- Removes a user's favourite of an item; without an item all the user's, without a user the item's.
CREATE PROCEDURE sp_DeleteLearnerFavorite(IN user_id INT, IN item_id CHAR(36), OUT RETURN_VALUE INT)
proc: BEGIN
  IF user_id IS NULL AND item_id IS NULL THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  DELETE f FROM tblLearnerFavorites f WHERE (user_id IS NULL OR f.user_id = user_id) AND (item_id IS NULL OR f.item_id = item_id);
  SET RETURN_VALUE = 0;
END //

CREATE FUNCTION fn_IsUserItemFavorite(user_id INT, item_id CHAR(36)) RETURNS INT
READS SQL DATA
BEGIN
  RETURN IF(EXISTS(SELECT 1 FROM tblLearnerFavorites f WHERE f.user_id = user_id AND f.item_id = item_id), 1, 0);
END //

-- 1: the item does not exist.
CREATE PROCEDURE sp_CreateLearnerFavorite(IN user_id INT, IN item_id CHAR(36), OUT RETURN_VALUE INT)
proc: BEGIN
  IF NOT EXISTS(SELECT 1 FROM tblItems i WHERE i.id = item_id AND i.deleted IS NULL) THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  INSERT IGNORE INTO tblLearnerFavorites (user_id, item_id) VALUES (user_id, item_id);
  SET RETURN_VALUE = 0;
END //

-- A page of the user's favourite items with the user's progress in each (sorting: ItemsSorting;
-- itemType NULL: all; statusFilter, where sent: the progress states to show).
CREATE PROCEDURE sp_GetLearnerFavoriteItems(IN user_id INT, IN mandator_id CHAR(36), IN pageIndex INT, IN requestedRows INT,
  IN sorting INT, IN itemType INT, OUT recordsInDatabase INT)
BEGIN
  DECLARE hasStatusFilter BOOLEAN DEFAULT 1;
  DECLARE takeRows INT DEFAULT IFNULL(requestedRows, 2147483647);
  DECLARE skipRows INT DEFAULT IF(requestedRows IS NULL, 0, GREATEST(IFNULL(pageIndex, 0), 0) * requestedRows);
  BEGIN
    DECLARE CONTINUE HANDLER FOR 1146 SET hasStatusFilter = 0;
    DO (SELECT COUNT(*) FROM statusFilter);
  END;
  DROP TEMPORARY TABLE IF EXISTS favoriteList;
  CREATE TEMPORARY TABLE favoriteList AS
    SELECT i.id AS item_id, i.version, i.itemType_id AS typ, i.title, i.description, f.created AS favoriteCreated,
      IFNULL((SELECT s.progressState FROM tblUserItemStatus s WHERE s.user_id = f.user_id AND s.item_id = i.id AND s.preDeleted IS NULL
        ORDER BY s.startDate DESC LIMIT 1), 1) AS status
    FROM tblLearnerFavorites f JOIN tblItems i ON i.id = f.item_id
    WHERE f.user_id = user_id AND i.mandator_id = mandator_id AND i.deleted IS NULL AND (itemType IS NULL OR i.itemType_id = itemType);
  IF hasStatusFilter THEN
    DELETE l FROM favoriteList l WHERE l.status NOT IN (SELECT s.value FROM statusFilter s);
  END IF;
  SELECT COUNT(*) INTO recordsInDatabase FROM favoriteList;
  SELECT l.item_id, l.version, l.typ, l.title, l.description, l.status FROM favoriteList l
  ORDER BY
    CASE WHEN sorting = 0 THEN l.favoriteCreated END DESC,
    CASE WHEN sorting = 1 THEN l.favoriteCreated END ASC,
    CASE WHEN sorting = 3 THEN l.title END DESC,
    l.title
  LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE favoriteList;
END //

CREATE PROCEDURE sp_UserHasFavorites(IN user_id INT, OUT RETURN_VALUE INT)
BEGIN
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblLearnerFavorites f JOIN tblItems i ON i.id = f.item_id
    WHERE f.user_id = user_id AND i.deleted IS NULL), 1, 0);
END //

CREATE PROCEDURE sp_CreateContact(IN id CHAR(36), IN mandator_id CHAR(36), IN name VARCHAR(400), IN description TEXT,
  IN telephoneNumber VARCHAR(100), IN email VARCHAR(400), IN foto_file_id CHAR(36), IN item_id CHAR(36), IN topicArea_id CHAR(36))
BEGIN
  INSERT INTO tblContacts (id, mandator_id, name, description, telephoneNumber, email, foto_file_id, item_id, topicArea_id)
  VALUES (id, mandator_id, name, description, telephoneNumber, email, foto_file_id, item_id, topicArea_id);
END //

-- 1: no such contact.
CREATE PROCEDURE sp_UpdateContact(IN id CHAR(36), IN name VARCHAR(400), IN description TEXT,
  IN telephoneNumber VARCHAR(100), IN email VARCHAR(400), IN foto_file_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblContacts c SET c.name = name, c.description = description, c.telephoneNumber = telephoneNumber,
    c.email = email, c.foto_file_id = foto_file_id
  WHERE c.id = id;
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblContacts c WHERE c.id = id), 0, 1);
END //

CREATE PROCEDURE sp_GetContactInfo(IN id CHAR(36))
BEGIN
  SELECT c.id AS Id, c.foto_file_id AS Foto_file_id, c.name AS Name, c.description AS Description, c.email AS Email,
    c.telephoneNumber AS TelephoneNumber
  FROM tblContacts c WHERE c.id = id;
END //

CREATE PROCEDURE sp_GetContactOfTopicArea(IN topicArea_id CHAR(36))
BEGIN
  SELECT c.id, c.name, c.description, c.telephoneNumber, c.email, c.foto_file_id FROM tblContacts c WHERE c.topicArea_id = topicArea_id;
END //

CREATE PROCEDURE sp_DuplicateContact(IN id CHAR(36), OUT duplicate_id CHAR(36))
BEGIN
  SET duplicate_id = UUID();
  INSERT INTO tblContacts (id, mandator_id, name, description, telephoneNumber, email, foto_file_id)
  SELECT duplicate_id, c.mandator_id, c.name, c.description, c.telephoneNumber, c.email, c.foto_file_id FROM tblContacts c WHERE c.id = id;
END //

CREATE PROCEDURE sp_CreateVeldabexContact(IN id CHAR(36), IN mandator_id CHAR(36), IN name VARCHAR(400), IN description TEXT,
  IN telephoneNumber VARCHAR(100), IN email VARCHAR(400), IN foto_file_id CHAR(36))
BEGIN
  INSERT INTO tblContacts (id, mandator_id, name, description, telephoneNumber, email, foto_file_id, isVeldabexContact, sortOrder)
  SELECT id, mandator_id, name, description, telephoneNumber, email, foto_file_id, 1, IFNULL(MAX(c.sortOrder), 0) + 1
  FROM tblContacts c WHERE c.mandator_id = mandator_id AND c.isVeldabexContact = 1;
END //

CREATE PROCEDURE sp_GetVeldabexContacts(IN mandator_id CHAR(36))
BEGIN
  SELECT c.id, c.name, c.description, c.telephoneNumber, c.email, c.foto_file_id, c.sortOrder FROM tblContacts c
  WHERE c.mandator_id = mandator_id AND c.isVeldabexContact = 1
  ORDER BY c.sortOrder;
END //

CREATE PROCEDURE sp_DeleteVeldabexContactPhysical(IN id CHAR(36))
BEGIN
  DELETE c FROM tblContacts c WHERE c.id = id AND c.isVeldabexContact = 1;
END //

-- Swaps a contact of the mandator with its neighbour: direction < 0 moves it up, > 0 down.
CREATE PROCEDURE sp_MoveVeldabexContact(IN id CHAR(36), IN mandator_id CHAR(36), IN direction INT)
BEGIN
  DECLARE ownSort, otherSort INT;
  DECLARE otherId CHAR(36);
  SELECT c.sortOrder INTO ownSort FROM tblContacts c WHERE c.id = id;
  IF direction < 0 THEN
    SELECT c.id, c.sortOrder INTO otherId, otherSort FROM tblContacts c
    WHERE c.mandator_id = mandator_id AND c.isVeldabexContact = 1 AND c.sortOrder < ownSort ORDER BY c.sortOrder DESC LIMIT 1;
  ELSE
    SELECT c.id, c.sortOrder INTO otherId, otherSort FROM tblContacts c
    WHERE c.mandator_id = mandator_id AND c.isVeldabexContact = 1 AND c.sortOrder > ownSort ORDER BY c.sortOrder LIMIT 1;
  END IF;
  IF otherId IS NOT NULL THEN
    UPDATE tblContacts c SET c.sortOrder = otherSort WHERE c.id = id;
    UPDATE tblContacts c SET c.sortOrder = ownSort WHERE c.id = otherId;
  END IF;
END //

-- Saves a site text; with addNewLine the text is added to the one saved before, on a new line.
CREATE PROCEDURE sp_CreateText(IN codekey VARCHAR(100), IN mandator_id CHAR(36), IN language_id INT, IN addNewLine INT, IN text LONGTEXT)
BEGIN
  INSERT INTO tblTexts (mandator_id, language_id, codekey, text) VALUES (mandator_id, language_id, codekey, text)
  ON DUPLICATE KEY UPDATE text = IF(addNewLine = 1 AND tblTexts.text IS NOT NULL AND tblTexts.text <> '',
    CONCAT(tblTexts.text, '\n', VALUES(text)), VALUES(text));
END //

CREATE PROCEDURE sp_GetText(IN codekey VARCHAR(100), IN mandator_id CHAR(36), IN language_id INT)
BEGIN
  SELECT t.text FROM tblTexts t WHERE t.codekey = codekey AND t.mandator_id = mandator_id AND t.language_id = language_id;
END //

CREATE PROCEDURE sp_DeleteTextPhysical(IN codekey VARCHAR(100), IN mandator_id CHAR(36), IN language_id INT)
BEGIN
  DELETE t FROM tblTexts t WHERE t.codekey = codekey AND t.mandator_id = mandator_id AND t.language_id = language_id;
END //

-- The mandator's template by id, else by code.
CREATE PROCEDURE sp_GetPrintTemplate(IN mandator_id CHAR(36), IN printTemplate_id CHAR(36), IN code VARCHAR(200))
BEGIN
  SELECT p.id, p.mandator_id, p.code, p.html FROM tblPrintTemplates p
  WHERE p.mandator_id = mandator_id AND (p.id = printTemplate_id OR (printTemplate_id IS NULL AND p.code = code));
END //

-- Deletes the stored searches that found the item.
CREATE PROCEDURE sp_DeleteSearchResultsPhysical(IN item_id CHAR(36))
BEGIN
  DELETE r FROM tblSearchResults r WHERE r.search_id IN (SELECT f.search_id FROM (SELECT x.search_id FROM tblSearchResults x WHERE x.item_id = item_id) f);
END //

DELIMITER ;
