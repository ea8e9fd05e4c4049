-- Training agenda planning: the subjects of a training title (in versions), the contents of a subject
-- and the learning target of a content per mandator, the skill of a learning target. Subjects,
-- contents, learning targets and skills are objects (tblObjects, object types 4 to 7).

-- The subjects of a training title in their order, one set per main version of the title's subjects.
CREATE TABLE tblTrainingTitleSubjects (
  trainingTitle_id CHAR(36) NOT NULL,
  version INT NOT NULL,
  subject_id CHAR(36) NOT NULL,
  sortOrder INT NOT NULL DEFAULT 0,
  PRIMARY KEY (trainingTitle_id, version, subject_id)
);

CREATE TABLE tblTrainingAgendaSubjectContents (
  subject_id CHAR(36) NOT NULL,
  content_id CHAR(36) NOT NULL,
  mandator_id CHAR(36) NOT NULL,
  PRIMARY KEY (subject_id, content_id, mandator_id)
);

CREATE TABLE tblTrainingAgendaContentLearningTargets (
  content_id CHAR(36) NOT NULL,
  mandator_id CHAR(36) NOT NULL,
  learningTarget_id CHAR(36) NOT NULL,
  PRIMARY KEY (content_id, mandator_id)
);

CREATE TABLE tblTrainingAgendaLearningTargetSkills (
  learningTarget_id CHAR(36) NOT NULL PRIMARY KEY,
  skill_id CHAR(36) NOT NULL
);

DELIMITER //

-- The main version of an object that is not deleted: its title, or NULL.
CREATE FUNCTION fn_ObjectTitle(id CHAR(36)) RETURNS VARCHAR(1000) READS SQL DATA
BEGIN
  RETURN (SELECT o.title FROM tblObjects o WHERE o.id = id AND o.isTempVersion = 0 AND o.deleted IS NULL ORDER BY o.version DESC LIMIT 1);
END //

-- The learning targets (of the mandator, where given) whose title matches titleFilter, each with its skill.
CREATE PROCEDURE sp_SelectTrainingAgendaLearningTargetsAndSkillsForAssignment(IN mandatorId CHAR(36), IN titleFilter VARCHAR(4000))
BEGIN
  SELECT o.id AS learningTarget_id, o.title AS learningTargetTitle, s.skill_id, fn_ObjectTitle(s.skill_id) AS skillTitle, o.mandator_id
  FROM tblObjects o JOIN tblTrainingAgendaLearningTargetSkills s ON s.learningTarget_id = o.id
  WHERE o.objectType_id = 6 AND o.isTempVersion = 0 AND o.deleted IS NULL AND fn_ObjectTitle(s.skill_id) IS NOT NULL
    AND (mandatorId IS NULL OR o.mandator_id = mandatorId)
    AND (titleFilter IS NULL OR o.title LIKE fn_LikePattern(titleFilter))
  ORDER BY o.title;
END //

-- The contents of the title's subjects (of its newest subject version) with the learning target and
-- skill that the content's mandator maps it to.
CREATE PROCEDURE sp_SelectTrainingAgendaLearningTargetsAndSkillsForTrainingTitle(IN trainingTitleId CHAR(36))
BEGIN
  SELECT DISTINCT sc.content_id, fn_ObjectTitle(cl.learningTarget_id) AS learningTargetTitle, fn_ObjectTitle(ls.skill_id) AS skillTitle
  FROM tblTrainingTitleSubjects ts
    JOIN tblTrainingAgendaSubjectContents sc ON sc.subject_id = ts.subject_id
    JOIN tblTrainingAgendaContentLearningTargets cl ON cl.content_id = sc.content_id AND cl.mandator_id = sc.mandator_id
    LEFT JOIN tblTrainingAgendaLearningTargetSkills ls ON ls.learningTarget_id = cl.learningTarget_id
  WHERE ts.trainingTitle_id = trainingTitleId
    AND ts.version = (SELECT MAX(x.version) FROM tblTrainingTitleSubjects x WHERE x.trainingTitle_id = trainingTitleId)
    AND fn_ObjectTitle(sc.content_id) IS NOT NULL;
END //

CREATE PROCEDURE sp_SelectTrainingAgendaSkillForLearningTarget(IN learningTargetId CHAR(36))
BEGIN
  SELECT o.id, o.mandator_id, o.title, o.titleForLearners, o.description, o.version, o.created, o.modified
  FROM tblTrainingAgendaLearningTargetSkills s JOIN tblObjects o ON o.id = s.skill_id AND o.isTempVersion = 0
  WHERE s.learningTarget_id = learningTargetId AND o.deleted IS NULL;
END //

