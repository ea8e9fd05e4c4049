-- Curricula (education offers: items of type 9 whose settings tblEduOffers keeps, versioned like their item) and the
-- modules they consist of (tblEduOfferModules), the education card's validation lists and item info, and external
-- items: their details saved with the item, the users they are entered for (a status of the user in the item, with the
-- certificate file the user brought: externalCertificateFile_id) and their lists.

CREATE TABLE tblEduOffers (
  id CHAR(36) NOT NULL,
  version INT NOT NULL DEFAULT 1,
  isTempVersion BOOLEAN NOT NULL DEFAULT 0,
  mandator_id CHAR(36) NOT NULL,
  sortOrder INT NULL,
  isMandatory INT NOT NULL DEFAULT 1,
  weight INT NULL,
  modulesVersion INT NOT NULL DEFAULT 0,
  modulesModified DATETIME(3) NULL,
  PRIMARY KEY (id, version)
);

CREATE TABLE tblEduOfferModules (
  eduOffer_id CHAR(36) NOT NULL,
  module_id CHAR(36) NOT NULL,
  sortOrder INT NOT NULL DEFAULT 0,
  isPrecondition BOOLEAN NOT NULL DEFAULT 0,
  dependsOnPreconditions BOOLEAN NOT NULL DEFAULT 0,
  PRIMARY KEY (eduOffer_id, module_id)
);

ALTER TABLE tblUserItemStatus
  ADD COLUMN IF NOT EXISTS externalCertificateFile_id CHAR(36) NULL,
  ADD COLUMN IF NOT EXISTS createdBy_user_id INT NULL,
  ADD COLUMN IF NOT EXISTS createdReason_id INT NULL;

DELIMITER //

-- The curriculum (not deleted) with its item's columns and settings.
CREATE PROCEDURE sp_GetEduOffer(IN p_eduOffer_id CHAR(36), IN p_currentUser_id INT)
BEGIN
  SELECT i.id, i.version, i.mandator_id, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners, i.description, i.tag,
    e.sortOrder, e.isMandatory, e.weight, e.modulesVersion, e.modulesModified, i.isAvailableForLearners, i.created, i.modified
  FROM tblItems i LEFT JOIN tblEduOffers e ON e.id = i.id AND e.isTempVersion = 0
  WHERE i.id = p_eduOffer_id AND i.isTempVersion = 0 AND i.deleted IS NULL;
END //

-- The curriculum's settings of the mandator as Core.DTO.EduOffer reads them (the table keeps its main version only).
CREATE PROCEDURE sp_GetEduOfferData(IN p_id CHAR(36), IN p_mandatorId CHAR(36), IN p_version INT)
BEGIN
  SELECT e.id AS Id, e.mandator_id AS MandatorId, e.version AS Version, e.sortOrder AS SortOrder, e.isMandatory AS IsMandatory, e.weight AS Weight
  FROM tblEduOffers e WHERE e.id = p_id AND e.mandator_id = p_mandatorId AND e.isTempVersion = 0;
END //

-- Writes the curriculum's next settings version as its only temporary version; version: its number.
CREATE PROCEDURE sp_CreateEduOfferTempVersion(IN p_id CHAR(36), IN p_mandator_id CHAR(36), IN p_sortOrder INT, IN p_isMandatory INT, IN p_weight INT,
  INOUT p_version INT, OUT RETURN_VALUE INT)
BEGIN
  DECLARE v_modulesVersion INT;
  DECLARE v_modulesModified DATETIME(3);
  SELECT e.modulesVersion, e.modulesModified INTO v_modulesVersion, v_modulesModified FROM tblEduOffers e WHERE e.id = p_id AND e.isTempVersion = 0;
  SELECT IFNULL(MAX(e.version), 0) + 1 INTO p_version FROM tblEduOffers e WHERE e.id = p_id AND e.isTempVersion = 0;
  DELETE e FROM tblEduOffers e WHERE e.id = p_id AND e.isTempVersion = 1;
  INSERT INTO tblEduOffers (id, version, isTempVersion, mandator_id, sortOrder, isMandatory, weight, modulesVersion, modulesModified)
  VALUES (p_id, p_version, 1, p_mandator_id, p_sortOrder, IFNULL(p_isMandatory, 1), p_weight, IFNULL(v_modulesVersion, 0), v_modulesModified);
  SET RETURN_VALUE = 0;
END //

-- The mandator's modules (not deleted) whose title has filter: SeminarGuid, title, Applied 1 for those of the curriculum
-- (with their place), else 0; with onlyApplied only the curriculum's. allModules 0 leaves out the modules that are curricula
-- themselves. The curriculum's modules first, in their order, then by title.
CREATE PROCEDURE sp_GetEduOfferModules(IN p_mandator_id CHAR(36), IN p_eduOffer_id CHAR(36), IN p_currentUser_id INT, IN p_filter VARCHAR(400),
  IN p_onlyApplied BOOLEAN, IN p_allModules BOOLEAN)
