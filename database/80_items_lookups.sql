-- Items: the item type and learning type look-ups, item lists for administration and corrections, a user's right on
-- an item and status in it, organisation-unit permissions and trees, the education card tile, the item's modules,
-- curricula (edu offers) and topic areas, and a test's row.

-- The item types (ids of Veldabex.Core.Enums.ItemType) and what their items can be: scored (a status with progress
-- and score), expired (recertified), certified, and found by the learner's search.
CREATE TABLE tblItemTypes (
  id INT NOT NULL PRIMARY KEY,
  codekey VARCHAR(100) NOT NULL,
  isScorable BOOLEAN NOT NULL DEFAULT 0,
  isExpirable BOOLEAN NOT NULL DEFAULT 0,
  isCertifiable BOOLEAN NOT NULL DEFAULT 0,
  isSearchable BOOLEAN NOT NULL DEFAULT 0
);

INSERT INTO tblItemTypes (id, codekey, isScorable, isExpirable, isCertifiable, isSearchable) VALUES
  (1, 'Theme', 1, 1, 1, 1),
  (2, 'Test', 1, 1, 1, 1),
  (3, 'Training', 1, 1, 1, 1),
  (4, 'Module', 1, 1, 1, 0),
  (5, 'Document', 1, 1, 0, 1),
  (6, 'Link', 0, 0, 0, 1),
  (7, 'Video', 1, 1, 0, 1),
  (8, 'TrainingEvent', 1, 0, 1, 0),
  (9, 'EduOffer', 1, 0, 1, 1),
  (10, 'WBT', 1, 1, 1, 0),
  (11, 'DataExchange', 0, 0, 0, 0),
  (12, 'Feedback', 0, 0, 0, 0);

-- The learning types an item or training may have (a host's list; its text is the resource
-- AdminTool.General.Lists.LearningType.{codekey}).
CREATE TABLE tblLearningTypes (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  codekey VARCHAR(100) NOT NULL,
  sortOrder INT NOT NULL DEFAULT 0
);

DELIMITER //

-- A resource text in the language, else in the fallback language.
CREATE FUNCTION fn_ResourceTextOrFallback(p_resource_id CHAR(36), p_language_id INT, p_fallbackLanguage_id INT) RETURNS LONGTEXT
READS SQL DATA
BEGIN
  RETURN IFNULL((SELECT t.text FROM tblResourceTexts t WHERE t.resource_id = p_resource_id AND t.language_id = p_language_id),
    (SELECT t.text FROM tblResourceTexts t WHERE t.resource_id = p_resource_id AND t.language_id = p_fallbackLanguage_id));
END //

-- 1 when the user may see an item as administrator: authorized for all items, the item's owner, a global right on it,
-- or a right of one of the user's organisation units on its main version.
CREATE FUNCTION fn_UserHasItemRight(p_user_id INT, p_item_id CHAR(36), p_authorizedForAll BOOLEAN) RETURNS BOOLEAN
READS SQL DATA
BEGIN
  RETURN IFNULL(p_authorizedForAll, 0) OR EXISTS(SELECT 1 FROM tblItems i WHERE i.id = p_item_id AND i.isTempVersion = 0
      AND (i.owner_id = p_user_id OR IFNULL(i.globalRight, 0) > 0
        OR EXISTS(SELECT 1 FROM tblItemsOUPermissions p JOIN tblUserOrganisationUnits uo ON uo.organisationUnit_id = p.organisationUnit_id
          WHERE p.item_id = i.id AND p.isTempVersion = 0 AND p.version <= i.version AND p.permission > 0 AND uo.user_id = p_user_id
            AND p.version = (SELECT MAX(p2.version) FROM tblItemsOUPermissions p2 WHERE p2.item_id = i.id AND p2.isTempVersion = 0 AND p2.version <= i.version))));
END //

CREATE PROCEDURE sp_GetItemTypes(IN p_isScorable INT, IN p_isExpirable INT, IN p_isCertifiable INT)
BEGIN
  SELECT t.id, t.codekey, t.isScorable, t.isExpirable, t.isCertifiable, t.isSearchable FROM tblItemTypes t
  WHERE (p_isScorable IS NULL OR t.isScorable = p_isScorable) AND (p_isExpirable IS NULL OR t.isExpirable = p_isExpirable)
    AND (p_isCertifiable IS NULL OR t.isCertifiable = p_isCertifiable)
  ORDER BY t.id;
END //

CREATE PROCEDURE sp_GetSearchablItemTypes()
BEGIN
  SELECT t.id, t.codekey FROM tblItemTypes t WHERE t.isSearchable = 1 ORDER BY t.id;
END //

CREATE PROCEDURE sp_GetLearningTypes()
BEGIN
  SELECT l.id, l.codekey, l.sortOrder FROM tblLearningTypes l ORDER BY l.sortOrder, l.id;
END //

CREATE PROCEDURE sp_GetLearningType(IN p_id INT)
BEGIN
  SELECT l.id, l.codekey, l.sortOrder FROM tblLearningTypes l WHERE l.id = p_id;
