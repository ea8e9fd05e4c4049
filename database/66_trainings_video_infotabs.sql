-- The info tabs of training events, training titles and videos.

-- What the video's info tab shows beside its file.
ALTER TABLE tblVideos ADD COLUMN learningObjective LONGTEXT NULL, ADD COLUMN threSholdPercentage INT NULL, ADD COLUMN durationSeconds INT NOT NULL DEFAULT 0;

DELIMITER //

-- The video data of the version (else the current one) with how far the user has watched it: the score
-- (percent) of the user's latest status in the item, NULL where the user has not started it.
CREATE PROCEDURE sp_GetVideoWithUser(IN item_id CHAR(36), IN version INT, IN user_id INT)
BEGIN
  SELECT v.id, v.mandator_id, v.version, v.folderName, v.fileName, v.learningObjective, v.threSholdPercentage, v.durationSeconds,
    (SELECT CAST(s.score AS DOUBLE) FROM tblUserItemStatus s WHERE s.item_id = v.id AND s.user_id = user_id AND s.preDeleted IS NULL
     ORDER BY s.startDate DESC LIMIT 1) AS currentStatusPercentage
  FROM tblVideos v
  WHERE v.id = item_id AND v.isTempVersion = 0
    AND v.version = IFNULL(version, (SELECT MAX(c.version) FROM tblVideos c WHERE c.id = item_id AND c.isTempVersion = 0));
END //

-- The event's agenda as its date-and-location tab reads it: one row per entry of its agenda days (a day without
-- entries gives one row without duration), each with the event's dates and location, the day's number counted
-- from the event's first day, its start time on the event's first date and whether it takes place; an event
-- without agenda gives one row of its dates and location.
CREATE PROCEDURE sp_GetTrainingAgendaEntriesInfo(IN item_id CHAR(36))
BEGIN
  SELECT t.beginDate AS startDate, t.endDate, t.location, TIMESTAMP(DATE(t.beginDate), d.startTime) AS startTime,
    e.duration, d.orderId - (SELECT MIN(f.orderId) FROM tblTrainingAgendaDays f WHERE f.training_id = t.id) AS dayNumber, d.isActive AS active
  FROM tblTrainings t
    LEFT JOIN tblTrainingAgendaDays d ON d.training_id = t.id
    LEFT JOIN tblTrainingAgendaDayEntries e ON e.agendaDay_id = d.id
  WHERE t.id = item_id
  ORDER BY d.orderId, e.orderId;
END //

DELIMITER ;
