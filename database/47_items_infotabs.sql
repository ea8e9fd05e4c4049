-- The tabs of an item's info page: its certification and requalification for a user, a training's materials for its
-- learner, a theme's learning objective, and the item's rating categories with the ratings learners gave in them
-- (tblUserItemRatings; categories an item leaves out: tblItemExcludedRatingCategories).

ALTER TABLE tblThemes ADD COLUMN learningObjective LONGTEXT NULL;

CREATE TABLE tblItemExcludedRatingCategories (
  item_id CHAR(36) NOT NULL,
  ratingCategory_id CHAR(36) NOT NULL,
  PRIMARY KEY (item_id, ratingCategory_id)
);

-- A learner's rating of an item in one category (rating 1 to 5) with an optional comment.
CREATE TABLE tblUserItemRatings (
  user_id INT NOT NULL,
  item_id CHAR(36) NOT NULL,
  ratingCategory_id CHAR(36) NOT NULL,
  rating INT NOT NULL,
  comment TEXT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  PRIMARY KEY (user_id, item_id, ratingCategory_id)
);

DROP PROCEDURE sp_GetTheme;

DELIMITER //

-- A theme in the given version (its main version where version is NULL).
CREATE PROCEDURE sp_GetTheme(IN theme_id CHAR(36), IN current_user_id INT, IN version INT)
BEGIN
  SELECT t.id AS GUID_Thema, t.id, t.version, t.mandator_id, t.module_id, t.title, t.titleForLearners, t.folderName, t.player_id, t.themeWidth, t.themeHeight,
    t.learningObjective, t.title AS ThemeTitle, m.title AS SeminarTitle
  FROM tblThemes t LEFT JOIN tblModules m ON m.id = t.module_id AND m.isTempVersion = 0
  WHERE t.id = theme_id AND IF(version IS NULL, t.isTempVersion = 0, t.version = version);
END //

-- The item's certification for the user: when it was assigned to the user and when the user's pass of it expires
-- (overrideDate: the date set for it, else its scheduled expiry).
CREATE PROCEDURE sp_GetItemInfoCertification(IN p_item_id CHAR(36), IN p_user_id INT, IN p_version INT)
BEGIN
  CALL sp_UserItemPasses(NULL, p_item_id, p_user_id);
  SELECT i.itemType_id, i.certificate_id, a.created AS assignedDate, IFNULL(p.overrideDate, p.expirationDate) AS overrideDate,
    i.overrideSpanMonths, i.overrideInitialMonths, i.overrideAlertSpanMonths, i.override2ndAlertSpanWeeks, i.certificationType,
    i.certYearlyInterval, i.certYearlyStartYear
  FROM tblItems i
    LEFT JOIN tblUserItemAssignments a ON a.item_id = i.id AND a.user_id = p_user_id
    LEFT JOIN userItemPasses p ON p.item_id = i.id
  WHERE i.id = p_item_id AND i.isTempVersion = 0
    AND (p_version IS NULL OR EXISTS(SELECT 1 FROM tblItemVersions v WHERE v.item_id = i.id AND v.version = p_version));
  DROP TEMPORARY TABLE userItemPasses;
END //

-- 1 when the user belongs to a target group that the item's main version excludes from recertification, else 0.
CREATE FUNCTION fn_IsUserExcludedFromRecertification(user_id INT, item_id CHAR(36)) RETURNS INT
READS SQL DATA
BEGIN
  RETURN EXISTS(SELECT 1 FROM tblRecertificationExcludedTargetGroups r
    JOIN tblTargetGroupUsers g ON g.targetGroup_id = r.targetGroup_id AND g.user_id = user_id
      AND (g.validFrom IS NULL OR g.validFrom <= NOW(3)) AND (g.validTo IS NULL OR g.validTo > NOW(3))
    WHERE r.item_id = item_id AND r.isTempVersion = 0);
END //

-- The item's requalification rules and the user's state in them: the user's last pass (lastScoreDate) and when the
-- user may score the item's education time again (the date set for it, else newCreditPointsSpanMonths after the pass).
CREATE PROCEDURE sp_GetUserItemRequalificationInfo(IN p_user_id INT, IN p_item_id CHAR(36), IN p_version INT)
BEGIN
  CALL sp_UserItemPasses(NULL, p_item_id, p_user_id);
  SELECT i.requalificationPeriodType, i.newCreditPointsSpanMonths AS newcreditPointsSpanMonths, i.version AS mainVersion,
    IFNULL(p.readyForNewCreditPointsDate, p.passedDate + INTERVAL i.newCreditPointsSpanMonths MONTH) AS readyForNewScoreDate,
    p.passedDate AS lastScoreDate, i.educationTime, i.canRescore,
    EXISTS(SELECT 1 FROM tblModuleItems mi JOIN tblModules m ON m.id = mi.module_id AND m.isTempVersion = 0
      WHERE mi.item_id = i.id AND m.addItemScoreToModuleScore = 1) AS hasOnlyModuleScoring
  FROM tblItems i LEFT JOIN userItemPasses p ON p.item_id = i.id
  WHERE i.id = p_item_id AND i.isTempVersion = 0
    AND (p_version IS NULL OR EXISTS(SELECT 1 FROM tblItemVersions v WHERE v.item_id = i.id AND v.version = p_version));
  DROP TEMPORARY TABLE userItemPasses;
END //

