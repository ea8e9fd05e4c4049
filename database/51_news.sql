-- News and announcements (BOMessages): a message with its texts per language, shown to everyone of the mandator
-- or to the users of its target groups or themes, from validFrom until validTo.

CREATE TABLE tblMessages (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  messageType_id INT NOT NULL,
  dependencyType_id INT NOT NULL DEFAULT 0,
  validFrom DATETIME(3) NULL,
  validTo DATETIME(3) NULL,
  foto_file_id CHAR(36) NULL,
  category_id CHAR(36) NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  createdBy_user_id INT NULL,
  lastModified DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  lastModifiedBy_user_id INT NULL
);

CREATE TABLE tblMessageContents (
  message_id CHAR(36) NOT NULL,
  language_id INT NOT NULL,
  headline VARCHAR(1000) NULL,
  title VARCHAR(1000) NULL,
  body LONGTEXT NULL,
  PRIMARY KEY (message_id, language_id)
);

CREATE TABLE tblMessageTargetGroups (
  message_id CHAR(36) NOT NULL,
  targetGroup_id INT NOT NULL,
  PRIMARY KEY (message_id, targetGroup_id)
);

CREATE TABLE tblMessageThemes (
  message_id CHAR(36) NOT NULL,
  theme_id CHAR(36) NOT NULL,
  PRIMARY KEY (message_id, theme_id)
);

DELIMITER //

-- Creates a message of the author's mandator with its text in a language (the mandator's first language where none is given).
CREATE PROCEDURE sp_CreateMessage(IN messageType_id INT, IN dependencyType_id INT, IN intUserCn INT, IN validFrom DATETIME(3), IN validTo DATETIME(3),
  IN headline VARCHAR(1000), IN title VARCHAR(1000), IN body LONGTEXT, INOUT message_id CHAR(36), IN language_id INT, IN foto_file_id CHAR(36),
  OUT RETURN_VALUE INT)
proc: BEGIN
  DECLARE v_mandator CHAR(36);
  SELECT u.mandator_id INTO v_mandator FROM tblUsers u WHERE u.user_id = intUserCn;
  IF v_mandator IS NULL THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  IF language_id IS NULL THEN
    SELECT l.language_id INTO language_id FROM tblMandatorLanguages l WHERE l.mandator_id = v_mandator ORDER BY l.sortOrder LIMIT 1;
  END IF;
  SET message_id = UUID();
  INSERT INTO tblMessages (id, mandator_id, messageType_id, dependencyType_id, validFrom, validTo, foto_file_id, createdBy_user_id, lastModifiedBy_user_id)
  VALUES (message_id, v_mandator, messageType_id, IFNULL(dependencyType_id, 0), validFrom, validTo, foto_file_id, intUserCn, intUserCn);
  INSERT INTO tblMessageContents (message_id, language_id, headline, title, body) VALUES (message_id, IFNULL(language_id, 1031), headline, title, body);
  SET RETURN_VALUE = 0;
END //

-- Changes a message's dates and picture and its text in a language.
CREATE PROCEDURE sp_ChangeMessage(IN message_id CHAR(36), IN intUserCn INT, IN validFrom DATETIME(3), IN validTo DATETIME(3),
  IN headline VARCHAR(1000), IN title VARCHAR(1000), IN body LONGTEXT, IN language_id INT, IN foto_file_id CHAR(36), OUT RETURN_VALUE INT)
proc: BEGIN
  IF NOT EXISTS (SELECT 1 FROM tblMessages m WHERE m.id = message_id) THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  UPDATE tblMessages m SET m.validFrom = validFrom, m.validTo = validTo, m.foto_file_id = foto_file_id,
    m.lastModified = NOW(3), m.lastModifiedBy_user_id = intUserCn WHERE m.id = message_id;
  INSERT INTO tblMessageContents (message_id, language_id, headline, title, body) VALUES (message_id, IFNULL(language_id, 1031), headline, title, body)
  ON DUPLICATE KEY UPDATE headline = VALUES(headline), title = VALUES(title), body = VALUES(body);
  SET RETURN_VALUE = 0;
END //

