-- Statistics of theme and seminar (module) use: the sessions in which users worked on a theme.

CREATE TABLE tblStatsThemeSessions (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  user_id INT NOT NULL,
  theme_id CHAR(36) NOT NULL,
  module_id CHAR(36) NULL,
  startTime DATETIME(3) NOT NULL,
  duration INT NOT NULL DEFAULT 0
);

DELIMITER //

-- Whether a session's user belongs to the target group (every user where there is none); with
-- timespanAware only while the membership was valid at the session's start.
CREATE FUNCTION fn_StatsInTargetGroup(user_id INT, targetGroup_id INT, startTime DATETIME(3), timespanAware INT) RETURNS INT
READS SQL DATA
BEGIN
  RETURN targetGroup_id IS NULL OR EXISTS(SELECT 1 FROM tblTargetGroupUsers g WHERE g.targetGroup_id = targetGroup_id AND g.user_id = user_id
    AND (IFNULL(timespanAware, 0) = 0 OR ((g.validFrom IS NULL OR g.validFrom <= startTime) AND (g.validTo IS NULL OR g.validTo >= startTime))));
END //

-- A user's sessions in a theme: the first and last, the last one's and all together's duration in seconds, and their number.
CREATE PROCEDURE sp_StatsUserThemeGetStats(IN mandator_id CHAR(36), IN user_id INT, IN theme_id CHAR(36), OUT firstSession DATETIME(3),
  OUT lastSession DATETIME(3), OUT lastSessionDurationSec INT, OUT overallSessionDurationSec INT, OUT sessionCount INT)
BEGIN
  SELECT MIN(s.startTime), MAX(s.startTime), SUM(s.duration), COUNT(*)
  INTO firstSession, lastSession, overallSessionDurationSec, sessionCount
  FROM tblStatsThemeSessions s WHERE s.mandator_id = mandator_id AND s.user_id = user_id AND s.theme_id = theme_id;
  SELECT s.duration INTO lastSessionDurationSec FROM tblStatsThemeSessions s
  WHERE s.mandator_id = mandator_id AND s.user_id = user_id AND s.theme_id = theme_id
  ORDER BY s.startTime DESC LIMIT 1;
END //

CREATE PROCEDURE sp_StatsThemeGetImportDates(IN theme_id CHAR(36), OUT firstImport DATETIME(3), OUT lastImport DATETIME(3))
BEGIN
  SELECT MIN(i.importDate), MAX(i.importDate) INTO firstImport, lastImport FROM tblThemeImports i WHERE i.theme_id = theme_id;
END //

-- How often the themes of a seminar were started in a time span.
CREATE PROCEDURE sp_StatsSeminarGetInvocationsCount(IN mandator_id CHAR(36), IN module_id CHAR(36), IN targetGroup_id INT,
  IN timespanStart DATETIME(3), IN timespanEnd DATETIME(3), IN timespanAwareTargetGroups INT, OUT count INT)
BEGIN
  SELECT COUNT(*) INTO count FROM tblStatsThemeSessions s
  WHERE s.mandator_id = mandator_id AND s.module_id = module_id AND s.startTime BETWEEN timespanStart AND timespanEnd
    AND fn_StatsInTargetGroup(s.user_id, targetGroup_id, s.startTime, timespanAwareTargetGroups);
END //

-- The average over the users of the time (seconds) each spent in a theme in a time span.
CREATE PROCEDURE sp_StatsThemeGetInvocationsAvgTime(IN mandator_id CHAR(36), IN theme_id CHAR(36), IN targetGroup_id INT,
  IN timespanStart DATETIME(3), IN timespanEnd DATETIME(3), IN timespanAwareTargetGroups INT, OUT durationAvgSum INT)
BEGIN
  SELECT ROUND(AVG(perUser.total)) INTO durationAvgSum
  FROM (SELECT SUM(s.duration) AS total FROM tblStatsThemeSessions s
        WHERE s.mandator_id = mandator_id AND s.theme_id = theme_id AND s.startTime BETWEEN timespanStart AND timespanEnd
          AND fn_StatsInTargetGroup(s.user_id, targetGroup_id, s.startTime, timespanAwareTargetGroups)
        GROUP BY s.user_id) perUser;
END //

-- The sessions in a theme in a time span: their number, the number of users and the average duration in seconds.
CREATE PROCEDURE sp_StatsThemeGetInvocationsStats(IN mandator_id CHAR(36), IN theme_id CHAR(36), IN targetGroup_id INT,
  IN timespanStart DATETIME(3), IN timespanEnd DATETIME(3), IN timespanAwareTargetGroups INT, OUT invocationsCount INT,
  OUT usersCount INT, OUT durationAvg INT)
BEGIN
  SELECT COUNT(*), COUNT(DISTINCT s.user_id), ROUND(AVG(s.duration)) INTO invocationsCount, usersCount, durationAvg
  FROM tblStatsThemeSessions s
  WHERE s.mandator_id = mandator_id AND s.theme_id = theme_id AND s.startTime BETWEEN timespanStart AND timespanEnd
    AND fn_StatsInTargetGroup(s.user_id, targetGroup_id, s.startTime, timespanAwareTargetGroups);
END //

DELIMITER ;