BEGIN
  SELECT i.id AS SeminarGuid, i.id AS module_id, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners,
    IF(em.module_id IS NULL, 0, 1) AS Applied, em.sortOrder, em.isPrecondition, em.dependsOnPreconditions
  FROM tblItems i
  LEFT JOIN tblEduOfferModules em ON em.module_id = i.id AND em.eduOffer_id = p_eduOffer_id
  LEFT JOIN tblModules m ON m.id = i.id AND m.isTempVersion = 0
  WHERE i.isTempVersion = 0 AND i.itemType_id = 4 AND i.mandator_id = p_mandator_id AND i.deleted IS NULL
    AND (p_filter IS NULL OR i.title LIKE CONCAT('%', p_filter, '%'))
    AND (IFNULL(p_onlyApplied, 0) = 0 OR em.module_id IS NOT NULL)
    AND (IFNULL(p_allModules, 1) = 1 OR em.module_id IS NOT NULL OR IFNULL(m.isCurriculum, 0) = 0)
  ORDER BY em.module_id IS NULL, em.sortOrder, i.title;
END //

-- Puts the module into the curriculum (or changes its place and precondition flags there).
CREATE PROCEDURE sp_ApplyModuleToEduOffer(IN p_eduOffer_id CHAR(36), IN p_module_id CHAR(36), IN p_sortOrder INT, IN p_isPrecondition BOOLEAN,
  IN p_dependsOnPreconditions BOOLEAN)
BEGIN
  INSERT INTO tblEduOfferModules (eduOffer_id, module_id, sortOrder, isPrecondition, dependsOnPreconditions)
  VALUES (p_eduOffer_id, p_module_id, IFNULL(p_sortOrder, 0), IFNULL(p_isPrecondition, 0), IFNULL(p_dependsOnPreconditions, 0))
  ON DUPLICATE KEY UPDATE sortOrder = VALUES(sortOrder), isPrecondition = VALUES(isPrecondition), dependsOnPreconditions = VALUES(dependsOnPreconditions);
END //

CREATE PROCEDURE sp_RemoveModuleFromEduOffer(IN p_module_id CHAR(36), IN p_eduOffer_id CHAR(36))
BEGIN
  DELETE em FROM tblEduOfferModules em WHERE em.module_id = p_module_id AND em.eduOffer_id = p_eduOffer_id;
END //

-- Makes the modules (module_ids, in their order) the curriculum's: the others leave it, those kept keep their precondition
-- flags, all get their place in the list (1 first). 2: there is no such curriculum.
CREATE PROCEDURE sp_ApplySeminarsToEduOffer(IN p_eduOffer_id CHAR(36), OUT RETURN_VALUE INT)
proc: BEGIN
  IF NOT EXISTS(SELECT 1 FROM tblItems i WHERE i.id = p_eduOffer_id AND i.isTempVersion = 0) THEN
    SET RETURN_VALUE = 2;
    LEAVE proc;
  END IF;
  DROP TEMPORARY TABLE IF EXISTS eduOfferModuleList;
  CREATE TEMPORARY TABLE eduOfferModuleList AS
    SELECT l.value AS module_id, MIN(l.place) AS place FROM (SELECT x.value, (@moduleListPlace := @moduleListPlace + 1) AS place
      FROM module_ids x, (SELECT @moduleListPlace := 0) init) l
    WHERE l.value IS NOT NULL GROUP BY l.value;
  DELETE em FROM tblEduOfferModules em WHERE em.eduOffer_id = p_eduOffer_id
    AND NOT EXISTS(SELECT 1 FROM eduOfferModuleList l WHERE l.module_id = em.module_id);
  INSERT INTO tblEduOfferModules (eduOffer_id, module_id, sortOrder)
  SELECT p_eduOffer_id, l.module_id, l.place FROM eduOfferModuleList l
  ON DUPLICATE KEY UPDATE sortOrder = VALUES(sortOrder);
  DROP TEMPORARY TABLE eduOfferModuleList;
  SET RETURN_VALUE = 0;
END //

