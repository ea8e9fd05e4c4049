-- The education card: the statuses users have in items shown on it.

DELIMITER //

-- One page (recordsPerPage from cursorPos, 0 first) of the statuses of the user (all users of the mandator without user_id) in items
-- visible in the education card, of the types in typeFilter (0 or none: all), not pre-deleted with statusFilter 1
-- (Active), whose title matches pattern1; by sortOrder (Sorting.EducationCard: title, title descending, date, newest first).
-- recordsInDatabase: all that match.
CREATE PROCEDURE sp_GetUserHistoryForEducationCard(IN p_current_user_id INT, IN p_mandator_id CHAR(36), IN p_pattern1 VARCHAR(400),
  IN p_pattern2 VARCHAR(400), IN p_user_id INT, IN p_optionMode INT, IN p_learnerMode INT, IN p_statusFilter INT, IN p_assignmentFilter INT,
  IN p_certificateFilter INT, IN p_childManagersOnly INT, IN p_isAuthorizedForAllTgsContent INT, IN p_sortOrder INT, IN p_cursorPos INT,
  IN p_recordsPerPage INT, INOUT recordsInDatabase BIGINT)
BEGIN
  DECLARE hasTypeFilter BOOLEAN DEFAULT 1;
  DECLARE skipRows INT DEFAULT GREATEST(IFNULL(p_cursorPos, 0), 0);
  DECLARE takeRows INT DEFAULT IFNULL(p_recordsPerPage, 2147483647);
  BEGIN
    DECLARE CONTINUE HANDLER FOR 1146 SET hasTypeFilter = 0;
    SET hasTypeFilter = EXISTS(SELECT 1 FROM typeFilter t WHERE t.value <> 0);
  END;
  DROP TEMPORARY TABLE IF EXISTS educationCard;
  CREATE TEMPORARY TABLE educationCard AS
    SELECT i.id, IFNULL(i.titleForLearners, i.title) AS title, i.titleForLearners, i.itemType_id, s.startDate, s.endDate,
      s.progressState AS status, CAST(s.progressState = 4 AS SIGNED) AS completed, s.educationTime_id, s.certificate_id,
      IF(EXISTS(SELECT 1 FROM tblUserItemAssignments a WHERE a.user_id = s.user_id AND a.item_id = i.id), 1, 0) AS assignmentMode,
      s.id AS status_id, i.version, s.user_id, i.educationTime,
      -- The columns BOEducationCard.HandleRow reads: the card's type (documents are its library), the status's state and the
      -- certificates; supplement: an entry of an external item.
      i.id AS item_id, IF(i.itemType_id = 5, 164, i.itemType_id) AS type,
      IF(EXISTS(SELECT 1 FROM tblUserItemExpirations e WHERE e.user_id = s.user_id AND e.item_id = i.id AND e.expiredDate <= NOW(3)), 1, 0) AS expired,
      IF(i.deleted IS NULL, 0, 1) AS deleted, IF(i.isExternal, 1, 0) AS supplement, IF(IFNULL(t.isArchived, 0), 1, 0) AS archived,
      IFNULL(s.score, -1) AS complete,
      CASE WHEN s.progressState = 4 THEN IF(i.itemType_id = 5, 2, 1) WHEN s.progressState = 5 THEN 0
        WHEN s.progressState = 3 AND i.itemType_id = 5 THEN 2 END AS passed,
      s.statusCode, IF(EXISTS(SELECT 1 FROM tblUserItemAssignments a WHERE a.user_id = s.user_id AND a.item_id = i.id), 1, 0) AS assigned,
      (SELECT c.id FROM tblUserItemCertificates c WHERE c.user_id = s.user_id AND c.item_id = i.id ORDER BY c.created DESC LIMIT 1) AS userItemCertificate_id,
      s.externalCertificateFile_id, i.certificate_id AS itemCertificate_id
    FROM tblUserItemStatus s
    JOIN tblItems i ON i.id = s.item_id AND i.isTempVersion = 0
    LEFT JOIN tblTrainings t ON t.id = i.id
    JOIN tblUsers u ON u.user_id = s.user_id
    WHERE u.mandator_id = p_mandator_id AND (p_user_id IS NULL OR s.user_id = p_user_id) AND i.isVisibleInEducationCard = 1
      AND (IFNULL(p_statusFilter, 0) <> 1 OR s.preDeleted IS NULL)
      AND (p_pattern1 IS NULL OR p_pattern1 = '' OR i.title LIKE CONCAT('%', fn_LikePattern(p_pattern1), '%'));
  IF hasTypeFilter THEN
    DELETE c FROM educationCard c WHERE c.itemType_id NOT IN (SELECT t.value FROM typeFilter t);
  END IF;
  SELECT COUNT(*) INTO recordsInDatabase FROM educationCard;
  SELECT * FROM educationCard c ORDER BY IF(IFNULL(p_sortOrder, 0) = 0, c.title, NULL), IF(p_sortOrder = 1, c.title, NULL) DESC,
    IF(p_sortOrder = 2, c.startDate, NULL), c.startDate DESC
  LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE educationCard;
END //

-- How many statuses the user has in items visible in the education card, by the card's type (documents: its library).
CREATE PROCEDURE sp_GetUserHistoryCountForEducationCard(IN p_user_id INT)
BEGIN
  SELECT IF(i.itemType_id = 5, 164, i.itemType_id) AS type, COUNT(*) AS itemCount
  FROM tblUserItemStatus s JOIN tblItems i ON i.id = s.item_id AND i.isTempVersion = 0
  WHERE s.user_id = p_user_id AND s.preDeleted IS NULL AND i.isVisibleInEducationCard = 1 GROUP BY IF(i.itemType_id = 5, 164, i.itemType_id);
END //

DELIMITER ;