-- The files attached to a training, for a learner who is booked on it (booked or approved); none for anyone else.
CREATE PROCEDURE sp_GetTrainingAnnotationsForLearner(IN p_mandator_id CHAR(36), IN p_training_id CHAR(36), IN p_user_id INT)
BEGIN
  SELECT a.id, a.title AS Title, a.description, a.file_id AS File_Id, f.filename AS fileName, a.annotationType_id AS AnnotationType_id
  FROM tblItemAnnotations ia JOIN tblAnnotations a ON a.id = ia.annotation_id
    LEFT JOIN tblFiles f ON f.id = a.file_id
  WHERE ia.item_id = p_training_id AND a.mandator_id = p_mandator_id
    AND EXISTS(SELECT 1 FROM tblUserItemBookingStatus b WHERE b.user_id = p_user_id AND b.item_id = p_training_id AND b.bookingState IN (3, 4))
  ORDER BY a.annotationType_id, a.title;
END //

-- The rating categories an item leaves out.
CREATE PROCEDURE sp_GetExcludedRatingCategories(IN p_item_id CHAR(36), IN p_languageId INT)
BEGIN
  SELECT e.ratingCategory_id FROM tblItemExcludedRatingCategories e WHERE e.item_id = p_item_id ORDER BY e.ratingCategory_id;
END //

-- Sets the rating categories the item leaves out to those of excludedRatingCategories_ids.
CREATE PROCEDURE sp_SaveExcludedRatingCategories(IN p_item_id CHAR(36))
BEGIN
  DELETE e FROM tblItemExcludedRatingCategories e WHERE e.item_id = p_item_id;
  INSERT INTO tblItemExcludedRatingCategories (item_id, ratingCategory_id)
  SELECT DISTINCT p_item_id, l.value FROM excludedRatingCategories_ids l WHERE l.value IS NOT NULL;
END //

-- The rating categories an item is rated in: those of the item's mandator (with isMultiMandator also the categories
-- shared by all mandators' trainings) for its item type that it does not leave out (with includeExcluded also those),
-- their texts for learners in the language and the average and number of the ratings given.
CREATE PROCEDURE sp_GetItemRatingCategories(IN p_item_id CHAR(36), IN p_languageId INT, IN p_includeExcluded BOOLEAN, IN p_isMultiMandator BOOLEAN)
BEGIN
  SELECT r.id AS RatingCategoryId,
    IFNULL((SELECT t.text FROM tblResourceTexts t WHERE t.resource_id = r.titleForLearners_id AND t.language_id = p_languageId),
      (SELECT t.text FROM tblResourceTexts t WHERE t.resource_id = r.title_id AND t.language_id = p_languageId)) AS Title,
    (SELECT t.text FROM tblResourceTexts t WHERE t.resource_id = r.description_id AND t.language_id = p_languageId) AS Description,
    r.isCommentPossible AS IsCommentPossible,
    EXISTS(SELECT 1 FROM tblItemExcludedRatingCategories e WHERE e.item_id = i.id AND e.ratingCategory_id = r.id) AS IsExcluded,
    (SELECT AVG(u.rating) FROM tblUserItemRatings u WHERE u.item_id = i.id AND u.ratingCategory_id = r.id) AS AverageRating,
    (SELECT COUNT(*) FROM tblUserItemRatings u WHERE u.item_id = i.id AND u.ratingCategory_id = r.id) AS NumberOfRatings
  FROM tblItems i
    JOIN tblRatingCategories r ON r.deleted IS NULL AND (r.mandator_id = i.mandator_id OR (p_isMultiMandator AND r.trainingsMultiMandator = 1))
    JOIN tblRatingCategoryItemTypes ct ON ct.ratingCategory_id = r.id AND ct.itemType_id = i.itemType_id
  WHERE i.id = p_item_id AND i.isTempVersion = 0
    AND (p_includeExcluded OR NOT EXISTS(SELECT 1 FROM tblItemExcludedRatingCategories e WHERE e.item_id = i.id AND e.ratingCategory_id = r.id))
  ORDER BY r.sortOrder, Title;
END //

-- The user's ratings of an item in each category it is rated in (those of the mandator given, else of the item's
-- mandator), with the category's texts for learners in the language; Rating NULL where the user gave none.
CREATE PROCEDURE sp_GetUserItemCategoriesRating(IN p_user_id INT, IN p_item_id CHAR(36), IN p_languageId INT, IN p_mandator_id CHAR(36))
BEGIN
  SELECT r.id AS RatingCategoryId,
    IFNULL((SELECT t.text FROM tblResourceTexts t WHERE t.resource_id = r.titleForLearners_id AND t.language_id = p_languageId),
      (SELECT t.text FROM tblResourceTexts t WHERE t.resource_id = r.title_id AND t.language_id = p_languageId)) AS Title,
    (SELECT t.text FROM tblResourceTexts t WHERE t.resource_id = r.description_id AND t.language_id = p_languageId) AS Description,
    r.isCommentPossible AS IsCommentPossible, u.rating AS Rating, u.comment AS Comment
  FROM tblItems i
    JOIN tblRatingCategories r ON r.deleted IS NULL AND r.mandator_id = IFNULL(p_mandator_id, i.mandator_id)
    JOIN tblRatingCategoryItemTypes ct ON ct.ratingCategory_id = r.id AND ct.itemType_id = i.itemType_id
    LEFT JOIN tblUserItemRatings u ON u.item_id = i.id AND u.ratingCategory_id = r.id AND u.user_id = p_user_id
  WHERE i.id = p_item_id AND i.isTempVersion = 0
    AND NOT EXISTS(SELECT 1 FROM tblItemExcludedRatingCategories e WHERE e.item_id = i.id AND e.ratingCategory_id = r.id)
  ORDER BY r.sortOrder, Title;
END //

DELIMITER ;
