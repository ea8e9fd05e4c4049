-- Categories (library tags) of the library, documents, FAQ, links, rooms and media, with their
-- names per language and the library items they are applied to.

CREATE TABLE tblLibraryTags (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  categoryType_id INT NOT NULL,
  categoryContentType_id INT NOT NULL,
  parent_id CHAR(36) NULL,
  sortOrder INT NOT NULL DEFAULT 0,
  childrenAllowed BOOLEAN NOT NULL DEFAULT 1,
  isReadOnlyInternal BOOLEAN NOT NULL DEFAULT 0,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  createdBy_user_id INT NULL,
  modified DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  modifiedBy_user_id INT NULL
);

CREATE TABLE tblLibraryTagNames (
  libraryTag_id CHAR(36) NOT NULL,
  language_id INT NOT NULL,
  name VARCHAR(400) NOT NULL,
  PRIMARY KEY (libraryTag_id, language_id)
);

CREATE TABLE tblLibraryItemTags (
  library_id CHAR(36) NOT NULL,
  libraryTag_id CHAR(36) NOT NULL,
  PRIMARY KEY (library_id, libraryTag_id)
);

DELIMITER //

-- The name of a tag in a language, else in any language.
CREATE FUNCTION fn_LibraryTagName(tag_id CHAR(36), language_id INT) RETURNS VARCHAR(400)
READS SQL DATA
BEGIN
  RETURN IFNULL((SELECT n.name FROM tblLibraryTagNames n WHERE n.libraryTag_id = tag_id AND n.language_id = language_id),
    (SELECT n.name FROM tblLibraryTagNames n WHERE n.libraryTag_id = tag_id ORDER BY n.language_id LIMIT 1));
END //

-- Fills the temporary table tagList with the tags of a kind and the columns that lists of them show.
CREATE PROCEDURE sp_FillLibraryTagList(IN mandator_id CHAR(36), IN categoryType_id INT, IN categoryContentType_id INT,
  IN language_id INT, IN mandatorLanguages INT)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS tagList;
  CREATE TEMPORARY TABLE tagList AS
    SELECT t.id AS category_id, t.id, t.parent_id, t.sortOrder, t.mandator_id, m.name AS mandatorName,
      (SELECT n.name FROM tblLibraryTagNames n WHERE n.libraryTag_id = t.id AND n.language_id = language_id) AS title,
      fn_LibraryTagName(t.id, language_id) AS categoryTitle,
      fn_LibraryTagName(t.id, -1) AS fallbackTitle,
      fn_LibraryTagName(t.id, language_id) AS toolTipField,
      fn_UserName(t.modifiedBy_user_id) AS modifiedBy, t.modified, t.childrenAllowed, t.isReadOnlyInternal,
      (SELECT COUNT(*) FROM tblLibraryItemTags r WHERE r.libraryTag_id = t.id) AS libraryref_count,
      (SELECT COUNT(*) FROM tblLibraryTags c WHERE c.parent_id = t.id) AS directChildCount,
      (SELECT COUNT(*) FROM tblLibraryTagNames n WHERE n.libraryTag_id = t.id) >= IFNULL(mandatorLanguages, 1) AS allLanguagesAvailable
    FROM tblLibraryTags t JOIN tblMandators m ON m.id = t.mandator_id
    WHERE (mandator_id IS NULL OR t.mandator_id = mandator_id) AND t.categoryType_id = categoryType_id
      AND t.categoryContentType_id = categoryContentType_id;
END //

CREATE PROCEDURE sp_GetLibraryTag(IN categoryContentType_id INT, IN categoryType_id INT, IN language_id INT, IN mandator_id CHAR(36),
  IN intUserCn INT, IN dependendcategory_id CHAR(36), IN searchstring VARCHAR(400), IN notempty INT)
BEGIN
  CALL sp_FillLibraryTagList(mandator_id, categoryType_id, categoryContentType_id, language_id, NULL);
  SELECT l.* FROM tagList l
  WHERE (dependendcategory_id IS NULL OR l.parent_id = dependendcategory_id)
    AND (searchstring IS NULL OR l.categoryTitle LIKE CONCAT('%', searchstring, '%'))
    AND (notempty = 0 OR l.libraryref_count > 0)
  ORDER BY l.sortOrder, l.categoryTitle;
  DROP TEMPORARY TABLE tagList;
