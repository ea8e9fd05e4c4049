-- Virtual classroom (VirtualClassRoom/ViteroAPI): the users whose accounts the classroom's user sync keeps.

DELIMITER //

-- One page of the mandator's users (not deleted, no archive users; pages counted from 1 as in sp_GetUsers) with
-- their personal data and business contact data (contact type 1), filtered by login (LIKE), last and first name (LIKE;
-- NULL for any), role and target group (NULL for any), sorted as sp_GetUsers sorts; the number of users on all pages
-- goes to numRowsTotal.
CREATE PROCEDURE sp_GetUsersData(IN mandator_id CHAR(36), IN current_user_id INT, IN sort INT, IN page INT, IN pageSize INT,
  IN loginName VARCHAR(200), IN lastName VARCHAR(200), IN firstName VARCHAR(200), IN role_id INT, IN targetGroup_id INT,
  OUT numRowsTotal INT)
BEGIN
  DECLARE takeRows INT DEFAULT IF(IFNULL(page, 1) < 1, 0, IF(IFNULL(pageSize, 0) <= 0, 2147483647, pageSize));
  DECLARE skipRows BIGINT DEFAULT IF(IFNULL(pageSize, 0) <= 0, 0, GREATEST(IFNULL(page, 1) - 1, 0) * pageSize);
  DROP TEMPORARY TABLE IF EXISTS userData;
  CREATE TEMPORARY TABLE userData AS
    SELECT u.user_id, u.descUserCn AS loginName, u.email, u.firstname AS firstName, u.lastname AS lastName, u.title, u.companyAD,
      u.Language_ID, m.name AS mandator_name, c.phone, c.mobile, c.streetname, c.streetnumber, c.zipcode, c.town, c.country
    FROM tblUsers u
      JOIN tblMandators m ON m.id = u.mandator_id
      LEFT JOIN tblUsersContacts c ON c.user_id = u.user_id AND c.contactType_id = 1
    WHERE u.mandator_id = mandator_id AND u.deleted IS NULL AND u.isArchiveUser = 0
      AND (loginName IS NULL OR u.descUserCn LIKE fn_LikePattern(loginName))
      AND (lastName IS NULL OR u.lastname LIKE fn_LikePattern(lastName)) AND (firstName IS NULL OR u.firstname LIKE fn_LikePattern(firstName))
      AND (role_id IS NULL OR EXISTS(SELECT 1 FROM tblUserRoles ur WHERE ur.user_id = u.user_id AND ur.role_id = role_id))
      AND (targetGroup_id IS NULL OR EXISTS(SELECT 1 FROM tblTargetGroupUsers g WHERE g.user_id = u.user_id AND g.targetGroup_id = targetGroup_id));
  SELECT COUNT(*) INTO numRowsTotal FROM userData;
  SELECT d.* FROM userData d
  ORDER BY
    CASE sort WHEN 0 THEN d.lastName WHEN 2 THEN d.firstName WHEN 4 THEN d.loginName WHEN 6 THEN d.email END ASC,
    CASE sort WHEN 1 THEN d.lastName WHEN 3 THEN d.firstName WHEN 5 THEN d.loginName WHEN 7 THEN d.email END DESC,
    d.user_id
  LIMIT skipRows, takeRows;
  DROP TEMPORARY TABLE userData;
END //

DELIMITER ;
