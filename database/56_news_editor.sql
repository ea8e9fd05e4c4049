-- News as the news editor keeps them (BOMessages.New, Update, GetMessageNonLocalized, GetResources) and the news
-- tile of the learner desktop (sp_TileNews). A message's title, headline and body are resources: each has its
-- resource id, and its texts by language are the message's contents (tblMessageContents), so that a message
-- written in the editor is the same message that sp_GetMessages shows.

ALTER TABLE tblMessages ADD COLUMN title_resource_id CHAR(36) NOT NULL DEFAULT (UUID());
ALTER TABLE tblMessages ADD COLUMN headline_resource_id CHAR(36) NOT NULL DEFAULT (UUID());
ALTER TABLE tblMessages ADD COLUMN body_resource_id CHAR(36) NOT NULL DEFAULT (UUID());

DELIMITER //

-- Writes the texts of the temporary tables titles, headlines and bodies (typeIntStringPairs: language, text) as the
-- message's contents, in every language that one of them names, and sets its target groups to targetGroupsToSet.
CREATE PROCEDURE sp_SetMessageTexts(IN message_id CHAR(36))
BEGIN
  DELETE FROM tblMessageContents WHERE tblMessageContents.message_id = message_id;
  INSERT INTO tblMessageContents (message_id, language_id, headline, title, body)
  SELECT message_id, l.`key`, (SELECT h.value FROM headlines h WHERE h.`key` = l.`key` LIMIT 1),
    (SELECT t.value FROM titles t WHERE t.`key` = l.`key` LIMIT 1), (SELECT b.value FROM bodies b WHERE b.`key` = l.`key` LIMIT 1)
  FROM (SELECT `key` FROM titles UNION SELECT `key` FROM headlines UNION SELECT `key` FROM bodies) l WHERE l.`key` IS NOT NULL;
  DELETE FROM tblMessageTargetGroups WHERE tblMessageTargetGroups.message_id = message_id;
  INSERT IGNORE INTO tblMessageTargetGroups (message_id, targetGroup_id)
  SELECT message_id, g.value FROM targetGroupsToSet g WHERE g.value IS NOT NULL;
END //

-- A message of the author's mandator with its texts and target groups; its id goes to MessageId.
CREATE PROCEDURE sp_NewMessage(IN messageType INT, IN dependencyType INT, IN validFrom DATETIME(3), IN validTo DATETIME(3), IN intUserCn INT,
  IN fotoFileId CHAR(36), OUT MessageId CHAR(36))
BEGIN
  SET MessageId = UUID();
  INSERT INTO tblMessages (id, mandator_id, messageType_id, dependencyType_id, validFrom, validTo, foto_file_id, createdBy_user_id, lastModifiedBy_user_id)
  SELECT MessageId, u.mandator_id, messageType, IFNULL(dependencyType, 0), validFrom, validTo, fotoFileId, intUserCn, intUserCn
  FROM tblUsers u WHERE u.user_id = intUserCn;
  IF ROW_COUNT() = 0 THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'sp_NewMessage: unknown user', MYSQL_ERRNO = 50000;
  END IF;
  CALL sp_SetMessageTexts(MessageId);
END //

-- A message with the ids of its resources.
CREATE PROCEDURE sp_GetMessageNonLocalized(IN messageId CHAR(36))
BEGIN
  SELECT m.id AS Id, m.messageType_id AS MessageType, m.dependencyType_id AS DependencyType, m.title_resource_id AS LocalizedTitleId,
    m.headline_resource_id AS LocalizedHeadlineId, m.body_resource_id AS LocalizedBodyId, m.validFrom AS ValidFrom, m.validTo AS ValidTo,
    m.foto_file_id AS ImageFileId
  FROM tblMessages m WHERE m.id = messageId;
END //