CREATE PROCEDURE sp_SelectTrainingAgendaSubjectContentMappingByMandator(IN mandatorId CHAR(36))
BEGIN
  SELECT sc.subject_id, sc.content_id, sc.mandator_id
  FROM tblTrainingAgendaSubjectContents sc
  WHERE (mandatorId IS NULL OR sc.mandator_id = mandatorId) AND fn_ObjectTitle(sc.subject_id) IS NOT NULL AND fn_ObjectTitle(sc.content_id) IS NOT NULL
  ORDER BY sc.subject_id;
END //

-- The title's subjects (newest subject version) in their order with their contents.
CREATE PROCEDURE sp_SelectTrainingAgendaSubjectContentMappingByTrainingTitle(IN trainingTitle_id CHAR(36))
BEGIN
  SELECT ts.subject_id, fn_ObjectTitle(ts.subject_id) AS subjectTitle, sc.content_id, fn_ObjectTitle(sc.content_id) AS contentTitle, sc.mandator_id
  FROM tblTrainingTitleSubjects ts
    LEFT JOIN tblTrainingAgendaSubjectContents sc ON sc.subject_id = ts.subject_id AND fn_ObjectTitle(sc.content_id) IS NOT NULL
  WHERE ts.trainingTitle_id = trainingTitle_id
    AND ts.version = (SELECT MAX(x.version) FROM tblTrainingTitleSubjects x WHERE x.trainingTitle_id = trainingTitle_id)
  ORDER BY ts.sortOrder, contentTitle;
END //

CREATE PROCEDURE sp_SelectTrainingAgendaContentLearningTargetMappingByMandator(IN mandatorId CHAR(36))
BEGIN
  SELECT cl.content_id, cl.learningTarget_id, cl.mandator_id
  FROM tblTrainingAgendaContentLearningTargets cl
  WHERE (mandatorId IS NULL OR cl.mandator_id = mandatorId) AND fn_ObjectTitle(cl.content_id) IS NOT NULL;
END //

-- 1: the learning target or the skill is no object.
CREATE PROCEDURE sp_CreateTrainingAgendaLearningTargetAndSkillRelationship(IN learningTargetId CHAR(36), IN skillId CHAR(36), OUT RETURN_VALUE INT)
proc: BEGIN
  IF fn_ObjectTitle(learningTargetId) IS NULL OR fn_ObjectTitle(skillId) IS NULL THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  INSERT INTO tblTrainingAgendaLearningTargetSkills (learningTarget_id, skill_id) VALUES (learningTargetId, skillId)
  ON DUPLICATE KEY UPDATE skill_id = VALUES(skill_id);
  SET RETURN_VALUE = 0;
END //

-- The subject's contents of the mandator become those of @relatedContents (temporary table relatedContents).
CREATE PROCEDURE sp_UpdateTrainingAgendaSubjectContentMapping(IN subjectId CHAR(36), IN mandatorId CHAR(36))
BEGIN
  DELETE sc FROM tblTrainingAgendaSubjectContents sc WHERE sc.subject_id = subjectId AND sc.mandator_id = mandatorId;
  INSERT IGNORE INTO tblTrainingAgendaSubjectContents (subject_id, content_id, mandator_id)
  SELECT subjectId, r.value, mandatorId FROM relatedContents r WHERE r.value IS NOT NULL;
END //

-- The mandator's content-to-learning-target links become those of @contentLearningTargets
-- (temporary table contentLearningTargets: content, learning target).
CREATE PROCEDURE sp_UpdateTrainingAgendaContentLearningTargetMapping(IN mandatorId CHAR(36))
BEGIN
  DELETE cl FROM tblTrainingAgendaContentLearningTargets cl WHERE cl.mandator_id = mandatorId;
  INSERT IGNORE INTO tblTrainingAgendaContentLearningTargets (content_id, mandator_id, learningTarget_id)
  SELECT c.`key`, mandatorId, c.value FROM contentLearningTargets c WHERE c.`key` IS NOT NULL AND c.value IS NOT NULL;
END //

CREATE PROCEDURE sp_DeleteTrainingAgendaSubjectRelationships(IN subjectId CHAR(36))
BEGIN
  DELETE sc FROM tblTrainingAgendaSubjectContents sc WHERE sc.subject_id = subjectId;
END //

CREATE PROCEDURE sp_DeleteTrainingAgendaLearningTargetRelationships(IN learningTargetId CHAR(36))
BEGIN
  DELETE cl FROM tblTrainingAgendaContentLearningTargets cl WHERE cl.learningTarget_id = learningTargetId;
  DELETE s FROM tblTrainingAgendaLearningTargetSkills s WHERE s.learningTarget_id = learningTargetId;
END //

DELIMITER ;