END //

-- Fills the temporary table listedItems with the main versions of the mandator's items (and, with trainingsMultiMandator,
-- the trainings of every mandator) that pass the filters sent: title or tag matching pattern1 (and the title pattern2),
-- tag matching tagFilter, external, deleted, of a scorable type, available for the education catalog, no curriculum.
CREATE PROCEDURE sp_ListItemsFiltered(IN p_mandator_id CHAR(36), IN p_trainingsMultiMandator BOOLEAN, IN p_pattern1 VARCHAR(400),
  IN p_pattern2 VARCHAR(400), IN p_itemType_id INT, IN p_tagFilter VARCHAR(400), IN p_isExternalItem INT, IN p_isDeletedItem INT,
  IN p_isScorable INT, IN p_isAvailableForEduCatalog INT, IN p_excludeEduOffer INT)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS listedItems;
  CREATE TEMPORARY TABLE listedItems AS
    SELECT i.id, i.version, i.itemType_id, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners, i.tag, i.description,
      i.isExternal, i.isAvailableForEduCatalog, i.mandator_id, i.created, i.modified, i.deleted, i.owner_id
    FROM tblItems i LEFT JOIN tblItemTypes t ON t.id = i.itemType_id
    WHERE i.isTempVersion = 0
      AND (i.mandator_id = p_mandator_id OR (IFNULL(p_trainingsMultiMandator, 0) AND i.itemType_id IN (3, 8)))
      AND (p_itemType_id IS NULL OR i.itemType_id = p_itemType_id)
      AND (p_pattern1 IS NULL OR i.title LIKE fn_LikePattern(p_pattern1) OR i.tag LIKE fn_LikePattern(p_pattern1))
      AND (p_pattern2 IS NULL OR i.title LIKE fn_LikePattern(p_pattern2))
      AND (p_tagFilter IS NULL OR i.tag LIKE CONCAT('%', p_tagFilter, '%'))
      AND (p_isExternalItem IS NULL OR i.isExternal = p_isExternalItem)
      AND (p_isDeletedItem IS NULL OR (i.deleted IS NOT NULL) = p_isDeletedItem)
      AND (p_isScorable IS NULL OR IFNULL(t.isScorable, 0) = p_isScorable)
      AND (p_isAvailableForEduCatalog IS NULL OR i.isAvailableForEduCatalog = p_isAvailableForEduCatalog)
      AND (IFNULL(p_excludeEduOffer, 0) = 0 OR i.itemType_id <> 9);
END //

-- One page (recordsPerPage from cursorPos, 0 first) of listedItems in the order orderBy ('title', 'tag', 'created',
-- 'type', each with ' desc'; else by title), every row with TotalCount.
CREATE PROCEDURE sp_PageListedItems(IN p_orderBy VARCHAR(100), IN p_cursorPos INT, IN p_recordsPerPage INT)
BEGIN
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(p_cursorPos, 0), 0);
  DECLARE takeRows INT DEFAULT IFNULL(p_recordsPerPage, 2147483647);
  DECLARE total INT;
  DECLARE sortKey VARCHAR(100) DEFAULT TRIM(SUBSTRING_INDEX(IFNULL(p_orderBy, 'title'), ' ', 1));
  DECLARE descending BOOLEAN DEFAULT IFNULL(p_orderBy, '') LIKE '% desc';
  SELECT COUNT(*) INTO total FROM listedItems;
  SELECT l.*, total AS TotalCount FROM listedItems l
  ORDER BY IF(descending, NULL, CASE sortKey WHEN 'tag' THEN l.tag WHEN 'created' THEN DATE_FORMAT(l.created, '%Y%m%d%H%i%s%f')
      WHEN 'type' THEN LPAD(l.itemType_id, 10, '0') ELSE l.title END),
    IF(descending, CASE sortKey WHEN 'tag' THEN l.tag WHEN 'created' THEN DATE_FORMAT(l.created, '%Y%m%d%H%i%s%f')
      WHEN 'type' THEN LPAD(l.itemType_id, 10, '0') ELSE l.title END, NULL) DESC, l.title, l.id
  LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE listedItems;
END //

-- The items of the administration's item list (see sp_ListItemsFiltered), limited to assignedItems when it is sent.
CREATE PROCEDURE sp_GetItems(IN p_mandator_id CHAR(36), IN p_current_user_id INT, IN p_trainingsMultiMandator BOOLEAN,
  IN p_pattern1 VARCHAR(400), IN p_pattern2 VARCHAR(400), IN p_itemType_id INT, IN p_tagFilter VARCHAR(400), IN p_orderBy VARCHAR(100),
  IN p_cursorPos INT, IN p_recordsPerPage INT, IN p_isExternalItem INT, IN p_isDeletedItem INT, IN p_isScorable INT,
  IN p_isAvailableForEduCatalog INT, IN p_excludeEduOffer INT)
