-- The learner desktop: the tutors of an item.
CREATE TABLE tblItemTutors (
  item_id CHAR(36) NOT NULL,
  user_id INT NOT NULL,
  PRIMARY KEY (item_id, user_id)
);

DELIMITER //

-- The tutors of an item among the mandator's users, and whether each has a live session.
CREATE PROCEDURE sp_GetUsersForItem(IN item_id CHAR(36), IN mandator_id CHAR(36))
BEGIN
  SELECT u.user_id, u.title AS Title, u.firstname AS FirstName, u.lastname AS LastName, u.email AS Email,
    EXISTS(SELECT 1 FROM tblStatsPlatformSessions s WHERE s.user_id = u.user_id AND s.logoutTime IS NULL
      AND IFNULL(s.lastAction, s.loginTime) >= NOW(3) - INTERVAL fn_SessionTimeoutMinutes() MINUTE) AS IsOnline
  FROM tblItemTutors t JOIN tblUsers u ON u.user_id = t.user_id
  WHERE t.item_id = item_id AND u.mandator_id = mandator_id AND u.deleted IS NULL
  ORDER BY u.lastname, u.firstname;
END //

DELIMITER ;
