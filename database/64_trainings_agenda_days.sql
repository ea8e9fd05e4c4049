-- The agenda of a training event: its days (by order, with start time, taking place or not) and
-- their entries (topic, content, competence, target, method, media, duration ...).

CREATE TABLE tblTrainingAgendaDays (
  id CHAR(36) NOT NULL PRIMARY KEY,
  training_id CHAR(36) NOT NULL,
  orderId INT NOT NULL DEFAULT 0,
  isActive BOOLEAN NOT NULL DEFAULT 1,
  startTime TIME NULL,
  modified DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  modifiedBy_user_id INT NULL,
  KEY (training_id, orderId)
);

CREATE TABLE tblTrainingAgendaDayEntries (
  id CHAR(36) NOT NULL PRIMARY KEY,
  agendaDay_id CHAR(36) NOT NULL,
  orderId INT NOT NULL DEFAULT 0,
  duration INT NOT NULL DEFAULT 0,
  type VARCHAR(50) NULL,
  topic_id CHAR(36) NULL,
  topic VARCHAR(1000) NULL,
  content_id CHAR(36) NULL,
  content LONGTEXT NULL,
  competence LONGTEXT NULL,
  target LONGTEXT NULL,
  method_codeKey VARCHAR(200) NULL,
  media LONGTEXT NULL,
  isScoreable BOOLEAN NOT NULL DEFAULT 1,
  startTime TIME NULL,
  modified DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  modifiedBy_user_id INT NULL,
  KEY (agendaDay_id, orderId)
);

DELIMITER //

CREATE PROCEDURE sp_GetTrainingAgendaDays(IN training_id CHAR(36))
BEGIN
  SELECT d.id, d.training_id, d.orderId, d.isActive, d.startTime FROM tblTrainingAgendaDays d WHERE d.training_id = training_id ORDER BY d.orderId;
END //

-- The day's entries, each with its end time (its start plus its duration in minutes).
CREATE PROCEDURE sp_GetTrainingAgendaDayEntries(IN agendaDay_id CHAR(36))
BEGIN
  SELECT e.id, e.agendaDay_id, e.orderId, e.duration, e.type, e.topic_id, e.topic, e.content_id, e.content, e.competence, e.target,
    e.method_codeKey, e.media, e.isScoreable, e.startTime, ADDTIME(e.startTime, SEC_TO_TIME(e.duration * 60)) AS endTime
  FROM tblTrainingAgendaDayEntries e WHERE e.agendaDay_id = agendaDay_id ORDER BY e.orderId;
END //

-- Saves the day (a new one where id is NULL or unknown) and returns its id.
CREATE PROCEDURE sp_SaveTrainingAgendaDay(IN id CHAR(36), IN training_id CHAR(36), IN orderId INT, IN isActive BOOLEAN, IN startTime TIME, IN user_id INT)
BEGIN
  DECLARE dayId CHAR(36) DEFAULT IFNULL(id, UUID());
  INSERT INTO tblTrainingAgendaDays (id, training_id, orderId, isActive, startTime, modifiedBy_user_id)
  VALUES (dayId, training_id, IFNULL(orderId, 0), IFNULL(isActive, 1), startTime, user_id)
  ON DUPLICATE KEY UPDATE orderId = VALUES(orderId), isActive = VALUES(isActive), startTime = VALUES(startTime),
    modified = NOW(3), modifiedBy_user_id = VALUES(modifiedBy_user_id);
  SELECT dayId AS id;
END //

CREATE PROCEDURE sp_DeleteTrainingAgendaDay(IN id CHAR(36), IN user_id INT)
BEGIN
  DELETE e FROM tblTrainingAgendaDayEntries e WHERE e.agendaDay_id = id;
  DELETE d FROM tblTrainingAgendaDays d WHERE d.id = id;
END //

-- Saves the entry (a new one where id is NULL or unknown) and returns its id.
CREATE PROCEDURE sp_SaveTrainingAgendaDayEntry(IN id CHAR(36), IN agendaDay_id CHAR(36), IN orderId INT, IN duration INT, IN type VARCHAR(50),
  IN topic_id CHAR(36), IN topic VARCHAR(1000), IN content_id CHAR(36), IN content LONGTEXT, IN competence LONGTEXT, IN target LONGTEXT,
  IN method_codeKey VARCHAR(200), IN media LONGTEXT, IN isScoreable BOOLEAN, IN startTime TIME, IN user_id INT)
BEGIN
  DECLARE entryId CHAR(36) DEFAULT IFNULL(id, UUID());
  INSERT INTO tblTrainingAgendaDayEntries (id, agendaDay_id, orderId, duration, type, topic_id, topic, content_id, content, competence, target,
    method_codeKey, media, isScoreable, startTime, modifiedBy_user_id)
  VALUES (entryId, agendaDay_id, IFNULL(orderId, 0), IFNULL(duration, 0), type, topic_id, topic, content_id, content, competence, target,
    method_codeKey, media, IFNULL(isScoreable, 1), startTime, user_id)
  ON DUPLICATE KEY UPDATE agendaDay_id = VALUES(agendaDay_id), orderId = VALUES(orderId), duration = VALUES(duration), type = VALUES(type),
    topic_id = VALUES(topic_id), topic = VALUES(topic), content_id = VALUES(content_id), content = VALUES(content), competence = VALUES(competence),
    target = VALUES(target), method_codeKey = VALUES(method_codeKey), media = VALUES(media), isScoreable = VALUES(isScoreable),
    startTime = VALUES(startTime), modified = NOW(3), modifiedBy_user_id = VALUES(modifiedBy_user_id);
  SELECT entryId AS id;
END //

CREATE PROCEDURE sp_DeleteTrainingAgendaDayEntry(IN id CHAR(36), IN user_id INT)
BEGIN
  DELETE e FROM tblTrainingAgendaDayEntries e WHERE e.id = id;
END //

-- The agenda contents (of the mandator, where given) whose title matches searchText.
CREATE PROCEDURE sp_SelectTrainingAgendaContentsForAssignment(IN mandator_id CHAR(36), IN searchText VARCHAR(4000))
BEGIN
  SELECT o.id, o.title, o.mandator_id FROM tblObjects o
  WHERE o.objectType_id = 5 AND o.isTempVersion = 0 AND o.deleted IS NULL AND (mandator_id IS NULL OR o.mandator_id = mandator_id)
    AND (searchText IS NULL OR o.title LIKE fn_LikePattern(searchText))
  ORDER BY o.title;
END //

DELIMITER ;