BEGIN
  DECLARE hasAssigned BOOLEAN DEFAULT 1;
  BEGIN
    DECLARE CONTINUE HANDLER FOR 1146 SET hasAssigned = 0;
    SET hasAssigned = EXISTS(SELECT 1 FROM assignedItems);
  END;
  CALL sp_ListItemsFiltered(p_mandator_id, p_trainingsMultiMandator, p_pattern1, p_pattern2, p_itemType_id, p_tagFilter,
    p_isExternalItem, p_isDeletedItem, p_isScorable, p_isAvailableForEduCatalog, p_excludeEduOffer);
  IF hasAssigned THEN
    DELETE l FROM listedItems l WHERE l.id NOT IN (SELECT a.value FROM assignedItems a WHERE a.value IS NOT NULL);
  END IF;
  CALL sp_PageListedItems(p_orderBy, p_cursorPos, p_recordsPerPage);
END //

-- The items whose statuses an administrator may correct: internal items of the types internalItemTypes and external
-- items of the types externalItemTypes (see sp_ListItemsFiltered).
CREATE PROCEDURE sp_GetAvailableItemsForCorrection(IN p_mandator_id CHAR(36), IN p_trainingsMultiMandator BOOLEAN,
  IN p_pattern1 VARCHAR(400), IN p_pattern2 VARCHAR(400), IN p_tagFilter VARCHAR(400), IN p_orderBy VARCHAR(100), IN p_cursorPos INT,
  IN p_recordsPerPage INT, IN p_isDeletedItem INT, IN p_isScorable INT, IN p_isAvailableForEduCatalog INT, IN p_excludeEduOffer INT)
BEGIN
  CALL sp_ListItemsFiltered(p_mandator_id, p_trainingsMultiMandator, p_pattern1, p_pattern2, NULL, p_tagFilter,
    NULL, p_isDeletedItem, p_isScorable, p_isAvailableForEduCatalog, p_excludeEduOffer);
  DELETE l FROM listedItems l WHERE l.isExternal = 0 AND l.itemType_id NOT IN (SELECT t.value FROM internalItemTypes t WHERE t.value IS NOT NULL);
  DELETE l FROM listedItems l WHERE l.isExternal = 1 AND l.itemType_id NOT IN (SELECT t.value FROM externalItemTypes t WHERE t.value IS NOT NULL);
  CALL sp_PageListedItems(p_orderBy, p_cursorPos, p_recordsPerPage);
END //

-- The item's tutors among the mandator's users.
CREATE PROCEDURE sp_GetItemTutors(IN p_item_id CHAR(36), IN p_mandator_id CHAR(36))
BEGIN
  SELECT u.user_id, u.descUserCn, u.firstname, u.lastname, u.email, fn_UserName(u.user_id) AS name
  FROM tblItemTutors t JOIN tblUsers u ON u.user_id = t.user_id
  WHERE t.item_id = p_item_id AND u.mandator_id = p_mandator_id AND u.deleted IS NULL
  ORDER BY u.lastname, u.firstname, u.user_id;
END //

-- Sets the rights of organisation units (temporary table permissions: unit, right) on the item's main version: the rows of
-- the mandator's units (of all units without mandatorId) are replaced by those sent. version: the item's main version.
CREATE PROCEDURE sp_SaveItemOUPermissions(IN p_item_id CHAR(36), IN p_mandatorId CHAR(36), OUT p_version INT, OUT RETURN_VALUE INT)
proc: BEGIN
  SELECT i.version INTO p_version FROM tblItems i WHERE i.id = p_item_id AND i.isTempVersion = 0;
  IF p_version IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'No such item', MYSQL_ERRNO = 50000;
  END IF;
  -- The rights in force (of the newest saved version up to the main one) become the main version's own rows first.
  INSERT INTO tblItemsOUPermissions (item_id, version, isTempVersion, organisationUnit_id, permission)
    SELECT p.item_id, p_version, 0, p.organisationUnit_id, p.permission FROM tblItemsOUPermissions p
    WHERE p.item_id = p_item_id AND p.isTempVersion = 0
      AND p.version = (SELECT MAX(p2.version) FROM tblItemsOUPermissions p2 WHERE p2.item_id = p_item_id AND p2.isTempVersion = 0 AND p2.version < p_version)
      AND NOT EXISTS (SELECT 1 FROM tblItemsOUPermissions p3 WHERE p3.item_id = p_item_id AND p3.isTempVersion = 0 AND p3.version = p_version);
  DELETE p FROM tblItemsOUPermissions p LEFT JOIN tblOrganisationUnits o ON o.id = p.organisationUnit_id
  WHERE p.item_id = p_item_id AND p.isTempVersion = 0 AND p.version = p_version
    AND (p_mandatorId IS NULL OR o.mandator_id IS NULL OR o.mandator_id = p_mandatorId);
  INSERT INTO tblItemsOUPermissions (item_id, version, isTempVersion, organisationUnit_id, permission)
    SELECT p_item_id, p_version, 0, l.`key`, l.value FROM permissions l WHERE l.`key` IS NOT NULL
    ON DUPLICATE KEY UPDATE permission = VALUES(permission);
  SET RETURN_VALUE = 0;
