-- The top of the tree that an item of a forum or a data-exchange area belongs to (BOForums.GetForumRootNode,
-- BODataExchangeAreas.GetDataExchangeRootNode): a forum, thread or message leads to its forum, an entry to its area,
-- and from there the parents are followed up to the forum or area without parent.

DELIMITER //

CREATE PROCEDURE sp_GetForumRootNode(IN item_id CHAR(36), IN mandator_id CHAR(36))
BEGIN
  WITH RECURSIVE up AS (
    SELECT f.id, f.parent_id FROM tblForums f
    WHERE f.mandator_id = mandator_id AND f.id = COALESCE(
      (SELECT t.forum_id FROM tblForumThreadMessages m JOIN tblForumThreads t ON t.id = m.forumThread_id WHERE m.id = item_id),
      (SELECT t.forum_id FROM tblForumThreads t WHERE t.id = item_id), item_id)
    UNION
    SELECT f.id, f.parent_id FROM tblForums f JOIN up ON f.id = up.parent_id
  )
  SELECT up.id FROM up WHERE up.parent_id IS NULL;
END //

CREATE PROCEDURE sp_GetDataExchangeRootNode(IN item_id CHAR(36), IN mandator_id CHAR(36))
BEGIN
  WITH RECURSIVE up AS (
    SELECT a.id, a.parent_id FROM tblDataExchangeAreas a
    WHERE a.mandator_id = mandator_id AND a.id = COALESCE((SELECT f.area_id FROM tblFiles f WHERE f.id = item_id AND f.fileClass = 1), item_id)
    UNION
    SELECT a.id, a.parent_id FROM tblDataExchangeAreas a JOIN up ON a.id = up.parent_id
  )
  SELECT up.id FROM up WHERE up.parent_id IS NULL;
END //

DELIMITER ;