-- Whether the curriculum is blocked for the user: it is neither among the user's assigned or booked items nor offered to
-- one of the user's target groups, or none of its modules is open now (all outside their dates).
CREATE PROCEDURE sp_IsEduOfferBlockedForUser(IN p_eduOffer_id CHAR(36), IN p_user_id INT)
BEGIN
  DECLARE isOfUser, isOpen BOOLEAN;
  CALL sp_UserAssignedItems(p_user_id, NULL, NULL);
  SET isOfUser = EXISTS(SELECT 1 FROM userAssignedItems a WHERE a.id = p_eduOffer_id)
    OR EXISTS(SELECT 1 FROM tblEduOfferTargetGroups t JOIN tblTargetGroupUsers u ON u.targetGroup_id = t.targetGroup_id
      WHERE t.eduOffer_id = p_eduOffer_id AND u.user_id = p_user_id AND (u.validFrom IS NULL OR u.validFrom <= NOW(3))
        AND (u.validTo IS NULL OR u.validTo >= NOW(3)));
  DROP TEMPORARY TABLE userAssignedItems;
  SET isOpen = NOT EXISTS(SELECT 1 FROM tblEduOfferModules em WHERE em.eduOffer_id = p_eduOffer_id)
    OR EXISTS(SELECT 1 FROM tblEduOfferModules em JOIN tblModules m ON m.id = em.module_id AND m.isTempVersion = 0
      WHERE em.eduOffer_id = p_eduOffer_id AND (m.availableFrom IS NULL OR m.availableFrom <= NOW(3)) AND (m.availableTo IS NULL OR m.availableTo >= NOW(3)));
  SELECT NOT (isOfUser AND isOpen) AS isBlocked;
END //

-- Records that the curriculum's modules changed: its modules version goes up by one.
CREATE PROCEDURE sp_UpdateEduOfferModulesVersion(IN p_eduOffer_id CHAR(36))
BEGIN
  UPDATE tblEduOffers e SET e.modulesVersion = e.modulesVersion + 1, e.modulesModified = NOW(3) WHERE e.id = p_eduOffer_id AND e.isTempVersion = 0;
END //

-- The status (status_id) of the user in the item as the education card's validation shows it.
CREATE PROCEDURE sp_GetEducationCardValidationData(IN p_user_id INT, IN p_item_id CHAR(36), IN p_status_Id CHAR(36))
BEGIN
  SELECT s.id AS status_id, s.user_id, fn_UserName(s.user_id) AS userName, i.id AS item_id, i.itemType_id, i.title,
    IFNULL(i.titleForLearners, i.title) AS titleForLearners, s.statusCode, s.progressState, s.score, s.startDate, s.endDate, i.educationTime,
    i.isExternal, s.certificate_id, s.externalCertificateFile_id, s.preDeleted
  FROM tblUserItemStatus s JOIN tblItems i ON i.id = s.item_id AND i.isTempVersion = 0
  WHERE s.id = p_status_Id AND s.user_id = p_user_id AND s.item_id = p_item_id;
END //

-- The modules (not deleted) holding the item, with the status user's newest progress state in each (NULL: none).
CREATE PROCEDURE sp_GetEducationCardValidationModuleList(IN p_item_id CHAR(36), IN p_status_id CHAR(36))
BEGIN
  SELECT mi.module_id, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners,
    (SELECT x.progressState FROM tblUserItemStatus x JOIN tblUserItemStatus s ON s.id = p_status_id AND x.user_id = s.user_id
     WHERE x.item_id = mi.module_id AND x.preDeleted IS NULL ORDER BY x.startDate DESC LIMIT 1) AS progressState
  FROM tblModuleItems mi JOIN tblItems i ON i.id = mi.module_id AND i.isTempVersion = 0
  WHERE mi.item_id = p_item_id AND mi.isTempVersion = 0 AND i.deleted IS NULL
  ORDER BY i.title;
END //

-- The qualifications (not deleted) the item counts towards, with the education time the status credits in each.
CREATE PROCEDURE sp_GetEducationCardValidationQualificationList(IN p_item_id CHAR(36), IN p_status_id CHAR(36))
BEGIN
  SELECT o.id AS qualification_id, o.title,
    (SELECT IF(s.progressState = 4, i.educationTime, 0) FROM tblUserItemStatus s JOIN tblItems i ON i.id = s.item_id AND i.isTempVersion = 0
     WHERE s.id = p_status_id) AS educationTime
  FROM tblQualificationItems q JOIN tblObjects o ON o.id = q.qualification_id AND o.isTempVersion = 0
  WHERE q.item_id = p_item_id AND q.isTempVersion = 0 AND o.objectType_id = 1 AND o.deleted IS NULL
  ORDER BY o.title;
END //

-- The user's target groups (valid now), and whether the status's item is offered to each in the education catalog.
CREATE PROCEDURE sp_GetEducationCardValidationTargetGroupList(IN p_user_id INT, IN p_status_id CHAR(36))
BEGIN
  SELECT t.id AS targetGroup_id, t.title,
    EXISTS(SELECT 1 FROM tblItemEduCatalogTargetGroups c JOIN tblUserItemStatus s ON s.id = p_status_id AND s.item_id = c.item_id
      WHERE c.targetGroup_id = t.id) AS isItemOffered
  FROM tblTargetGroupUsers u JOIN tblTargetGroups t ON t.id = u.targetGroup_id AND t.isTempVersion = 0
  WHERE u.user_id = p_user_id AND (u.validFrom IS NULL OR u.validFrom <= NOW(3)) AND (u.validTo IS NULL OR u.validTo >= NOW(3))
  ORDER BY t.title;