END //

-- The organisation unit tree of the mandator (Id, ParentId, Title, NodeType 0 for a root unit, else 1), IsAssigned for
-- the units of the temporary table p_userIdTvp.
CREATE PROCEDURE sp_GetOrgUnitsInfo(IN p_mandatorId CHAR(36))
BEGIN
  DROP TEMPORARY TABLE IF EXISTS orgUnitsInfo;
  CREATE TEMPORARY TABLE orgUnitsInfo (Id CHAR(36), ParentId CHAR(36), Title VARCHAR(400), NodeType INT, IsAssigned BOOLEAN);
  INSERT INTO orgUnitsInfo
    SELECT o.id, o.parent_id, o.name, IF(o.parent_id IS NULL, 0, 1), o.id IN (SELECT a.value FROM p_userIdTvp a WHERE a.value IS NOT NULL)
    FROM tblOrganisationUnits o WHERE o.mandator_id = p_mandatorId;
  SELECT * FROM orgUnitsInfo ORDER BY NodeType, Title, Id;
  DROP TEMPORARY TABLE orgUnitsInfo;
END //

-- The tree of a new item: the organisation units of the owner's mandator, the owner's own units assigned with the
-- default right (OrganisationUnitPermission), the others not.
CREATE PROCEDURE sp_GetDefaultItemOrgUnitsAndPermissionsTree(IN p_ownerId INT, IN p_defaultOUPermission INT)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS defaultOrgUnits;
  CREATE TEMPORARY TABLE defaultOrgUnits (Id CHAR(36), ParentId CHAR(36), Title VARCHAR(400), NodeType INT, IsAssigned BOOLEAN,
    OrganisationUnitPermission INT);
  INSERT INTO defaultOrgUnits
    SELECT o.id, o.parent_id, o.name, IF(o.parent_id IS NULL, 0, 1), uo.user_id IS NOT NULL, IF(uo.user_id IS NULL, NULL, p_defaultOUPermission)
    FROM tblUsers u JOIN tblOrganisationUnits o ON o.mandator_id = u.mandator_id
      LEFT JOIN tblUserOrganisationUnits uo ON uo.organisationUnit_id = o.id AND uo.user_id = u.user_id
    WHERE u.user_id = p_ownerId;
  SELECT * FROM defaultOrgUnits ORDER BY NodeType, Title, Id;
  DROP TEMPORARY TABLE defaultOrgUnits;
END //

-- The organisation units of the users (temporary table user_ids) who asked to book the item.
CREATE PROCEDURE sp_GetItemBookingRequestOrgUnits(IN p_item_id CHAR(36))
BEGIN
  SELECT DISTINCT r.user_id, o.id AS organisationUnit_id, o.name AS organisationUnitName, uo.position
  FROM (SELECT q.user_id FROM tblUserItemRequests q WHERE q.item_id = p_item_id
        UNION SELECT b.user_id FROM tblUserItemBookingStatus b WHERE b.item_id = p_item_id) r
    JOIN tblUserOrganisationUnits uo ON uo.user_id = r.user_id
    JOIN tblOrganisationUnits o ON o.id = uo.organisationUnit_id
  WHERE r.user_id IN (SELECT u.value FROM user_ids u)
  ORDER BY r.user_id, uo.position, o.name;
END //

-- The main data of an item in its main version (or the version asked for) with the user's latest status in it, the module's
-- place of the item and the curriculum's rescoring rules when asked for.
CREATE PROCEDURE sp_GetItemInfo(IN p_item_id CHAR(36), IN p_user_id INT, IN p_module_id CHAR(36), IN p_eduOffer_id CHAR(36), IN p_version INT)
BEGIN
  SELECT i.id, IFNULL(v.version, i.version) AS version, i.itemType_id, i.mandator_id, IFNULL(v.title, i.title) AS title,
    IFNULL(v.titleForLearners, IFNULL(i.titleForLearners, i.title)) AS titleForLearners, IFNULL(v.description, i.description) AS description,
    IFNULL(v.tag, i.tag) AS tag, i.isExternal, i.image_file_id, i.educationTime, i.learningType_id, i.certificate_id, i.canRescore,
    i.canRescoreAfterExpiration, i.isAvailableForLearners, i.isAvailableForEduCatalog, i.deleted,
    s.id AS status_id, s.progressState AS status, s.score, s.startDate, s.endDate,
    mi.sortOrder AS moduleSortOrder, mi.isOptional, mi.isPrecondition,
    o.canRescore AS OE_AllowRescore, o.canRescoreAfterExpiration AS OE_AllowRescoreAfterExpiration,
    (SELECT COUNT(*) FROM tblUserItemStatus r WHERE r.user_id = p_user_id AND r.item_id = i.id) AS OE_UserRescores
  FROM tblItems i
    LEFT JOIN tblItemVersions v ON v.item_id = i.id AND v.version = p_version
    LEFT JOIN tblUserItemStatus s ON s.id = (SELECT s2.id FROM tblUserItemStatus s2 WHERE s2.user_id = p_user_id AND s2.item_id = i.id
      AND s2.preDeleted IS NULL ORDER BY s2.startDate DESC LIMIT 1)
    LEFT JOIN tblModuleItems mi ON mi.module_id = p_module_id AND mi.item_id = i.id AND mi.isTempVersion = 0
      AND mi.version = (SELECT MAX(mi2.version) FROM tblModuleItems mi2 WHERE mi2.module_id = p_module_id AND mi2.item_id = i.id AND mi2.isTempVersion = 0)
    LEFT JOIN tblItems o ON o.id = p_eduOffer_id AND o.isTempVersion = 0
  WHERE i.id = p_item_id AND i.isTempVersion = 0 AND (p_version IS NULL OR p_version = i.version OR v.version IS NOT NULL);
