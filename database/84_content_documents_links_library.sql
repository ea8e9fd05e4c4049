-- Documents listed and read by learners, the links of a category, library entries (tblLibrary with their texts per
-- language) and the module items that block an item for a user.

CREATE TABLE tblLibrary (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  folderName VARCHAR(400) NULL,
  href VARCHAR(2000) NULL,
  importedDate DATETIME(3) NULL,
  importedBy_user_id INT NULL,
  deleted DATETIME(3) NULL
);

CREATE TABLE tblLibraryTexts (
  library_id CHAR(36) NOT NULL,
  language_id INT NOT NULL,
  title VARCHAR(400) NULL,
  description LONGTEXT NULL,
  PRIMARY KEY (library_id, language_id)
);

DELIMITER //

-- One page (recordsPerPage from cursorPos, 0 first) of the mandator's documents (not deleted) with their item's title and
-- who imported them: title or folder like filterGlobal, importer's names like the importedBy patterns, imported on
-- filterImportedDate's day. With getCurrentUserOuPermission and without hasFullItemRight only the documents open to all
-- (globalRight > 0), owned by the current user or permitted to one of the user's organisation units. By sortOrder
-- (BOLibrary.SortSpec: title, folder, importer, import date; odd: descending). recordsInDatabase: all that match.
CREATE PROCEDURE sp_GetDocuments(IN p_mandator_id CHAR(36), IN p_sortOrder INT, IN p_cursorPos INT, IN p_recordsPerPage INT,
  IN p_selectForImport BOOLEAN, IN p_importedByPattern1 VARCHAR(400), IN p_importedByPattern2 VARCHAR(400),
  IN p_getCurrentUserOuPermission BOOLEAN, OUT recordsInDatabase INT, IN p_filterGlobal VARCHAR(400), IN p_filterImportedDate DATETIME(3),
  IN p_currentUserId INT, IN p_hasFullItemRight INT)
BEGIN
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(p_cursorPos, 0), 0);
  DECLARE takeRows INT DEFAULT IFNULL(p_recordsPerPage, 2147483647);
  DROP TEMPORARY TABLE IF EXISTS documentList;
  CREATE TEMPORARY TABLE documentList AS
    SELECT i.id, i.version, i.title, i.titleForLearners, i.description, i.tag, d.folderName, d.href, d.weight, d.importedDate,
      d.importedBy_user_id, fn_UserName(d.importedBy_user_id) AS importedBy, d.readConfirmation, d.sendReadConfirmationMail,
      i.isAvailableForLearners, i.created, i.modified, fn_UserName(i.modifiedBy_user_id) AS modifiedBy
    FROM tblItems i
    JOIN tblDocuments d ON d.id = i.id AND d.isTempVersion = 0
    LEFT JOIN tblUsers u ON u.user_id = d.importedBy_user_id
    WHERE i.isTempVersion = 0 AND i.deleted IS NULL AND i.mandator_id = p_mandator_id
      AND (p_filterGlobal IS NULL OR i.title LIKE fn_LikePattern(p_filterGlobal) OR d.folderName LIKE fn_LikePattern(p_filterGlobal))
      AND (p_importedByPattern1 IS NULL OR u.firstname LIKE fn_LikePattern(p_importedByPattern1) OR u.lastname LIKE fn_LikePattern(p_importedByPattern1))
      AND (p_importedByPattern2 IS NULL OR u.firstname LIKE fn_LikePattern(p_importedByPattern2) OR u.lastname LIKE fn_LikePattern(p_importedByPattern2))
      AND (p_filterImportedDate IS NULL OR DATE(d.importedDate) = DATE(p_filterImportedDate))
      AND (IFNULL(p_getCurrentUserOuPermission, 0) = 0 OR IFNULL(p_hasFullItemRight, 0) <> 0 OR IFNULL(i.globalRight, 0) > 0
        OR i.owner_id = p_currentUserId
        OR EXISTS(SELECT 1 FROM tblItemsOUPermissions p JOIN tblUserOrganisationUnits o ON o.organisationUnit_id = p.organisationUnit_id
          WHERE p.item_id = i.id AND p.isTempVersion = 0 AND o.user_id = p_currentUserId AND p.permission > 0));
  SELECT COUNT(*) INTO recordsInDatabase FROM documentList;
  SELECT * FROM documentList l
  ORDER BY
    CASE WHEN IFNULL(p_sortOrder, 0) MOD 2 = 0 THEN
      CASE IFNULL(p_sortOrder, 0) DIV 2 WHEN 0 THEN l.title WHEN 1 THEN l.folderName WHEN 2 THEN l.importedBy ELSE NULL END END,
    CASE WHEN IFNULL(p_sortOrder, 0) = 6 THEN l.importedDate END,
    CASE WHEN IFNULL(p_sortOrder, 0) MOD 2 = 1 THEN
      CASE IFNULL(p_sortOrder, 0) DIV 2 WHEN 0 THEN l.title WHEN 1 THEN l.folderName WHEN 2 THEN l.importedBy ELSE NULL END END DESC,
    CASE WHEN IFNULL(p_sortOrder, 0) = 7 THEN l.importedDate END DESC
  LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE documentList;
END //