END //

-- The item with the user's status (statushistory_id) in it, for the education card's info.
CREATE PROCEDURE sp_GetItemInfoEducationCard(IN p_user_id INT, IN p_item_id CHAR(36), IN p_statushistory_id CHAR(36))
BEGIN
  SELECT i.id, i.itemType_id, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners, i.description, i.tag, i.educationTime,
    i.isExternal, i.image_file_id, s.id AS status_id, s.statusCode, s.progressState, s.score, s.startDate, s.endDate,
    s.certificate_id, s.externalCertificateFile_id,
    e.startDate AS externalStartDate, e.endDate AS externalEndDate, e.organizer, e.location, e.courseunits, e.target
  FROM tblItems i
  JOIN tblUserItemStatus s ON s.id = p_statushistory_id AND s.item_id = i.id AND s.user_id = p_user_id
  LEFT JOIN tblExternalItems e ON e.id = i.id AND e.isTempVersion = 0
  WHERE i.id = p_item_id AND i.isTempVersion = 0;
END //

-- Saves the external item's details (target, dates, place, course units, organizer) with its item's main version.
-- -1: there is no such item.
CREATE PROCEDURE sp_SaveExternalItem(IN p_id CHAR(36), IN p_target LONGTEXT, IN p_startdate DATETIME(3), IN p_enddate DATETIME(3),
  IN p_location VARCHAR(1000), IN p_courseunits VARCHAR(1000), IN p_organizer VARCHAR(1000), OUT RETURN_VALUE INT)
proc: BEGIN
  DECLARE v_version INT DEFAULT (SELECT i.version FROM tblItems i WHERE i.id = p_id AND i.isTempVersion = 0);
  IF v_version IS NULL THEN
    SET RETURN_VALUE = -1;
    LEAVE proc;
  END IF;
  DELETE e FROM tblExternalItems e WHERE e.id = p_id AND e.isTempVersion = 0 AND e.version <> v_version;
  INSERT INTO tblExternalItems (id, version, isTempVersion, startDate, endDate, target, organizer, courseunits, location)
  VALUES (p_id, v_version, 0, p_startdate, p_enddate, p_target, p_organizer, p_courseunits, p_location)
  ON DUPLICATE KEY UPDATE startDate = VALUES(startDate), endDate = VALUES(endDate), target = VALUES(target), organizer = VALUES(organizer),
    courseunits = VALUES(courseunits), location = VALUES(location);
  SET RETURN_VALUE = 0;
END //

-- The external item (not deleted) with its item's columns.
CREATE PROCEDURE sp_GetExternalItem(IN p_id CHAR(36))
BEGIN
  SELECT i.id, i.version, i.mandator_id, i.itemType_id, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners, i.description, i.tag,
    i.educationTime, i.isReadonly AS isReadOnly, e.startDate, e.endDate, e.target, e.organizer, e.courseunits, e.location,
    e.externalItemCategory_id
  FROM tblItems i LEFT JOIN tblExternalItems e ON e.id = i.id AND e.isTempVersion = 0
  WHERE i.id = p_id AND i.isTempVersion = 0 AND i.isExternal = 1 AND i.deleted IS NULL;
END //

-- The years in which the mandator's external items (not deleted) start, newest first.
CREATE PROCEDURE sp_GetExternalItemFilterYears(IN p_mandator_id CHAR(36))
BEGIN
  SELECT DISTINCT YEAR(e.startDate) AS year
  FROM tblExternalItems e JOIN tblItems i ON i.id = e.id AND i.isTempVersion = 0
  WHERE e.isTempVersion = 0 AND e.startDate IS NOT NULL AND i.mandator_id = p_mandator_id AND i.deleted IS NULL AND i.isExternal = 1
  ORDER BY year DESC;
END //

-- One page (recordsPerPage from cursorPos, 0 first; all without recordsPerPage) of the mandator's external items (not deleted)
-- of the type and starting in the year given, whose field filterBy (BOExternalItems.Field; global: title, title for learners or
-- tag) has filterText and whose last editor's names have lastModifiedByFilter. Without hasFullItemRight only those open to
-- all (globalRight > 0), owned by the user or permitted to one of the user's organisation units. By sortOrder (a Field;
-- odd: descending). recordsInDatabase: all that match.
CREATE PROCEDURE sp_GetExternalItems(IN p_mandator_id CHAR(36), IN p_language_id INT, IN p_filterText VARCHAR(255), IN p_filterBy INT,
  IN p_recordsPerPage INT, IN p_cursorPos INT, IN p_sortOrder INT, IN p_itemType INT, IN p_year INT, IN p_lastModifiedByFilter VARCHAR(400),
  IN p_requestingUser INT, IN p_hasFullItemRight BOOLEAN, INOUT recordsInDatabase INT, OUT RETURN_VALUE INT)
