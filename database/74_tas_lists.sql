-- Test engine: lists of tests (a mandator's tests, the tests drawing on a question category or asking a question).

DELIMITER //

-- The mandator's tests (with deleted: its deleted ones), by title.
CREATE PROCEDURE sp_GetTasTestsByMandator(IN p_mandator_id CHAR(36), IN p_deleted BOOLEAN, IN p_sortAscending BOOLEAN, IN p_language_id INT,
  IN p_current_user_id INT, IN p_hasFullItemRight INT)
BEGIN
  SELECT i.id, i.version, i.title, IFNULL(i.titleForLearners, i.title) AS titleForLearners, i.tag, i.itemType_id, i.created, i.modified, i.deleted,
    t.mode, t.frozen, t.isTemplate, fn_UserName(i.modifiedBy_user_id) AS modifiedBy
  FROM tblTasTests t JOIN tblItems i ON i.id = t.test_id AND i.isTempVersion = 0
  WHERE t.mandator_id = p_mandator_id AND (i.deleted IS NOT NULL) = IFNULL(p_deleted, 0)
  ORDER BY CASE WHEN IFNULL(p_sortAscending, 1) THEN i.title END ASC, i.title DESC;
END //

-- The tests one of whose pools draws on the category.
CREATE PROCEDURE sp_GetTasTestsByQuestionCategory(IN p_questionCategory_id CHAR(36))
BEGIN
  WITH RECURSIVE tree AS (
    SELECT p.id, p.id AS root, p.questionCategory_id FROM tblTasQuestionPools p WHERE p.parent_id IS NULL
    UNION ALL
    SELECT c.id, tree.root, c.questionCategory_id FROM tblTasQuestionPools c JOIN tree ON c.parent_id = tree.id)
  SELECT DISTINCT i.id, i.title FROM tree JOIN tblTasQuestionBlocks b ON b.basepool_id = tree.root JOIN tblTasTestParts tp ON tp.id = b.testpart_id
    JOIN tblItems i ON i.id = tp.test_id AND i.isTempVersion = 0
  WHERE tree.questionCategory_id = p_questionCategory_id;
END //

-- The tests one of whose pools has the question assigned or draws on a category holding it, unless the pool has it
-- deleted (AssignmentMode.Deleted, 3: the question was removed from the test); assignmentType: how a pool has it
-- assigned (QuestionPool.AssignmentMode; NULL where it is only drawn from a category).
CREATE PROCEDURE sp_GetTasTestsByQuestion(IN p_question_id CHAR(36))
BEGIN
  WITH RECURSIVE tree AS (
    SELECT p.id, p.id AS root, p.questionCategory_id FROM tblTasQuestionPools p WHERE p.parent_id IS NULL
    UNION ALL
    SELECT c.id, tree.root, c.questionCategory_id FROM tblTasQuestionPools c JOIN tree ON c.parent_id = tree.id)
  SELECT i.id, i.title, MIN(pq.type) AS assignmentType FROM tree JOIN tblTasQuestionBlocks b ON b.basepool_id = tree.root
    JOIN tblTasTestParts tp ON tp.id = b.testpart_id JOIN tblItems i ON i.id = tp.test_id AND i.isTempVersion = 0
    LEFT JOIN tblTasQuestionPoolQuestions pq ON pq.questionPool_id = tree.id AND pq.question_id = p_question_id AND pq.type <> 3
  WHERE pq.question_id IS NOT NULL
    OR EXISTS (SELECT 1 FROM tblTasQuestionCategoryQuestions cq WHERE cq.questionCategory_id = tree.questionCategory_id AND cq.question_id = p_question_id)
      AND NOT EXISTS (SELECT 1 FROM tblTasQuestionPoolQuestions d WHERE d.questionPool_id = tree.id AND d.question_id = p_question_id AND d.type = 3)
  GROUP BY i.id, i.title;
END //

DELIMITER ;