END //

-- The education card tile: one page (pageSize) of the user's statuses in items of the mandator shown in the education
-- card, of the kinds the mandator displays (learning programs, tests, trainings, documents, modules), newest first.
CREATE PROCEDURE sp_TileEducationCard(IN pUserId INT, IN pMandatorId CHAR(36), IN pLanguageId INT, IN pPageSize INT,
  IN pDisplayLearningPrograms BOOLEAN, IN pDisplayTests BOOLEAN, IN pDisplayTrainings BOOLEAN, IN pDisplayDocuments BOOLEAN,
  IN pDisplayModules BOOLEAN, OUT recordsInDatabase INT)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS educationCardTile;
  CREATE TEMPORARY TABLE educationCardTile AS
    SELECT s.id, i.id AS item_id, i.itemType_id AS type, i.version, i.image_file_id, IFNULL(i.titleForLearners, i.title) AS titleForLearner,
      i.description, s.startDate, s.endDate, s.progressState AS status
    FROM tblUserItemStatus s JOIN tblItems i ON i.id = s.item_id AND i.isTempVersion = 0
    WHERE s.user_id = pUserId AND s.preDeleted IS NULL AND i.mandator_id = pMandatorId AND i.isVisibleInEducationCard = 1
      AND ((i.itemType_id IN (1, 10) AND pDisplayLearningPrograms) OR (i.itemType_id = 2 AND pDisplayTests)
        OR (i.itemType_id IN (3, 8) AND pDisplayTrainings) OR (i.itemType_id = 5 AND pDisplayDocuments) OR (i.itemType_id = 4 AND pDisplayModules));
  SELECT COUNT(*) INTO recordsInDatabase FROM educationCardTile;
  SELECT * FROM educationCardTile c ORDER BY IFNULL(c.endDate, c.startDate) DESC, c.titleForLearner LIMIT 0, pPageSize;
  DROP TEMPORARY TABLE educationCardTile;
END //

-- The topic areas (title for learners in the language, else the fallback language) holding items assigned to the user.
CREATE PROCEDURE sp_FiltersUserTopicAreas(IN p_UserId INT, IN p_LanguageId INT, IN p_FallbackLanguageId INT)
BEGIN
  CALL sp_UserAssignedItems(p_UserId, NULL, NULL);
  SELECT t.id, IFNULL(fn_ResourceTextOrFallback(t.titleForLearners_id, p_LanguageId, p_FallbackLanguageId),
      fn_ResourceTextOrFallback(t.title_id, p_LanguageId, p_FallbackLanguageId)) AS titleForLearner
  FROM tblTopicAreas t
  WHERE EXISTS(SELECT 1 FROM tblTopicAreaItems ti JOIN userAssignedItems a ON a.id = ti.item_id WHERE ti.topicArea_id = t.id)
  ORDER BY t.sortOrder, titleForLearner;
  DROP TEMPORARY TABLE userAssignedItems;
END //

-- The education catalog topic areas the item is in, with their titles in the language (else the fallback language).
CREATE PROCEDURE sp_GetItemAssignedEduCatalogTopicAreas(IN p_itemId CHAR(36), IN p_mandatorId CHAR(36), IN p_languageId INT, IN p_fallbackLanguageId INT)
BEGIN
  SELECT t.id, fn_ResourceTextOrFallback(t.title_id, p_languageId, p_fallbackLanguageId) AS title,
    IFNULL(fn_ResourceTextOrFallback(t.titleForLearners_id, p_languageId, p_fallbackLanguageId),
      fn_ResourceTextOrFallback(t.title_id, p_languageId, p_fallbackLanguageId)) AS titleForLearner, ti.sortOrder
  FROM tblTopicAreaItems ti JOIN tblTopicAreas t ON t.id = ti.topicArea_id
  WHERE ti.item_id = p_itemId AND t.mandator_id = p_mandatorId
  ORDER BY t.sortOrder, title;