BEGIN
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(p_cursorPos, 0), 0);
  DECLARE takeRows INT DEFAULT IFNULL(p_recordsPerPage, 2147483647);
  DECLARE pattern VARCHAR(300) DEFAULT IF(IFNULL(p_filterText, '') = '', NULL, CONCAT('%', p_filterText, '%'));
  DECLARE sortField INT DEFAULT IFNULL(p_sortOrder, 0) - IFNULL(p_sortOrder, 0) MOD 2;
  DROP TEMPORARY TABLE IF EXISTS externalItemList;
  CREATE TEMPORARY TABLE externalItemList AS
    SELECT i.id, i.version, i.itemType_id, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners, i.tag, i.educationTime,
      i.isReadonly AS isReadOnly, e.startDate, e.endDate,
      CONCAT_WS(' - ', DATE_FORMAT(e.startDate, '%d.%m.%Y'), DATE_FORMAT(e.endDate, '%d.%m.%Y')) AS dateInfo,
      e.target, e.organizer, e.courseunits, e.location, fn_UserName(i.createdBy_user_id) AS createdBy, i.created,
      fn_UserName(i.modifiedBy_user_id) AS lastModifiedBy, i.modified AS lastModified,
      (SELECT COUNT(*) FROM tblUserItemStatus s WHERE s.item_id = i.id AND s.preDeleted IS NULL) AS userCount
    FROM tblItems i
    LEFT JOIN tblExternalItems e ON e.id = i.id AND e.isTempVersion = 0
    LEFT JOIN tblUsers mu ON mu.user_id = i.modifiedBy_user_id
    WHERE i.isTempVersion = 0 AND i.isExternal = 1 AND i.deleted IS NULL AND i.mandator_id = p_mandator_id
      AND (p_itemType IS NULL OR i.itemType_id = p_itemType) AND (p_year IS NULL OR YEAR(e.startDate) = p_year)
      AND (pattern IS NULL OR CASE IFNULL(p_filterBy, 12)
        WHEN 0 THEN i.title LIKE pattern WHEN 2 THEN i.titleForLearners LIKE pattern
        WHEN 4 THEN fn_UserName(i.createdBy_user_id) LIKE pattern
        ELSE i.title LIKE pattern OR i.titleForLearners LIKE pattern OR i.tag LIKE pattern END)
      AND (IFNULL(p_lastModifiedByFilter, '') = '' OR mu.firstname LIKE CONCAT('%', p_lastModifiedByFilter, '%')
        OR mu.lastname LIKE CONCAT('%', p_lastModifiedByFilter, '%'))
      AND (IFNULL(p_hasFullItemRight, 0) = 1 OR IFNULL(i.globalRight, 0) > 0 OR i.owner_id = p_requestingUser
        OR EXISTS(SELECT 1 FROM tblItemsOUPermissions p JOIN tblUserOrganisationUnits o ON o.organisationUnit_id = p.organisationUnit_id
          WHERE p.item_id = i.id AND p.isTempVersion = 0 AND o.user_id = p_requestingUser AND p.permission > 0));
  SELECT COUNT(*) INTO recordsInDatabase FROM externalItemList;
  SELECT * FROM externalItemList l
  ORDER BY
    CASE WHEN p_sortOrder MOD 2 = 0 THEN CASE sortField WHEN 0 THEN l.title WHEN 2 THEN l.titleForLearners WHEN 4 THEN l.createdBy END END,
    CASE WHEN p_sortOrder MOD 2 = 0 THEN CASE sortField WHEN 6 THEN l.itemType_id END END,
    CASE WHEN p_sortOrder MOD 2 = 0 THEN CASE sortField WHEN 8 THEN l.startDate WHEN 10 THEN l.endDate WHEN 14 THEN l.lastModified END END,
    CASE WHEN p_sortOrder MOD 2 = 1 THEN CASE sortField WHEN 0 THEN l.title WHEN 2 THEN l.titleForLearners WHEN 4 THEN l.createdBy END END DESC,
    CASE WHEN p_sortOrder MOD 2 = 1 THEN CASE sortField WHEN 6 THEN l.itemType_id END END DESC,
    CASE WHEN p_sortOrder MOD 2 = 1 THEN CASE sortField WHEN 8 THEN l.startDate WHEN 10 THEN l.endDate WHEN 14 THEN l.lastModified END END DESC,
    l.title
  LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE externalItemList;
  SET RETURN_VALUE = 0;
END //