END //

-- A page of the tags below a parent (the top level without one); sortOrder 0 ascending, 1 descending.
CREATE PROCEDURE sp_GetLibraryTags(INOUT recordsInDatabase INT, IN mandator_id CHAR(36), IN categoryType_id INT,
  IN categoryContentType_id INT, IN parent_id CHAR(36), IN language_id INT, IN sortColumn VARCHAR(100), IN sortOrder INT,
  IN titleFilter VARCHAR(400), IN modifiedByFilter VARCHAR(400), IN recordsPerPage INT, IN cursorPos INT, IN mandatorLanguages INT)
BEGIN
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(cursorPos, 0), 0);
  DECLARE takeRows INT DEFAULT IFNULL(recordsPerPage, 2147483647);
  CALL sp_FillLibraryTagList(mandator_id, categoryType_id, categoryContentType_id, language_id, mandatorLanguages);
  DELETE l FROM tagList l
  WHERE NOT (l.parent_id <=> parent_id)
    OR (titleFilter IS NOT NULL AND NOT l.categoryTitle LIKE CONCAT('%', titleFilter, '%'))
    OR (modifiedByFilter IS NOT NULL AND NOT IFNULL(l.modifiedBy, '') LIKE CONCAT('%', modifiedByFilter, '%'));
  SELECT COUNT(*) INTO recordsInDatabase FROM tagList;
  SELECT l.* FROM tagList l
  ORDER BY
    CASE WHEN IFNULL(sortOrder, 0) = 0 THEN
      CASE sortColumn WHEN 'title' THEN l.categoryTitle WHEN 'categorytitle' THEN l.categoryTitle WHEN 'modifiedby' THEN l.modifiedBy
        WHEN 'mandatorname' THEN l.mandatorName END END ASC,
    CASE WHEN sortOrder = 1 THEN
      CASE sortColumn WHEN 'title' THEN l.categoryTitle WHEN 'categorytitle' THEN l.categoryTitle WHEN 'modifiedby' THEN l.modifiedBy
        WHEN 'mandatorname' THEN l.mandatorName END END DESC,
    CASE WHEN IFNULL(sortOrder, 0) = 0 AND sortColumn = 'modified' THEN l.modified END ASC,
    CASE WHEN sortOrder = 1 AND sortColumn = 'modified' THEN l.modified END DESC,
    CASE WHEN sortOrder = 1 AND (sortColumn IS NULL OR sortColumn = 'sortorder') THEN l.sortOrder END DESC,
    l.sortOrder, l.categoryTitle
  LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE tagList;
END //

-- Every tag of a kind with its name in each language, parents before their children.
CREATE PROCEDURE sp_getHirarchicalLibraryTag(IN categoryContentType_id INT, IN categoryType_id INT, IN mandator_id CHAR(36))
BEGIN
  WITH RECURSIVE tree AS (
    SELECT t.id, t.parent_id, 0 AS level, CAST(LPAD(t.sortOrder, 10, '0') AS VARCHAR(4000)) AS path
    FROM tblLibraryTags t
    WHERE t.parent_id IS NULL AND t.mandator_id = mandator_id AND t.categoryType_id = categoryType_id AND t.categoryContentType_id = categoryContentType_id
    UNION ALL
    SELECT t.id, t.parent_id, tree.level + 1, CONCAT(tree.path, '/', LPAD(t.sortOrder, 10, '0'))
    FROM tblLibraryTags t JOIN tree ON t.parent_id = tree.id
  )
  SELECT tree.id AS category_id, tree.parent_id, tree.level, n.language_id, n.name AS title
  FROM tree LEFT JOIN tblLibraryTagNames n ON n.libraryTag_id = tree.id
  ORDER BY tree.path, n.language_id;
END //

-- Creates a tag (with the given id, else a new one); returns its id as NewID.
CREATE PROCEDURE sp_CreateGeneralCategory(IN id CHAR(36), IN categoryType_id INT, IN categoryContentType_id INT,
  IN mandator_id CHAR(36), IN parent_id CHAR(36), IN sortorder INT, IN current_user_id INT)