-- Changes a message's dates, picture, texts and target groups (its resource ids stay); gives it back as
-- sp_GetMessageNonLocalized does.
CREATE PROCEDURE sp_UpdateMessage(IN p_Id CHAR(36), IN LocalizedTitleId CHAR(36), IN LocalizedHeadlineId CHAR(36), IN LocalizedBodyId CHAR(36),
  IN p_ValidFrom DATETIME(3), IN p_ValidTo DATETIME(3), IN intUserCn INT, IN fotoFileId CHAR(36))
BEGIN
  UPDATE tblMessages m SET m.validFrom = p_ValidFrom, m.validTo = p_ValidTo, m.foto_file_id = fotoFileId, m.lastModified = NOW(3),
    m.lastModifiedBy_user_id = intUserCn
  WHERE m.id = p_Id;
  IF ROW_COUNT() > 0 THEN
    CALL sp_SetMessageTexts(p_Id);
  END IF;
  CALL sp_GetMessageNonLocalized(p_Id);
END //

-- The texts of a resource by language: of tblResourceTexts, or of the message whose title, headline or body it is.
CREATE PROCEDURE sp_SelectResources(IN resourceId CHAR(36))
BEGIN
  SELECT r.resource_id AS Id, r.language_id AS Language_id, r.text AS Text FROM tblResourceTexts r WHERE r.resource_id = resourceId
  UNION ALL
  SELECT resourceId, c.language_id,
    CASE resourceId WHEN m.title_resource_id THEN c.title WHEN m.headline_resource_id THEN c.headline ELSE c.body END
  FROM tblMessages m JOIN tblMessageContents c ON c.message_id = m.id
  WHERE resourceId IN (m.title_resource_id, m.headline_resource_id, m.body_resource_id)
  ORDER BY Language_id;
END //

-- The news (message type 0) that the user sees now, as sp_GetMessages chooses them, newest first: recordsPerTile of
-- them in the language (or the message's first), their number in recordsInDatabase.
CREATE PROCEDURE sp_TileNews(IN intUserCn INT, IN mandatorId CHAR(36), IN intLanguageId INT, IN recordsPerTile INT, OUT recordsInDatabase INT)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS tmpTileNews;
  CREATE TEMPORARY TABLE tmpTileNews AS
    SELECT m.id, COALESCE(c.title, f.title) AS titleForLearner, IFNULL(m.validFrom, m.created) AS startdate,
      COALESCE(c.body, f.body) AS info, m.foto_file_id
    FROM tblMessages m
    LEFT JOIN tblMessageContents c ON c.message_id = m.id AND c.language_id = intLanguageId
    LEFT JOIN tblMessageContents f ON f.message_id = m.id AND f.language_id = (SELECT MIN(x.language_id) FROM tblMessageContents x WHERE x.message_id = m.id)
    WHERE m.mandator_id = mandatorId AND m.messageType_id = 0
      AND (m.validFrom IS NULL OR m.validFrom <= NOW(3)) AND (m.validTo IS NULL OR m.validTo >= NOW(3))
      AND (m.dependencyType_id = 0
        OR (m.dependencyType_id = 1 AND EXISTS (SELECT 1 FROM tblMessageTargetGroups t JOIN tblTargetGroupUsers g ON g.targetGroup_id = t.targetGroup_id
              WHERE t.message_id = m.id AND g.user_id = intUserCn AND (g.validFrom IS NULL OR g.validFrom <= NOW(3)) AND (g.validTo IS NULL OR g.validTo >= NOW(3))))
        OR (m.dependencyType_id = 2 AND EXISTS (SELECT 1 FROM tblMessageThemes t JOIN tblUserItemAssignments a ON a.item_id = t.theme_id
              WHERE t.message_id = m.id AND a.user_id = intUserCn)));
  SELECT COUNT(*) INTO recordsInDatabase FROM tmpTileNews;
  SELECT * FROM tmpTileNews ORDER BY startdate DESC LIMIT recordsPerTile;
  DROP TEMPORARY TABLE tmpTileNews;
END //

DELIMITER ;