-- Whether the document asks the user for a read confirmation, and the user's progress state in it (that of the newest
-- status, 0 where the user has none).
CREATE PROCEDURE sp_GetDocumentStatusAndReadConfirmation(IN p_userId INT, IN p_documentId CHAR(36))
BEGIN
  SELECT d.readConfirmation AS ReadConfirmation,
    IFNULL((SELECT s.progressState FROM tblUserItemStatus s WHERE s.user_id = p_userId AND s.item_id = d.id AND s.preDeleted IS NULL
      ORDER BY s.startDate DESC LIMIT 1), 0) AS ItemStatus
  FROM tblDocuments d WHERE d.id = p_documentId AND d.isTempVersion = 0;
END //

-- The mandator's document imported into the folder importPath, and whether the user may open it (it is among the user's
-- assigned or booked items). No row for no such document.
CREATE PROCEDURE sp_GetDocumentAccessibilityByImportPathAndUser(IN p_importPath VARCHAR(255), IN p_mandatorId CHAR(36), IN p_userId INT)
BEGIN
  DECLARE isAccessible BOOLEAN;
  DECLARE documentId CHAR(36);
  CALL sp_UserAssignedItems(p_userId, p_mandatorId, NULL);
  SELECT i.id, EXISTS(SELECT 1 FROM userAssignedItems a WHERE a.id = i.id) INTO documentId, isAccessible
  FROM tblDocuments d JOIN tblItems i ON i.id = d.id AND i.isTempVersion = 0
  WHERE d.isTempVersion = 0 AND d.folderName = p_importPath AND i.mandator_id = p_mandatorId AND i.deleted IS NULL
  LIMIT 1;
  DROP TEMPORARY TABLE userAssignedItems;
  SELECT documentId AS id, isAccessible FROM (SELECT 1) one WHERE documentId IS NOT NULL;
END //

-- The links (not deleted) filed under the category (all categories without one) of the mandator (all without one), by title.
CREATE PROCEDURE sp_GetTopicLinks(IN p_category_id CHAR(36), IN p_mandator_id CHAR(36))
BEGIN
  SELECT i.id, i.version, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners, i.description, i.tag, l.url, l.category_id,
    i.mandator_id, i.isAvailableForLearners, i.image_file_id, i.modified
  FROM tblLinks l JOIN tblItems i ON i.id = l.id AND i.isTempVersion = 0
  WHERE l.isTempVersion = 0 AND i.deleted IS NULL AND (p_category_id IS NULL OR l.category_id = p_category_id)
    AND (p_mandator_id IS NULL OR i.mandator_id = p_mandator_id)
  ORDER BY i.title;
END //

-- The library entry of the user's mandator (not deleted) with its title and description in the language, else in the
-- mandator's first language that has them.
CREATE PROCEDURE sp_GetLibraryEntry(IN p_library_id CHAR(36), IN p_user_id INT, IN p_language_id INT, OUT RETURN_VALUE INT)
BEGIN
  SELECT l.id, l.mandator_id, l.folderName, l.href, l.importedDate, l.importedBy_user_id, fn_UserName(l.importedBy_user_id) AS importedBy,
    t.title, t.description, t.language_id
  FROM tblLibrary l
  JOIN tblUsers u ON u.user_id = p_user_id AND u.mandator_id = l.mandator_id
  LEFT JOIN tblLibraryTexts t ON t.library_id = l.id AND t.language_id = IFNULL(
    (SELECT x.language_id FROM tblLibraryTexts x WHERE x.library_id = l.id AND x.language_id = p_language_id),
    (SELECT x.language_id FROM tblLibraryTexts x LEFT JOIN tblMandatorLanguages ml ON ml.mandator_id = l.mandator_id AND ml.language_id = x.language_id
     WHERE x.library_id = l.id ORDER BY ml.sortOrder IS NULL, ml.sortOrder, x.language_id LIMIT 1))
  WHERE l.id = p_library_id AND l.deleted IS NULL;
  SET RETURN_VALUE = 0;
END //

-- The items of the mandator's modules (the module given, else every module holding the item) that the item depends on
-- there and that the user has not passed yet, with their module, sorted by module and the items' places.
CREATE PROCEDURE sp_GetBlockingModuleItems(IN p_mandator_id CHAR(36), IN p_module_id CHAR(36), IN p_user_id INT, IN p_item_id CHAR(36),
  OUT RETURN_VALUE INT)
BEGIN
  SELECT mi.module_id, IFNULL(m.titleForLearners, m.title) AS moduleTitleForLearners, d.requiredItem_id AS item_id,
    IFNULL(r.titleForLearners, r.title) AS itemTitleForLearners, r.itemType_id, ri.sortOrder
  FROM tblModuleItems mi
  JOIN tblModuleItemDependencies d ON d.module_id = mi.module_id AND d.item_id = mi.item_id
  JOIN tblItems m ON m.id = mi.module_id AND m.isTempVersion = 0
  JOIN tblItems r ON r.id = d.requiredItem_id AND r.isTempVersion = 0
  LEFT JOIN tblModuleItems ri ON ri.module_id = mi.module_id AND ri.item_id = d.requiredItem_id AND ri.isTempVersion = 0
  WHERE mi.item_id = p_item_id AND mi.isTempVersion = 0 AND (p_module_id IS NULL OR mi.module_id = p_module_id)
    AND m.mandator_id = p_mandator_id AND IFNULL(mi.dependsOnPreconditions, 1) <> 0
    AND NOT EXISTS(SELECT 1 FROM tblUserItemStatus s WHERE s.user_id = p_user_id AND s.item_id = d.requiredItem_id
      AND s.progressState = 4 AND s.preDeleted IS NULL)
  ORDER BY moduleTitleForLearners, mi.module_id, ri.sortOrder, itemTitleForLearners;
  SET RETURN_VALUE = 0;
END //

DELIMITER ;