BEGIN
  DECLARE newId CHAR(36) DEFAULT IFNULL(id, UUID());
  INSERT INTO tblLibraryTags (id, mandator_id, categoryType_id, categoryContentType_id, parent_id, sortOrder, createdBy_user_id, modifiedBy_user_id)
  VALUES (newId, mandator_id, categoryType_id, categoryContentType_id, parent_id, IFNULL(sortorder, 0), current_user_id, current_user_id);
  SELECT newId AS NewID;
END //

-- Creates a tag at a place among its siblings (after the last one where sortorder is 0 or less); returns NewID.
CREATE PROCEDURE sp_CreateLibraryTagAutoSort(IN categoryType_id INT, IN categoryContentType_id INT, IN mandator_id CHAR(36),
  IN parent_id CHAR(36), IN sortorder INT, IN current_user_id INT)
BEGIN
  DECLARE newId CHAR(36) DEFAULT UUID();
  DECLARE place INT;
  IF IFNULL(sortorder, 0) <= 0 THEN
    SELECT IFNULL(MAX(t.sortOrder), 0) + 1 INTO place FROM tblLibraryTags t
    WHERE t.mandator_id = mandator_id AND t.categoryType_id = categoryType_id AND t.categoryContentType_id = categoryContentType_id
      AND t.parent_id <=> parent_id;
  ELSE
    SET place = sortorder;
    UPDATE tblLibraryTags t SET t.sortOrder = t.sortOrder + 1
    WHERE t.mandator_id = mandator_id AND t.categoryType_id = categoryType_id AND t.categoryContentType_id = categoryContentType_id
      AND t.parent_id <=> parent_id AND t.sortOrder >= place;
  END IF;
  INSERT INTO tblLibraryTags (id, mandator_id, categoryType_id, categoryContentType_id, parent_id, sortOrder, createdBy_user_id, modifiedBy_user_id)
  VALUES (newId, mandator_id, categoryType_id, categoryContentType_id, parent_id, place, current_user_id, current_user_id);
  SELECT newId AS NewID;
END //

-- Deletes a tag with the tags below it. 1: a tag is applied to library items and delLLTagRef is 0.
CREATE PROCEDURE sp_DeleteLibraryTagPhysical(IN id CHAR(36), IN internalCall INT, IN delLLTagRef INT, OUT RETURN_VALUE INT)
proc: BEGIN
  DROP TEMPORARY TABLE IF EXISTS deletedTags;
  CREATE TEMPORARY TABLE deletedTags AS
    WITH RECURSIVE tree AS (
      SELECT t.id FROM tblLibraryTags t WHERE t.id = id
      UNION ALL
      SELECT t.id FROM tblLibraryTags t JOIN tree ON t.parent_id = tree.id
    ) SELECT tree.id FROM tree;
  IF IFNULL(delLLTagRef, 0) = 0 AND EXISTS(SELECT 1 FROM tblLibraryItemTags r JOIN deletedTags d ON d.id = r.libraryTag_id) THEN
    DROP TEMPORARY TABLE deletedTags;
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  DELETE r FROM tblLibraryItemTags r JOIN deletedTags d ON d.id = r.libraryTag_id;
  DELETE n FROM tblLibraryTagNames n JOIN deletedTags d ON d.id = n.libraryTag_id;
  DELETE t FROM tblLibraryTags t JOIN deletedTags d ON d.id = t.id;
  DROP TEMPORARY TABLE deletedTags;
  SET RETURN_VALUE = 0;
END //

-- Sets a tag's name in a language; without a name the name in that language is removed.
CREATE PROCEDURE sp_SetGeneralCategoryName(IN id CHAR(36), IN name VARCHAR(400), IN language_id INT, IN current_user_id INT)
BEGIN
  IF name IS NULL THEN
    DELETE n FROM tblLibraryTagNames n WHERE n.libraryTag_id = id AND n.language_id = language_id;
  ELSE
    INSERT INTO tblLibraryTagNames (libraryTag_id, language_id, name) VALUES (id, language_id, name)
    ON DUPLICATE KEY UPDATE name = VALUES(name);
  END IF;
  UPDATE tblLibraryTags t SET t.modified = NOW(3), t.modifiedBy_user_id = current_user_id WHERE t.id = id;
