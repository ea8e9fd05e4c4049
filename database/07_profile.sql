-- Profile properties of users (picture, thumbnail, free texts), their types and categories.

CREATE TABLE tblUserProfileCategories (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  codekey VARCHAR(200) NOT NULL,
  sortOrder INT NOT NULL DEFAULT 0
);

-- A mandator's property types (codekey Image, Thumbnail, FreeText or its own), each in a category.
CREATE TABLE tblUserPropertyTypes (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  codekey VARCHAR(200) NOT NULL,
  category_id INT NULL,
  sortOrder INT NOT NULL DEFAULT 0
);
INSERT INTO tblUserPropertyTypes (mandator_id, codekey) VALUES
  ('00000000-0000-0000-0000-000000000001', 'Image'),
  ('00000000-0000-0000-0000-000000000001', 'Thumbnail'),
  ('00000000-0000-0000-0000-000000000001', 'FreeText');

CREATE TABLE tblUserProperties (
  id CHAR(36) NOT NULL PRIMARY KEY,
  user_id INT NOT NULL,
  type_id INT NOT NULL,
  text LONGTEXT NULL,
  file_id CHAR(36) NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  modified DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

DELIMITER //

CREATE PROCEDURE sp_CreateUserProperty(IN user_id INT, IN type_id INT, IN text LONGTEXT, IN file_id CHAR(36))
BEGIN
  INSERT INTO tblUserProperties (id, user_id, type_id, text, file_id) VALUES (UUID(), user_id, type_id, text, file_id);
END //

-- 1: no such property.
CREATE PROCEDURE sp_UpdateUserProperty(IN id CHAR(36), IN text LONGTEXT, IN file_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblUserProperties p SET p.text = text, p.file_id = IFNULL(file_id, p.file_id), p.modified = NOW(3) WHERE p.id = id;
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblUserProperties p WHERE p.id = id), 0, 1);
END //

-- Deletes the user's properties: one (property_id), those of a type (typeName), or all.
CREATE PROCEDURE sp_DeleteUserPropertiesPhysical(IN user_id INT, IN property_id CHAR(36), IN typeName VARCHAR(200))
BEGIN
  DELETE p FROM tblUserProperties p JOIN tblUserPropertyTypes t ON t.id = p.type_id
  WHERE p.user_id = user_id AND (property_id IS NULL OR p.id = property_id) AND (typeName IS NULL OR t.codekey = typeName);
END //

CREATE PROCEDURE sp_GetAllUserPropertyTypes()
BEGIN
  SELECT t.id, t.mandator_id, t.codekey, t.category_id, t.sortOrder FROM tblUserPropertyTypes t ORDER BY t.mandator_id, t.sortOrder, t.id;
END //

CREATE PROCEDURE sp_GetUserPropertiesByCategory(IN user_id INT, IN type_id INT, IN mandator_id CHAR(36))
BEGIN
  SELECT p.id, p.user_id, p.type_id, t.codekey, p.text, p.file_id, p.created, p.modified
  FROM tblUserProperties p JOIN tblUserPropertyTypes t ON t.id = p.type_id
  WHERE p.user_id = user_id AND p.type_id = type_id AND t.mandator_id = mandator_id
  ORDER BY p.created;
END //

-- The mandator's profile categories with how many properties the user has in each; mode 1 only those with properties.
CREATE PROCEDURE sp_GetUserProfileCategoryTypes(IN user_id INT, IN mode INT, IN mandator_id CHAR(36))
BEGIN
  SELECT c.id, c.codekey, c.sortOrder,
    (SELECT COUNT(*) FROM tblUserProperties p JOIN tblUserPropertyTypes t ON t.id = p.type_id
      WHERE t.category_id = c.id AND p.user_id = user_id) AS propertyCount
  FROM tblUserProfileCategories c
  WHERE c.mandator_id = mandator_id
    AND (IFNULL(mode, 0) <> 1 OR EXISTS(SELECT 1 FROM tblUserProperties p JOIN tblUserPropertyTypes t ON t.id = p.type_id
      WHERE t.category_id = c.id AND p.user_id = user_id))
  ORDER BY c.sortOrder, c.id;
END //

CREATE PROCEDURE sp_GetUserProfilePersonalData(IN user_id INT)
BEGIN
  SELECT u.user_id, u.descUserCn, u.title, u.firstname, u.lastname, u.gender, u.email, u.division, u.office, u.postalCode,
    u.companyAD, u.area, u.region, u.employeeId, u.birthday, u.Language_ID
  FROM tblUsers u WHERE u.user_id = user_id;
END //

CREATE PROCEDURE sp_GetUserProfileCategorySubItems(IN category_id INT)
BEGIN
  SELECT t.id, t.mandator_id, t.codekey, t.category_id, t.sortOrder FROM tblUserPropertyTypes t
  WHERE t.category_id = category_id ORDER BY t.sortOrder, t.id;
END //

CREATE PROCEDURE sp_GetUserPropertiesByMandator(IN mandator_id CHAR(36))
BEGIN
  SELECT p.id, p.user_id, u.descUserCn, p.type_id, t.codekey, p.text, p.file_id, p.created, p.modified
  FROM tblUserProperties p JOIN tblUserPropertyTypes t ON t.id = p.type_id JOIN tblUsers u ON u.user_id = p.user_id
  WHERE u.mandator_id = mandator_id AND u.deleted IS NULL
  ORDER BY u.descUserCn, t.codekey, p.created;
END //

CREATE PROCEDURE sp_GetUserPropertiesByType(IN user_id INT, IN typeName VARCHAR(200), IN mandator_id CHAR(36))
BEGIN
  SELECT p.id, p.user_id, p.type_id, t.codekey, p.text, p.file_id, p.created, p.modified
  FROM tblUserProperties p JOIN tblUserPropertyTypes t ON t.id = p.type_id
  WHERE p.user_id = user_id AND t.codekey = typeName AND t.mandator_id = mandator_id
  ORDER BY p.modified DESC;
END //

DELIMITER ;
