-- The learner desktop's tiles of the items assigned to a user (directly, or booked by the user), and deep links to them.

DELIMITER //

-- The user's items (directly assigned, or booked: booking state Booked or Approved), not deleted and open to learners,
-- with the user's progress state (that of the newest status; Booked for a booked item without one; else Untouched).
-- Their dates are those of the training event the item is.
CREATE PROCEDURE sp_UserAssignedItems(IN p_user_id INT, IN p_mandator_id CHAR(36), IN p_itemType INT)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS userAssignedItems;
  CREATE TEMPORARY TABLE userAssignedItems AS
    SELECT i.id, i.itemType_id, IFNULL(i.titleForLearners, i.title) AS titleForLearner, i.description AS info, i.image_file_id,
      t.beginDate AS startDate, t.endDate, a.assigned,
      IFNULL((SELECT s.progressState FROM tblUserItemStatus s WHERE s.user_id = p_user_id AND s.item_id = i.id AND s.preDeleted IS NULL
        ORDER BY s.startDate DESC LIMIT 1), IF(a.booked, 6, 1)) AS progressState
    FROM (SELECT x.item_id, MAX(x.booked) AS booked, MIN(x.assigned) AS assigned FROM (
        SELECT d.item_id, 0 AS booked, d.created AS assigned FROM tblUserItemAssignments d WHERE d.user_id = p_user_id
        UNION ALL
        SELECT b.item_id, 1, b.modified FROM tblUserItemBookingStatus b WHERE b.user_id = p_user_id AND b.bookingState IN (3, 4)) x
      GROUP BY x.item_id) a
    JOIN tblItems i ON i.id = a.item_id AND i.isTempVersion = 0
    LEFT JOIN tblTrainings t ON t.id = i.id
    WHERE i.deleted IS NULL AND i.isAvailableForLearners = 1 AND (p_mandator_id IS NULL OR i.mandator_id = p_mandator_id)
      AND (p_itemType IS NULL OR i.itemType_id = p_itemType);
END //

-- One page (PageIndex from 0) of the user's assigned and booked items, in the progress states of ProgressStateFilterList
-- when it has any and in the topic area TopicAreaId when it is sent; recordsInDatabase: all that match.
CREATE PROCEDURE sp_TileAssignedItems(IN p_user_id INT, IN p_mandatorId CHAR(36), IN p_PageIndex INT, IN p_PageSize INT,
  IN p_TopicAreaId CHAR(36), IN p_ItemType INT, OUT recordsInDatabase INT)
BEGIN
  DECLARE hasStatusFilter BOOLEAN DEFAULT EXISTS(SELECT 1 FROM ProgressStateFilterList);
  DECLARE takeRows INT DEFAULT IFNULL(p_PageSize, 2147483647);
  DECLARE skipRows INT DEFAULT IF(p_PageSize IS NULL, 0, GREATEST(IFNULL(p_PageIndex, 0), 0) * p_PageSize);
  CALL sp_UserAssignedItems(p_user_id, p_mandatorId, p_ItemType);
  IF hasStatusFilter THEN
    DELETE a FROM userAssignedItems a WHERE a.progressState NOT IN (SELECT f.value FROM ProgressStateFilterList f);
  END IF;
  IF p_TopicAreaId IS NOT NULL THEN
    DELETE a FROM userAssignedItems a WHERE a.id NOT IN (SELECT t.item_id FROM tblTopicAreaItems t WHERE t.topicArea_id = p_TopicAreaId);
  END IF;
  SELECT COUNT(*) INTO recordsInDatabase FROM userAssignedItems;
  SELECT a.id, a.itemType_id, a.titleForLearner, a.info, a.image_file_id, a.startDate, a.endDate, a.progressState
  FROM userAssignedItems a ORDER BY a.startDate IS NULL, a.startDate, a.assigned, a.titleForLearner LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE userAssignedItems;
END //

-- One page (pageIndex from 0) of the items assigned directly to the user.
CREATE PROCEDURE sp_TileDirectAssignedItems(IN p_userId INT, IN p_mandatorId CHAR(36), IN p_pageIndex INT, IN p_recordsPerPage INT)
BEGIN
  DECLARE takeRows INT DEFAULT IFNULL(p_recordsPerPage, 2147483647);
  DECLARE skipRows INT DEFAULT IF(p_recordsPerPage IS NULL, 0, GREATEST(IFNULL(p_pageIndex, 0), 0) * p_recordsPerPage);
  CALL sp_UserAssignedItems(p_userId, p_mandatorId, NULL);
  SELECT a.id, a.itemType_id, a.titleForLearner, a.info, a.image_file_id, a.startDate, a.endDate
  FROM userAssignedItems a WHERE EXISTS(SELECT 1 FROM tblUserItemAssignments d WHERE d.user_id = p_userId AND d.item_id = a.id)
  ORDER BY a.assigned, a.titleForLearner LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE userAssignedItems;
END //

DELIMITER ;

DELIMITER //

-- The item a deep link's tag names (of the mandator, of any mandator with isMultiMandator): whether the user may open it
-- (it is among the user's assigned or booked items), its type, which links were generated for it, and whether it is
-- an education catalog item not assigned to the user. No row for no such item.
CREATE PROCEDURE sp_GetLinkDetailsByTag(IN p_tag VARCHAR(256), IN p_mandatorId CHAR(36), IN p_userId INT, IN p_isMultiMandator BOOLEAN)
BEGIN
  CALL sp_UserAssignedItems(p_userId, NULL, NULL);
  DROP TEMPORARY TABLE IF EXISTS linkDetails;
  CREATE TEMPORARY TABLE linkDetails (id CHAR(36), isAccessible BOOLEAN, linkedObjectTypeId INT, IsLinkGenerated BOOLEAN,
    IsInfoLinkGenerated BOOLEAN, isEduCatalogItemAndUnassigned BOOLEAN);
  INSERT INTO linkDetails
  SELECT i.id, a.id IS NOT NULL, i.itemType_id, i.isLinkGenerated, i.isInfoLinkGenerated, i.isAvailableForEduCatalog AND a.id IS NULL
  FROM tblItems i LEFT JOIN userAssignedItems a ON a.id = i.id
  WHERE i.tag = p_tag AND i.isTempVersion = 0 AND i.deleted IS NULL AND (IFNULL(p_isMultiMandator, 0) = 1 OR i.mandator_id = p_mandatorId);
  SELECT d.id, d.isAccessible, d.linkedObjectTypeId, d.IsLinkGenerated, d.IsInfoLinkGenerated, d.isEduCatalogItemAndUnassigned FROM linkDetails d;
  DROP TEMPORARY TABLE linkDetails;
  DROP TEMPORARY TABLE userAssignedItems;
END //

DELIMITER ;