END //

CREATE PROCEDURE sp_GetTagsForLibraryItem(IN library_id CHAR(36), IN categoryType_id INT, IN categoryContentType_id INT,
  IN language_id INT, IN mandator_id CHAR(36))
BEGIN
  SELECT t.id AS category_id, t.parent_id, t.sortOrder, fn_LibraryTagName(t.id, language_id) AS categoryTitle,
    fn_LibraryTagName(t.id, language_id) AS title
  FROM tblLibraryItemTags r JOIN tblLibraryTags t ON t.id = r.libraryTag_id
  WHERE r.library_id = library_id AND t.categoryType_id = categoryType_id AND t.categoryContentType_id = categoryContentType_id
    AND (mandator_id IS NULL OR t.mandator_id = mandator_id)
  ORDER BY t.sortOrder;
END //

CREATE PROCEDURE sp_GetGeneralCategory(IN category_id CHAR(36), IN language_id INT)
BEGIN
  SELECT t.id AS category_id, t.id, t.mandator_id, t.categoryType_id, t.categoryContentType_id, t.parent_id, t.sortOrder,
    (SELECT n.name FROM tblLibraryTagNames n WHERE n.libraryTag_id = t.id AND n.language_id = language_id) AS title,
    fn_LibraryTagName(t.id, language_id) AS categoryTitle, t.childrenAllowed, t.isReadOnlyInternal, t.modified,
    fn_UserName(t.modifiedBy_user_id) AS modifiedBy
  FROM tblLibraryTags t WHERE t.id = category_id;
END //

-- The tags from the top down to the given one.
CREATE PROCEDURE sp_GetLibraryCategoryString(IN librarycategory_id CHAR(36), IN language_id INT)
BEGIN
  WITH RECURSIVE path AS (
    SELECT t.id, t.parent_id, 0 AS depth FROM tblLibraryTags t WHERE t.id = librarycategory_id
    UNION ALL
    SELECT t.id, t.parent_id, path.depth + 1 FROM tblLibraryTags t JOIN path ON t.id = path.parent_id
  )
  SELECT path.id AS category_id, fn_LibraryTagName(path.id, language_id) AS categoryTitle, fn_LibraryTagName(path.id, language_id) AS title
  FROM path ORDER BY path.depth DESC;
END //

CREATE PROCEDURE sp_GetLibraryTagsByParent(IN categoryType_id INT, IN categoryContentType_id INT, IN parent_id CHAR(36),
  IN language_id INT, IN mandator_id CHAR(36))
BEGIN
  CALL sp_FillLibraryTagList(mandator_id, categoryType_id, categoryContentType_id, language_id, NULL);
  SELECT l.* FROM tagList l WHERE l.parent_id <=> parent_id ORDER BY l.sortOrder, l.categoryTitle;
  DROP TEMPORARY TABLE tagList;
END //

-- Puts the tags of the temporary table movedTags, in their order, at place newIndex (0 first)
-- among their siblings and numbers the siblings anew.
CREATE PROCEDURE sp_PlaceLibraryTags(IN mandator_id CHAR(36), IN categoryType_id INT, IN categoryContentType_id INT,
  IN parent_id CHAR(36), IN newIndex INT, IN current_user_id INT)
BEGIN
  DECLARE movedCount INT;
  SELECT COUNT(*) INTO movedCount FROM tblLibraryTags t JOIN movedTags m ON m.value = t.id;
  DROP TEMPORARY TABLE IF EXISTS newOrder;
  CREATE TEMPORARY TABLE newOrder AS
    SELECT s.id, IF(s.moved, newIndex + s.rn, IF(s.rn < newIndex, s.rn, s.rn + movedCount)) AS place
    FROM (SELECT t.id, m.value IS NOT NULL AS moved,
            ROW_NUMBER() OVER (PARTITION BY m.value IS NOT NULL ORDER BY t.sortOrder, t.created) - 1 AS rn
          FROM tblLibraryTags t LEFT JOIN movedTags m ON m.value = t.id
          WHERE t.mandator_id = mandator_id AND t.categoryType_id = categoryType_id
            AND t.categoryContentType_id = categoryContentType_id AND t.parent_id <=> parent_id) s;
  UPDATE tblLibraryTags t JOIN newOrder o ON o.id = t.id
  SET t.sortOrder = o.place + 1, t.modified = IF(current_user_id IS NULL, t.modified, NOW(3)),
    t.modifiedBy_user_id = IFNULL(current_user_id, t.modifiedBy_user_id);
  DROP TEMPORARY TABLE newOrder;