-- Marks the external item deleted; 1: there is no such item (not deleted yet).
CREATE PROCEDURE sp_DeleteExternalItem(IN p_id CHAR(36), IN p_current_user_id INT, OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblItems i SET i.deleted = NOW(3), i.deletedBy_user_id = p_current_user_id
  WHERE i.id = p_id AND i.isTempVersion = 0 AND i.isExternal = 1 AND i.deleted IS NULL;
  SET RETURN_VALUE = IF(ROW_COUNT() > 0, 0, 1);
END //

-- Enters the external item for the users (userList) in state status: each user's current status in it (the newest not
-- pre-deleted) takes the dates and certificate file given, else a new status is made (dates: the item's where none are
-- given). forceCreatingCreditPoints: the entry counts as passed, so that it credits the item's education time.
CREATE PROCEDURE sp_UpdateStatsUserItemStatusCurrent(IN p_createdBy_user_id INT, IN p_item_id CHAR(36), IN p_forceCreatingCreditPoints INT,
  IN p_status INT, IN p_createdReason_id INT, IN p_startDate DATETIME(3), IN p_endDate DATETIME(3), IN p_certificateFileId CHAR(36),
  OUT RETURN_VALUE INT)
proc: BEGIN
  DECLARE v_start, v_end DATETIME(3);
  DECLARE v_state INT DEFAULT IF(IFNULL(p_forceCreatingCreditPoints, 0) = 1, 4, p_status);
  IF NOT EXISTS(SELECT 1 FROM tblItems i WHERE i.id = p_item_id AND i.isTempVersion = 0 AND i.deleted IS NULL) THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  SELECT IFNULL(p_startDate, e.startDate), IFNULL(p_endDate, e.endDate) INTO v_start, v_end
  FROM (SELECT 1) one LEFT JOIN tblExternalItems e ON e.id = p_item_id AND e.isTempVersion = 0;
  DROP TEMPORARY TABLE IF EXISTS externalItemUsers;
  CREATE TEMPORARY TABLE externalItemUsers AS
    SELECT DISTINCT l.value AS user_id,
      (SELECT s.id FROM tblUserItemStatus s WHERE s.user_id = l.value AND s.item_id = p_item_id AND s.preDeleted IS NULL
       ORDER BY s.startDate DESC LIMIT 1) AS status_id
    FROM userList l JOIN tblUsers u ON u.user_id = l.value;
  UPDATE tblUserItemStatus s JOIN externalItemUsers x ON x.status_id = s.id
  SET s.progressState = v_state, s.startDate = IFNULL(v_start, s.startDate), s.endDate = IFNULL(v_end, s.endDate),
    s.externalCertificateFile_id = IFNULL(p_certificateFileId, s.externalCertificateFile_id);
  INSERT INTO tblUserItemStatus (id, user_id, item_id, progressState, startDate, endDate, externalCertificateFile_id, createdBy_user_id, createdReason_id)
  SELECT UUID(), x.user_id, p_item_id, v_state, IFNULL(v_start, NOW(3)), v_end, p_certificateFileId, p_createdBy_user_id, p_createdReason_id
  FROM externalItemUsers x WHERE x.status_id IS NULL;
  DROP TEMPORARY TABLE externalItemUsers;
  SET RETURN_VALUE = 0;
END //

-- Changes the user's current entry of the external item: the dates and certificate file given; 1: the user has none.
CREATE PROCEDURE sp_UpdateExternalItemForUser(IN p_item_id CHAR(36), IN p_user_id INT, IN p_startDate DATETIME(3), IN p_endDate DATETIME(3),
  IN p_certificateFileId CHAR(36), OUT RETURN_VALUE INT)
proc: BEGIN
  DECLARE v_status_id CHAR(36) DEFAULT (SELECT s.id FROM tblUserItemStatus s WHERE s.user_id = p_user_id AND s.item_id = p_item_id
    AND s.preDeleted IS NULL ORDER BY s.startDate DESC LIMIT 1);
  IF v_status_id IS NULL THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  UPDATE tblUserItemStatus s SET s.startDate = IFNULL(p_startDate, s.startDate), s.endDate = IFNULL(p_endDate, s.endDate),
    s.externalCertificateFile_id = IFNULL(p_certificateFileId, s.externalCertificateFile_id)
  WHERE s.id = v_status_id;
  SET RETURN_VALUE = 0;
END //

