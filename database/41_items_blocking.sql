-- Items blocked for a user (preconditions and time restrictions in a module) and a user's locks on items.

CREATE TABLE tblUserItemLocks (
  user_id INT NOT NULL,
  item_id CHAR(36) NOT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  PRIMARY KEY (user_id, item_id)
);

DELIMITER //

-- Whether an item is blocked for a user in a module (the given one, else any of its modules): the module outside
-- its dates, the item outside its dates in the module, or an item it depends on there not passed by the user.
CREATE PROCEDURE sp_ItemBlocking(IN p_user_id INT, IN p_item_id CHAR(36), IN p_module_id CHAR(36),
  OUT moduleTime BOOLEAN, OUT itemTime BOOLEAN, OUT itemPrecondition BOOLEAN)
BEGIN
  SET moduleTime = EXISTS(SELECT 1 FROM tblModuleItems mi JOIN tblModules m ON m.id = mi.module_id AND m.isTempVersion = 0
    WHERE mi.item_id = p_item_id AND mi.isTempVersion = 0 AND (p_module_id IS NULL OR mi.module_id = p_module_id)
      AND (m.availableFrom > NOW(3) OR m.availableTo < NOW(3)));
  SET itemTime = EXISTS(SELECT 1 FROM tblModuleItems mi
    WHERE mi.item_id = p_item_id AND mi.isTempVersion = 0 AND (p_module_id IS NULL OR mi.module_id = p_module_id)
      AND (mi.availableFrom > NOW(3) OR mi.availableTo < NOW(3)));
  SET itemPrecondition = EXISTS(SELECT 1 FROM tblModuleItems mi
    JOIN tblModuleItemDependencies d ON d.module_id = mi.module_id AND d.item_id = mi.item_id
    WHERE mi.item_id = p_item_id AND mi.isTempVersion = 0 AND (p_module_id IS NULL OR mi.module_id = p_module_id)
      AND IFNULL(mi.dependsOnPreconditions, 1) <> 0
      AND NOT EXISTS(SELECT 1 FROM tblUserItemStatus s WHERE s.user_id = p_user_id AND s.item_id = d.requiredItem_id
        AND s.progressState = 4 AND s.preDeleted IS NULL));
END //

-- 1: the item is blocked for the user (see sp_ItemBlocking), else 0.
CREATE PROCEDURE sp_IsItemBlocked(IN p_user_id INT, IN p_item_id CHAR(36), IN p_item_type INT, IN p_module_id CHAR(36),
  IN p_edu_offer_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  DECLARE moduleTime, itemTime, itemPrecondition BOOLEAN;
  CALL sp_ItemBlocking(p_user_id, p_item_id, p_module_id, moduleTime, itemTime, itemPrecondition);
  SET RETURN_VALUE = IF(moduleTime OR itemTime OR itemPrecondition, 1, 0);
END //

-- Why the item is blocked for the user: one row.
CREATE PROCEDURE sp_GetBlockedItemReasons(IN p_user_id INT, IN p_item_id CHAR(36), IN p_module_id CHAR(36), IN p_edu_offer_id CHAR(36))
BEGIN
  DECLARE isBlockedByModuleTimeRestriction, isBlockedByItemTimeRestriction, isBlockedByItemPrecondition BOOLEAN;
  DECLARE isLearningPaths, isMaxExecutionsExceeded BOOLEAN DEFAULT NULL;
  CALL sp_ItemBlocking(p_user_id, p_item_id, p_module_id, isBlockedByModuleTimeRestriction, isBlockedByItemTimeRestriction, isBlockedByItemPrecondition);
  SELECT i.itemType_id AS ItemType, 0 AS isBlockedByModuleReadyForVoluntaryOverride, 0 AS isModuleBlockedByPrecondition,
    isBlockedByModuleTimeRestriction, isBlockedByItemPrecondition, isBlockedByItemTimeRestriction, isLearningPaths, isMaxExecutionsExceeded
  FROM tblItems i WHERE i.id = p_item_id;
END //

-- Locks the items (items) for the user: succeeded when none of them is locked for the user, else after waiting
-- up to lockTimeoutMilliseconds for the locks to go; nothing is locked then.
CREATE PROCEDURE sp_LockUserItemCreate(IN p_userId INT, IN p_lockTimeoutMilliseconds INT, OUT succeeded BOOLEAN)
BEGIN
  DECLARE waitUntil DATETIME(3) DEFAULT NOW(3) + INTERVAL IFNULL(p_lockTimeoutMilliseconds, 0) * 1000 MICROSECOND;
  SET succeeded = 0;
  WHILE NOT succeeded AND NOW(3) <= waitUntil DO
    IF EXISTS(SELECT 1 FROM tblUserItemLocks l JOIN items i ON i.value = l.item_id WHERE l.user_id = p_userId) THEN
      DO SLEEP(0.05);
    ELSE
      INSERT IGNORE INTO tblUserItemLocks (user_id, item_id) SELECT DISTINCT p_userId, i.value FROM items i WHERE i.value IS NOT NULL;
      SET succeeded = 1;
    END IF;
  END WHILE;
END //

-- Unlocks the items (items) for the user: succeeded when they were locked.
CREATE PROCEDURE sp_LockUserItemDelete(IN p_userId INT, OUT succeeded BOOLEAN)
BEGIN
  DELETE l FROM tblUserItemLocks l JOIN items i ON i.value = l.item_id WHERE l.user_id = p_userId;
  SET succeeded = ROW_COUNT() > 0;
END //

DELIMITER ;