END //

-- The users a list of users' mails go to.
CREATE PROCEDURE sp_GetItemMailRecipientData()
BEGIN
  SELECT u.user_id AS UserId, u.mandator_id AS MandatorId, u.descUserCn AS Logon, u.firstname AS FirstName, u.lastname AS LastName,
    u.email AS Email, IFNULL(u.Language_ID, 0) AS LanguageId, u.gender AS Gender
  FROM tblUsers u WHERE u.user_id IN (SELECT x.value FROM userIds x) ORDER BY u.user_id;
END //

-- An item as the education catalog shows it, in its main version (or the version asked for), with the user's latest
-- status and booking state in it and whether the user tutors it.
CREATE PROCEDURE sp_GetEduCatalogItemInfo(IN p_item_id CHAR(36), IN p_version INT, IN p_user_id INT)
BEGIN
  SELECT i.id, IFNULL(v.version, i.version) AS version, i.itemType_id, i.mandator_id, IFNULL(v.title, i.title) AS title,
    IFNULL(v.titleForLearners, IFNULL(i.titleForLearners, i.title)) AS titleForLearners, IFNULL(v.description, i.description) AS description,
    IFNULL(v.tag, i.tag) AS tag, i.image_file_id, i.educationTime, i.costs, i.cancellationPolicy, i.requirements, i.contact_id,
    i.isPermissionRequired, i.maximumParticipants, i.infoUrl, i.isRestrictedByTargetGroup, t.beginDate AS startDate, t.endDate,
    (SELECT s.progressState FROM tblUserItemStatus s WHERE s.user_id = p_user_id AND s.item_id = i.id AND s.preDeleted IS NULL
      ORDER BY s.startDate DESC LIMIT 1) AS status,
    (SELECT b.bookingState FROM tblUserItemBookingStatus b WHERE b.user_id = p_user_id AND b.item_id = i.id) AS bookingState,
    EXISTS(SELECT 1 FROM tblItemTutors tu WHERE tu.item_id = i.id AND tu.user_id = p_user_id) AS isManager
  FROM tblItems i LEFT JOIN tblItemVersions v ON v.item_id = i.id AND v.version = p_version LEFT JOIN tblTrainings t ON t.id = i.id
  WHERE i.id = p_item_id AND i.isTempVersion = 0 AND i.deleted IS NULL AND (p_version IS NULL OR p_version = i.version OR v.version IS NOT NULL);
END //

-- The users an item is open to: the active users of its mandator or, when it is restricted by target group, those in its
-- education catalog target groups or organisation units.
CREATE PROCEDURE sp_GetAllUsersIdsAvailableForItem(IN p_itemId CHAR(36))
BEGIN
  SELECT u.user_id FROM tblItems i JOIN tblUsers u ON u.mandator_id = i.mandator_id
  WHERE i.id = p_itemId AND i.isTempVersion = 0 AND u.deleted IS NULL AND u.isBlocked = 0
    AND (i.isRestrictedByTargetGroup = 0
      OR EXISTS(SELECT 1 FROM tblItemEduCatalogTargetGroups g JOIN tblTargetGroupUsers tu ON tu.targetGroup_id = g.targetGroup_id
        WHERE g.item_id = i.id AND tu.user_id = u.user_id)
      OR EXISTS(SELECT 1 FROM tblItemEduCatalogOrgUnits o JOIN tblUserOrganisationUnits uo ON uo.organisationUnit_id = o.organisationUnit_id
        WHERE o.item_id = i.id AND uo.user_id = u.user_id))
  ORDER BY u.user_id;
END //

-- The users a training event is open to (see sp_GetAllUsersIdsAvailableForItem).
CREATE PROCEDURE sp_GetAllUsersIdsAvailableForTraining(IN p_itemId CHAR(36))
BEGIN
  CALL sp_GetAllUsersIdsAvailableForItem(p_itemId);
END //

