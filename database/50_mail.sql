-- The recipients that a mail template's recipient settings name (StandardRecipientGenerator): each procedure gives
-- user_id, logonname, firstname, lastname, email, gender, language_id and the reason it was given.

DELIMITER //

-- The mandator's users in a role.
CREATE PROCEDURE sp_GetUsersToNotifyByRole(IN reason VARCHAR(1000), IN mandator_id CHAR(36), IN role_id INT)
BEGIN
  SELECT u.user_id, u.descUserCn AS logonname, u.firstname, u.lastname, u.email, u.gender, u.Language_ID AS language_id, reason AS reason
  FROM tblUsers u JOIN tblUserRoles r ON r.user_id = u.user_id
  WHERE u.mandator_id = mandator_id AND r.role_id = role_id AND u.deleted IS NULL AND u.isBlocked = 0;
END //

-- The mandator's users in a target group now.
CREATE PROCEDURE sp_GetUsersToNotifyByTargetGroup(IN reason VARCHAR(1000), IN mandator_id CHAR(36), IN targetGroup_id INT)
BEGIN
  SELECT u.user_id, u.descUserCn AS logonname, u.firstname, u.lastname, u.email, u.gender, u.Language_ID AS language_id, reason AS reason
  FROM tblUsers u JOIN tblTargetGroupUsers g ON g.user_id = u.user_id
  WHERE u.mandator_id = mandator_id AND g.targetGroup_id = targetGroup_id AND u.deleted IS NULL AND u.isBlocked = 0
    AND (g.validFrom IS NULL OR g.validFrom <= NOW(3)) AND (g.validTo IS NULL OR g.validTo >= NOW(3));
END //

-- The managers of the user's organisation units (without the user where exclude_user_manager is 1).
CREATE PROCEDURE sp_GetUsersToNotifyOrganisationUnitManagers(IN reason VARCHAR(1000), IN user_id INT, IN exclude_user_manager INT)
BEGIN
  SELECT DISTINCT u.user_id, u.descUserCn AS logonname, u.firstname, u.lastname, u.email, u.gender, u.Language_ID AS language_id, reason AS reason
  FROM tblUserOrganisationUnits uo JOIN tblOrganisationUnits o ON o.id = uo.organisationUnit_id JOIN tblUsers u ON u.user_id = o.manager_user_id
  WHERE uo.user_id = user_id AND u.deleted IS NULL AND (exclude_user_manager = 0 OR u.user_id <> user_id);
END //

-- The managers of the units above the user's organisation units.
CREATE PROCEDURE sp_GetUsersToNotifyHigherOuManagers(IN reason VARCHAR(1000), IN user_id INT)
BEGIN
  WITH RECURSIVE above AS (
    SELECT o.parent_id AS id FROM tblUserOrganisationUnits uo JOIN tblOrganisationUnits o ON o.id = uo.organisationUnit_id
    WHERE uo.user_id = user_id AND o.parent_id IS NOT NULL
    UNION
    SELECT o.parent_id FROM tblOrganisationUnits o JOIN above ON o.id = above.id WHERE o.parent_id IS NOT NULL
  )
  SELECT DISTINCT u.user_id, u.descUserCn AS logonname, u.firstname, u.lastname, u.email, u.gender, u.Language_ID AS language_id, reason AS reason
  FROM above JOIN tblOrganisationUnits o ON o.id = above.id JOIN tblUsers u ON u.user_id = o.manager_user_id
  WHERE u.deleted IS NULL;
END //

DELIMITER ;