-- The messages a user sees: of the mandator (the user's where none is given), of the type and dependency type, for a
-- dependency on target groups or themes only those of the user's target groups or of themes assigned to the user,
-- valid now unless ignoreDate, changed since getOnlyFrom where set. recordsInDatabase: in the number of rows wanted
-- (NULL all, 0 none), out the number of messages.
CREATE PROCEDURE sp_GetMessages(IN mandator_id CHAR(36), IN messageType_id INT, IN intUserCn INT, IN dependencyType_id INT, IN ignoreDate TINYINT,
  INOUT recordsInDatabase INT, IN language_id INT, IN returnBody INT, IN sortByValidFrom TINYINT, IN getOnlyFrom DATETIME(3))
BEGIN
  DECLARE v_mandator CHAR(36) DEFAULT IFNULL(mandator_id, (SELECT u.mandator_id FROM tblUsers u WHERE u.user_id = intUserCn));
  DECLARE v_limit INT DEFAULT IFNULL(recordsInDatabase, 2147483647);
  DROP TEMPORARY TABLE IF EXISTS tmpMessages;
  CREATE TEMPORARY TABLE tmpMessages AS
    SELECT m.id, m.messageType_id, m.dependencyType_id, m.validFrom, m.validTo, m.lastModified, m.foto_file_id, m.category_id,
      COALESCE(c.language_id, f.language_id) AS language_id, COALESCE(c.headline, f.headline) AS headline, COALESCE(c.title, f.title) AS title,
      CASE WHEN returnBody = 1 THEN COALESCE(c.body, f.body) END AS body,
      TRIM(CONCAT(IFNULL(a.firstname, ''), ' ', IFNULL(a.lastname, ''))) AS lastModifiedBy
    FROM tblMessages m
    LEFT JOIN tblMessageContents c ON c.message_id = m.id AND c.language_id = language_id
    LEFT JOIN tblMessageContents f ON f.message_id = m.id AND f.language_id = (SELECT MIN(x.language_id) FROM tblMessageContents x WHERE x.message_id = m.id)
    LEFT JOIN tblUsers a ON a.user_id = m.lastModifiedBy_user_id
    WHERE m.mandator_id = v_mandator
      AND (messageType_id IS NULL OR m.messageType_id = messageType_id)
      AND (dependencyType_id IS NULL OR m.dependencyType_id = dependencyType_id)
      AND (ignoreDate = 1 OR ((m.validFrom IS NULL OR m.validFrom <= NOW(3)) AND (m.validTo IS NULL OR m.validTo >= NOW(3))))
      AND (getOnlyFrom IS NULL OR m.lastModified >= getOnlyFrom)
      AND (intUserCn IS NULL OR m.dependencyType_id = 0
        OR (m.dependencyType_id = 1 AND EXISTS (SELECT 1 FROM tblMessageTargetGroups t JOIN tblTargetGroupUsers g ON g.targetGroup_id = t.targetGroup_id
              WHERE t.message_id = m.id AND g.user_id = intUserCn AND (g.validFrom IS NULL OR g.validFrom <= NOW(3)) AND (g.validTo IS NULL OR g.validTo >= NOW(3))))
        OR (m.dependencyType_id = 2 AND EXISTS (SELECT 1 FROM tblMessageThemes t JOIN tblUserItemAssignments a ON a.item_id = t.theme_id
              WHERE t.message_id = m.id AND a.user_id = intUserCn)));
  SELECT COUNT(*) INTO recordsInDatabase FROM tmpMessages;
  SELECT * FROM tmpMessages
  ORDER BY CASE WHEN sortByValidFrom = 1 THEN validFrom ELSE lastModified END DESC
  LIMIT v_limit;
  DROP TEMPORARY TABLE tmpMessages;
END //

-- One message in a language; with useFallbackLanguage in another language where it has no text in that one.
CREATE PROCEDURE sp_GetMessage(IN message_id CHAR(36), IN useFallbackLanguage INT, IN language_id INT)
BEGIN
  SELECT m.id, m.mandator_id, m.messageType_id, m.dependencyType_id, m.validFrom, m.validTo, m.lastModified, m.foto_file_id, m.category_id,
    c.language_id, c.headline, c.title, c.body
  FROM tblMessages m JOIN tblMessageContents c ON c.message_id = m.id
  WHERE m.id = message_id AND (c.language_id = language_id OR useFallbackLanguage = 1)
  ORDER BY c.language_id = language_id DESC, c.language_id
  LIMIT 1;
END //

CREATE PROCEDURE sp_DeleteMessagePhysical(IN message_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  DELETE FROM tblMessageTargetGroups WHERE tblMessageTargetGroups.message_id = message_id;
  DELETE FROM tblMessageThemes WHERE tblMessageThemes.message_id = message_id;
  DELETE FROM tblMessageContents WHERE tblMessageContents.message_id = message_id;
  DELETE FROM tblMessages WHERE id = message_id;
  SET RETURN_VALUE = IF(ROW_COUNT() = 1, 0, 1);
END //

CREATE PROCEDURE sp_ApplyMessageToTargetGroup(IN message_id CHAR(36), IN targetgroup_id INT)
BEGIN
  INSERT IGNORE INTO tblMessageTargetGroups (message_id, targetGroup_id) VALUES (message_id, targetgroup_id);
END //

-- Removes a message from a target group, or from all where none is given.
CREATE PROCEDURE sp_RemoveMessageFromTargetGroup(IN message_id CHAR(36), IN targetgroup_id INT)
BEGIN
  DELETE FROM tblMessageTargetGroups WHERE tblMessageTargetGroups.message_id = message_id
    AND (targetgroup_id IS NULL OR tblMessageTargetGroups.targetGroup_id = targetgroup_id);
END //

CREATE PROCEDURE sp_ApplyMessageToTheme(IN message_id CHAR(36), IN theme_id CHAR(36))
BEGIN
  INSERT IGNORE INTO tblMessageThemes (message_id, theme_id) VALUES (message_id, theme_id);
END //

CREATE PROCEDURE sp_RemoveMessageFromTheme(IN message_id CHAR(36), IN theme_id CHAR(36))
BEGIN
  DELETE FROM tblMessageThemes WHERE tblMessageThemes.message_id = message_id AND (theme_id IS NULL OR tblMessageThemes.theme_id = theme_id);
END //

-- The target groups of a message (all of the mandator's with intGetAllTargetGroups, marked assigned or not).
CREATE PROCEDURE sp_GetTargetGroupsForMessage(IN message_id CHAR(36), IN intGetAllTargetGroups INT, IN user_id INT)
BEGIN
  SELECT t.targetGroup_id AS id, t.targetGroup_id, 1 AS assigned FROM tblMessageTargetGroups t WHERE t.message_id = message_id;
END //

CREATE PROCEDURE sp_SetMessageLibraryTag(IN id CHAR(36), IN category_id CHAR(36))
BEGIN
  UPDATE tblMessages m SET m.category_id = category_id WHERE m.id = id;
END //

DELIMITER ;