-- RETURN_VALUE 1 when the item reaches the user (assigned, booked, or in a module holding the user's assigned items) and
-- is not blocked for the user (see sp_ItemBlocking), else 0.
CREATE PROCEDURE sp_IsItemConnectedAndNotBlockedForUser(IN p_UserId INT, IN p_ItemId CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  DECLARE moduleTime, itemTime, itemPrecondition BOOLEAN;
  DECLARE connected BOOLEAN;
  CALL sp_UserAssignedItems(p_UserId, NULL, NULL);
  SET connected = EXISTS(SELECT 1 FROM userAssignedItems a WHERE a.id = p_ItemId);
  SET connected = connected OR EXISTS(SELECT 1 FROM tblModuleItems mi JOIN userAssignedItems a ON a.id = mi.module_id
    WHERE mi.item_id = p_ItemId AND mi.isTempVersion = 0);
  DROP TEMPORARY TABLE userAssignedItems;
  CALL sp_ItemBlocking(p_UserId, p_ItemId, NULL, moduleTime, itemTime, itemPrecondition);
  SET RETURN_VALUE = IF(connected AND NOT (moduleTime OR itemTime OR itemPrecondition), 1, 0);
END //

-- The learning objective of a learning program or video in its main version (or the version asked for).
CREATE PROCEDURE sp_GetItemLearningObjectives(IN p_item_id CHAR(36), IN p_version INT)
BEGIN
  SELECT COALESCE(
    (SELECT t.learningObjective FROM tblThemes t WHERE t.id = p_item_id AND t.isTempVersion = 0 AND t.version <= IFNULL(p_version, 2147483647)
      ORDER BY t.version DESC LIMIT 1),
    (SELECT v.learningObjective FROM tblVideos v WHERE v.id = p_item_id AND v.isTempVersion = 0 AND v.version <= IFNULL(p_version, 2147483647)
      ORDER BY v.version DESC LIMIT 1)) AS learningObjective
  FROM tblItems i WHERE i.id = p_item_id AND i.isTempVersion = 0;
END //

-- The items (id, title) offered to the target groups (temporary table targetGroupIds) or, with isOUAvailable, to the
-- organisation units (orgUnitIds) in the education catalog; with isAuthorizedForAllTgsContent every item of their mandators.
CREATE PROCEDURE sp_GetItemsForTgs(IN p_itemType INT, IN p_isAuthorizedForAllTgsContent BOOLEAN, IN p_isOUAvailable BOOLEAN)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS tgsItems;
  CREATE TEMPORARY TABLE tgsItems AS
    SELECT g.item_id AS id FROM tblItemEduCatalogTargetGroups g WHERE g.targetGroup_id IN (SELECT t.value FROM targetGroupIds t);
  IF IFNULL(p_isOUAvailable, 0) THEN
    INSERT INTO tgsItems SELECT o.item_id FROM tblItemEduCatalogOrgUnits o WHERE o.organisationUnit_id IN (SELECT x.value FROM orgUnitIds x);
  END IF;
  IF IFNULL(p_isAuthorizedForAllTgsContent, 0) THEN
    INSERT INTO tgsItems SELECT i.id FROM tblItems i JOIN tblTargetGroups t ON t.mandator_id = i.mandator_id AND t.isTempVersion = 0
      WHERE i.isTempVersion = 0 AND t.id IN (SELECT g.value FROM targetGroupIds g);
    INSERT INTO tgsItems SELECT i.id FROM tblItems i JOIN tblOrganisationUnits o ON o.mandator_id = i.mandator_id
      WHERE i.isTempVersion = 0 AND o.id IN (SELECT x.value FROM orgUnitIds x);
  END IF;
  SELECT i.id, i.title FROM tblItems i
  WHERE i.isTempVersion = 0 AND i.deleted IS NULL AND (p_itemType IS NULL OR i.itemType_id = p_itemType)
    AND i.id IN (SELECT x.id FROM tgsItems x)
  ORDER BY i.title, i.id;
  DROP TEMPORARY TABLE tgsItems;
END //

-- The user's progress state (status) in the item: that of the latest status not pre-deleted.
CREATE PROCEDURE sp_GetUserItemStatus(IN p_item_id CHAR(36), IN p_user_id INT)
BEGIN
  SELECT s.id, s.progressState AS status, s.score, s.startDate, s.endDate FROM tblUserItemStatus s
  WHERE s.item_id = p_item_id AND s.user_id = p_user_id AND s.preDeleted IS NULL ORDER BY s.startDate DESC LIMIT 1;
END //

-- isAuthorized: the item (of the type, of the mandator or, in multi-mandator mode, any mandator's training) is there and
-- not deleted, and the user has it assigned or booked, it is open to the user in the education catalog (see
-- sp_GetAllUsersIdsAvailableForItem), or the user has a right on it.
CREATE PROCEDURE sp_UserAuthorizedForItem(IN p_item_id CHAR(36), IN p_itemType_id INT, IN p_mandator_id CHAR(36), IN p_user_id INT,
  IN p_multiMandator BOOLEAN, IN p_viewModelType INT)
BEGIN
  DECLARE authorized BOOLEAN DEFAULT 0;
  IF EXISTS(SELECT 1 FROM tblItems i WHERE i.id = p_item_id AND i.isTempVersion = 0 AND i.deleted IS NULL
      AND (p_itemType_id IS NULL OR p_itemType_id = 0 OR i.itemType_id = p_itemType_id)
      AND (i.mandator_id = p_mandator_id OR (IFNULL(p_multiMandator, 0) AND i.itemType_id IN (3, 8)))) THEN
    CALL sp_UserAssignedItems(p_user_id, NULL, NULL);
    SET authorized = EXISTS(SELECT 1 FROM userAssignedItems a WHERE a.id = p_item_id)
      OR EXISTS(SELECT 1 FROM tblItems i WHERE i.id = p_item_id AND i.isTempVersion = 0 AND i.isAvailableForEduCatalog = 1
        AND (i.isRestrictedByTargetGroup = 0
          OR EXISTS(SELECT 1 FROM tblItemEduCatalogTargetGroups g JOIN tblTargetGroupUsers tu ON tu.targetGroup_id = g.targetGroup_id
            WHERE g.item_id = i.id AND tu.user_id = p_user_id)
          OR EXISTS(SELECT 1 FROM tblItemEduCatalogOrgUnits o JOIN tblUserOrganisationUnits uo ON uo.organisationUnit_id = o.organisationUnit_id
            WHERE o.item_id = i.id AND uo.user_id = p_user_id)))
      OR fn_UserHasItemRight(p_user_id, p_item_id, 0);
    DROP TEMPORARY TABLE userAssignedItems;
  END IF;
  SELECT authorized AS isAuthorized;
END //

-- The modules (main versions) holding the item, those the current user may see unless authorized for all items.
CREATE PROCEDURE sp_GetItemModules(IN p_item_id CHAR(36), IN p_mandator_id CHAR(36), IN p_multimandator BOOLEAN, IN p_currentUser_id INT,
  IN p_currentUserIsAuthorizedForAllItems BOOLEAN)
BEGIN
  SELECT m.id, m.version, IFNULL(i.title, m.title) AS title, IFNULL(i.titleForLearners, IFNULL(i.title, m.titleForLearners)) AS titleForLearners,
    m.mandator_id, mi.sortOrder, mi.isOptional, mi.isPrecondition
  FROM tblModuleItems mi JOIN tblModules m ON m.id = mi.module_id AND m.isTempVersion = 0
    LEFT JOIN tblItems i ON i.id = m.id AND i.isTempVersion = 0
  WHERE mi.item_id = p_item_id AND mi.isTempVersion = 0 AND i.deleted IS NULL
    AND mi.version = (SELECT MAX(mi2.version) FROM tblModuleItems mi2 WHERE mi2.module_id = mi.module_id AND mi2.isTempVersion = 0)
    AND (m.mandator_id = p_mandator_id OR IFNULL(p_multimandator, 0))
    AND (i.id IS NULL OR fn_UserHasItemRight(p_currentUser_id, m.id, p_currentUserIsAuthorizedForAllItems))
  ORDER BY title, m.id;
END //

-- The curricula (edu offers) holding the item as one of their modules or in one of their modules, those the current user
-- may see unless authorized for all items.
CREATE PROCEDURE sp_GetItemAssignedEduOffers(IN p_item_id CHAR(36), IN p_mandator_id CHAR(36), IN p_multimandator BOOLEAN,
  IN p_currentUser_id INT, IN p_currentUserIsAuthorizedForAllItems BOOLEAN)
BEGIN
  SELECT i.id, i.version, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners, i.mandator_id
  FROM tblItems i
  WHERE i.itemType_id = 9 AND i.isTempVersion = 0 AND i.deleted IS NULL
    AND i.id IN (SELECT e.eduOffer_id FROM tblEduOfferModules e WHERE e.module_id = p_item_id
      OR e.module_id IN (SELECT mi.module_id FROM tblModuleItems mi WHERE mi.item_id = p_item_id AND mi.isTempVersion = 0))
    AND (i.mandator_id = p_mandator_id OR IFNULL(p_multimandator, 0))
    AND fn_UserHasItemRight(p_currentUser_id, i.id, p_currentUserIsAuthorizedForAllItems)
  ORDER BY i.title, i.id;
END //

-- The user's latest status in the item (id, status ...), pre-deleted or not.
CREATE PROCEDURE sp_GetUserItemHistoryStatus(IN p_item_id CHAR(36), IN p_user_id INT)
BEGIN
  SELECT s.id, s.progressState AS status, s.statusCode, s.score, s.startDate, s.endDate, s.certificate_id FROM tblUserItemStatus s
  WHERE s.item_id = p_item_id AND s.user_id = p_user_id ORDER BY s.startDate DESC LIMIT 1;
END //

-- Removes a status; RETURN_VALUE 1 when there is no such status.
CREATE PROCEDURE sp_RemoveUserItemStatus(IN p_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  DELETE FROM tblUserItemStatus WHERE id = p_id;
  SET RETURN_VALUE = IF(ROW_COUNT() > 0, 0, 1);
END //

-- A test's row: its item's title and texts with the test's settings (player_id ...).
CREATE PROCEDURE sp_GetTest(IN p_test_id CHAR(36), IN p_language_id INT, OUT RETURN_VALUE INT)
BEGIN
  SELECT i.id, i.version, i.mandator_id, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners, i.description, i.tag,
    i.deleted, t.player_id, t.mode, t.timeLimit, t.maximumExecutions, t.summaryPassingThreshold, t.frozen,
    IFNULL(t.navigationLanguageId, p_language_id) AS language_id
  FROM tblItems i JOIN tblTasTests t ON t.test_id = i.id WHERE i.id = p_test_id AND i.isTempVersion = 0;
  SET RETURN_VALUE = 0;
END //

DELIMITER ;