END //

-- Moves the listed tags (temporary table categories, typeGuidList) to place sortIndex among their siblings.
CREATE PROCEDURE sp_ReorderCategories(IN mandator_id CHAR(36), IN categoryType_id INT, IN categoryContentType_id INT,
  IN parent_id CHAR(36), IN sortIndex INT, IN current_user_id INT)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS movedTags;
  CREATE TEMPORARY TABLE movedTags AS SELECT c.value FROM categories c;
  CALL sp_PlaceLibraryTags(mandator_id, categoryType_id, categoryContentType_id, parent_id, sortIndex, current_user_id);
  DROP TEMPORARY TABLE movedTags;
END //

-- Moves the listed tags (temporary table items, typeGuidList) to the top of a page of their siblings.
CREATE PROCEDURE sp_MoveCategoriesToPage(IN mandator_id CHAR(36), IN libraryType_id INT, IN libraryTagType_id INT,
  IN parent_id CHAR(36), IN titleFilter VARCHAR(256), IN modifiedByFilter VARCHAR(256), IN pageIndex INT, IN pageSize INT)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS movedTags;
  CREATE TEMPORARY TABLE movedTags AS SELECT i.value FROM items i;
  CALL sp_PlaceLibraryTags(mandator_id, libraryType_id, libraryTagType_id, parent_id, GREATEST(pageIndex, 0) * pageSize, NULL);
  DROP TEMPORARY TABLE movedTags;
END //

CREATE PROCEDURE sp_LibraryTagUpdSortNbr(IN changedID VARCHAR(36), IN changedSortNbr INT, IN current_user_id INT)
BEGIN
  UPDATE tblLibraryTags t SET t.sortOrder = changedSortNbr, t.modified = NOW(3), t.modifiedBy_user_id = current_user_id
  WHERE t.id = changedID;
END //

-- Applies a tag to a library item; without a tag, removes the item's tags (of the content type, where given).
CREATE PROCEDURE sp_ApplyTagToLibrary(IN library_id CHAR(36), IN category_id CHAR(36), IN categoryContentType_id INT)
BEGIN
  IF category_id IS NOT NULL THEN
    INSERT IGNORE INTO tblLibraryItemTags (library_id, libraryTag_id) VALUES (library_id, category_id);
  ELSE
    DELETE r FROM tblLibraryItemTags r JOIN tblLibraryTags t ON t.id = r.libraryTag_id
    WHERE r.library_id = library_id AND (categoryContentType_id IS NULL OR t.categoryContentType_id = categoryContentType_id);
  END IF;
END //

-- The mandator's link categories with their names (and in the fallback language) and how many links each has.
CREATE PROCEDURE sp_GetLibraryTagsForLinks(IN mandator_id CHAR(36), IN language_id INT, IN fallbackLanguage_id INT, IN only_not_empty INT)
BEGIN
  SELECT t.id AS category_id, t.parent_id, t.sortOrder,
    (SELECT n.name FROM tblLibraryTagNames n WHERE n.libraryTag_id = t.id AND n.language_id = language_id) AS title,
    (SELECT n.name FROM tblLibraryTagNames n WHERE n.libraryTag_id = t.id AND n.language_id = fallbackLanguage_id) AS fallbackTitle,
    (SELECT COUNT(*) FROM tblLibraryItemTags r WHERE r.libraryTag_id = t.id) AS quantity
  FROM tblLibraryTags t
  WHERE t.mandator_id = mandator_id AND t.categoryType_id = 5
    AND (IFNULL(only_not_empty, 0) = 0 OR EXISTS(SELECT 1 FROM tblLibraryItemTags r WHERE r.libraryTag_id = t.id))
  ORDER BY t.sortOrder;
END //

DELIMITER ;