-- Takes the certificate file (the one given, else any) from the user's entries of the external item (those with the dates
-- given).
CREATE PROCEDURE sp_DeleteExternalItemUserCertificate(IN p_item_id CHAR(36), IN p_user_id INT, IN p_startDate DATETIME(3), IN p_endDate DATETIME(3),
  IN p_certificateFileId CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblUserItemStatus s SET s.externalCertificateFile_id = NULL
  WHERE s.user_id = p_user_id AND s.item_id = p_item_id AND s.preDeleted IS NULL
    AND (p_certificateFileId IS NULL OR s.externalCertificateFile_id = p_certificateFileId)
    AND (p_startDate IS NULL OR s.startDate = p_startDate) AND (p_endDate IS NULL OR s.endDate = p_endDate);
  SET RETURN_VALUE = 0;
END //

-- The user's current entry of the external item.
CREATE PROCEDURE sp_GetUserExternalItemData(IN p_item_id CHAR(36), IN p_user_id INT)
BEGIN
  SELECT s.id AS status_id, s.user_id, s.item_id, s.startDate, s.endDate, s.externalCertificateFile_id AS certificateFileId, s.progressState,
    s.statusCode, i.educationTime, i.isReadonly AS isReadOnly
  FROM tblUserItemStatus s JOIN tblItems i ON i.id = s.item_id AND i.isTempVersion = 0
  WHERE s.item_id = p_item_id AND s.user_id = p_user_id AND s.preDeleted IS NULL
  ORDER BY s.startDate DESC LIMIT 1;
END //

-- One page (recordsPerPage from cursorPos; all without recordsPerPage) of the users of the requesting user's mandator (the
-- organisation units given, or with requestingUserCanSeeAllOus all, else those of the requesting user's units) and their
-- entry of the external item (assignedUsersOnly: only users with one; 0: only users without): names like pattern1 and
-- pattern2 (in searchField's column where given, BOExternalItems.AssignFields), logon and division like those given. By
-- sortOrder (an AssignFields value; odd: descending). recordsInDatabase: all that match.
CREATE PROCEDURE sp_GetUsersForExternalItem(IN p_itemId CHAR(36), IN p_pattern1 VARCHAR(400), IN p_pattern2 VARCHAR(400),
  IN p_assignedUsersOnly BOOLEAN, IN p_cursorPos INT, IN p_sortOrder INT, IN p_searchField INT, IN p_requestingUserId INT,
  IN p_requestingUserCanSeeAllOus BOOLEAN, IN p_requestingUserMandatorId CHAR(36), INOUT recordsInDatabase INT, IN p_logon VARCHAR(400),
  IN p_division VARCHAR(400), IN p_recordsPerPage INT, OUT RETURN_VALUE INT)
BEGIN
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(p_cursorPos, 0), 0);
  DECLARE takeRows INT DEFAULT IFNULL(p_recordsPerPage, 2147483647);
  DECLARE hasUnits BOOLEAN DEFAULT EXISTS(SELECT 1 FROM orgUnitIds);
  DECLARE sortField INT DEFAULT IFNULL(p_sortOrder, 0) - IFNULL(p_sortOrder, 0) MOD 2;
  DROP TEMPORARY TABLE IF EXISTS externalItemUserList;
  CREATE TEMPORARY TABLE externalItemUserList AS
    SELECT u.user_id, u.lastname, u.firstname, u.descUserCn AS logon, u.division, u.office,
      (SELECT GROUP_CONCAT(ou.name ORDER BY ou.name SEPARATOR ', ') FROM tblUserOrganisationUnits uo
       JOIN tblOrganisationUnits ou ON ou.id = uo.organisationUnit_id WHERE uo.user_id = u.user_id) AS organisationUnitTitles,
      s.id AS status_id, s.statusCode, s.progressState, IFNULL(s.endDate, s.startDate) AS statusDate, s.startDate, s.endDate,
      s.externalCertificateFile_id AS certificateFileId, s.externalCertificateFile_id AS certificate,
      (SELECT f.name FROM tblFiles f WHERE f.id = s.externalCertificateFile_id) AS certificateToolTip,
      i.isReadonly AS isReadOnly, i.educationTime, s.id IS NOT NULL AS isAssigned
    FROM tblUsers u
    JOIN tblItems i ON i.id = p_itemId AND i.isTempVersion = 0
    LEFT JOIN tblUserItemStatus s ON s.id = (SELECT x.id FROM tblUserItemStatus x WHERE x.user_id = u.user_id AND x.item_id = p_itemId
      AND x.preDeleted IS NULL ORDER BY x.startDate DESC LIMIT 1)
    WHERE u.mandator_id = p_requestingUserMandatorId
      AND (p_assignedUsersOnly IS NULL OR (p_assignedUsersOnly = 1) = (s.id IS NOT NULL))
      AND (p_pattern1 IS NULL OR CASE IFNULL(p_searchField, -1) WHEN 0 THEN u.lastname LIKE fn_LikePattern(p_pattern1) WHEN 2 THEN u.firstname LIKE fn_LikePattern(p_pattern1)
        WHEN 4 THEN u.descUserCn LIKE fn_LikePattern(p_pattern1) WHEN 6 THEN u.division LIKE fn_LikePattern(p_pattern1) WHEN 12 THEN u.office LIKE fn_LikePattern(p_pattern1)
        ELSE u.lastname LIKE fn_LikePattern(p_pattern1) OR u.firstname LIKE fn_LikePattern(p_pattern1) OR u.descUserCn LIKE fn_LikePattern(p_pattern1) END)
      AND (p_pattern2 IS NULL OR u.lastname LIKE fn_LikePattern(p_pattern2) OR u.firstname LIKE fn_LikePattern(p_pattern2))
      AND (p_logon IS NULL OR u.descUserCn LIKE p_logon) AND (p_division IS NULL OR u.division LIKE p_division)
      AND (CASE WHEN hasUnits THEN EXISTS(SELECT 1 FROM tblUserOrganisationUnits uo JOIN orgUnitIds l ON l.value = uo.organisationUnit_id
            WHERE uo.user_id = u.user_id)
        WHEN IFNULL(p_requestingUserCanSeeAllOus, 0) = 1 THEN 1
        ELSE EXISTS(SELECT 1 FROM tblUserOrganisationUnits uo JOIN tblUserOrganisationUnits ro ON ro.organisationUnit_id = uo.organisationUnit_id
            WHERE uo.user_id = u.user_id AND ro.user_id = p_requestingUserId) END);
  SELECT COUNT(*) INTO recordsInDatabase FROM externalItemUserList;
  SELECT * FROM externalItemUserList l
  ORDER BY
    CASE WHEN p_sortOrder MOD 2 = 0 THEN CASE sortField WHEN 0 THEN l.lastname WHEN 2 THEN l.firstname WHEN 4 THEN l.logon WHEN 6 THEN l.division
      WHEN 10 THEN l.statusCode WHEN 12 THEN l.office END END,
    CASE WHEN p_sortOrder MOD 2 = 0 THEN CASE sortField WHEN 8 THEN l.statusDate WHEN 14 THEN l.startDate WHEN 16 THEN l.endDate END END,
    CASE WHEN p_sortOrder MOD 2 = 1 THEN CASE sortField WHEN 0 THEN l.lastname WHEN 2 THEN l.firstname WHEN 4 THEN l.logon WHEN 6 THEN l.division
      WHEN 10 THEN l.statusCode WHEN 12 THEN l.office END END DESC,
    CASE WHEN p_sortOrder MOD 2 = 1 THEN CASE sortField WHEN 8 THEN l.statusDate WHEN 14 THEN l.startDate WHEN 16 THEN l.endDate END END DESC,
    l.lastname, l.firstname
  LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE externalItemUserList;
  SET RETURN_VALUE = 0;
END //

-- The given users (userIDList: their ids or logons) checked for entering the external item: whether each is a user of the
-- mandator, and whether the user already has an entry of the item.
CREATE PROCEDURE sp_GetUsersForExternalItemForValidation(IN p_item_id CHAR(36), IN p_mandator_id CHAR(36))
BEGIN
  SELECT l.value, u.user_id, u.descUserCn AS logon, u.lastname, u.firstname, u.user_id IS NOT NULL AS isValid,
    EXISTS(SELECT 1 FROM tblUserItemStatus s WHERE s.user_id = u.user_id AND s.item_id = p_item_id AND s.preDeleted IS NULL) AS isAssigned
  FROM userIDList l
  LEFT JOIN tblUsers u ON u.mandator_id = p_mandator_id AND (u.descUserCn = l.value OR CAST(u.user_id AS CHAR) = l.value)
  ORDER BY u.lastname, u.firstname, l.value;
END //

-- The mandator's unknown scorable external item (not deleted) with the same learning type and content, title, education time
-- and dates: 1 with its id, else 0.
CREATE PROCEDURE sp_GetUnknownScorableItem(IN p_learningType INT, IN p_learningContent LONGTEXT, IN p_title VARCHAR(400), IN p_educationTime INT,
  IN p_start DATETIME(3), IN p_end DATETIME(3), IN p_mandator_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS unknownScorableItems;
  CREATE TEMPORARY TABLE unknownScorableItems AS
    SELECT i.id FROM tblItems i JOIN tblExternalItems e ON e.id = i.id AND e.isTempVersion = 0
    WHERE i.isTempVersion = 0 AND i.deleted IS NULL AND i.itemType_id = 178 AND i.mandator_id = p_mandator_id
      AND i.learningType_id <=> p_learningType AND IFNULL(i.learningContent, '') = IFNULL(p_learningContent, '') AND i.title <=> p_title
      AND i.educationTime = IFNULL(p_educationTime, 0) AND e.startDate <=> p_start AND e.endDate <=> p_end;
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM unknownScorableItems), 1, 0);
  SELECT u.id FROM unknownScorableItems u;
  DROP TEMPORARY TABLE unknownScorableItems;
END //

DELIMITER ;
