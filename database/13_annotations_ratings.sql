-- Annotations (files with a title attached to items: agenda, presentation, welcome) and rating
-- categories with their localized texts.

CREATE TABLE tblAnnotations (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  title VARCHAR(1000) NULL,
  description TEXT NULL,
  file_id CHAR(36) NULL,
  annotationType_id INT NOT NULL,
  node_id INT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  modified DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  modifiedBy_user_id INT NULL
);

CREATE TABLE tblItemAnnotations (
  item_id CHAR(36) NOT NULL,
  annotation_id CHAR(36) NOT NULL,
  PRIMARY KEY (item_id, annotation_id)
);

-- Rating categories; titles and description are resource texts (tblResourceTexts).
CREATE TABLE tblRatingCategories (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NULL,
  title_id CHAR(36) NULL,
  titleForLearners_id CHAR(36) NULL,
  description_id CHAR(36) NULL,
  isCommentPossible BOOLEAN NOT NULL DEFAULT 0,
  sortOrder INT NOT NULL DEFAULT 0,
  trainingsMultiMandator BOOLEAN NOT NULL DEFAULT 0,
  excludeFromRelatedItems BOOLEAN NOT NULL DEFAULT 0,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  createdBy_user_id INT NULL,
  modified DATETIME(3) NULL,
  modifiedBy_user_id INT NULL,
  deleted DATETIME(3) NULL,
  deletedBy_user_id INT NULL
);

-- The item types a rating category applies to.
CREATE TABLE tblRatingCategoryItemTypes (
  ratingCategory_id CHAR(36) NOT NULL,
  itemType_id INT NOT NULL,
  PRIMARY KEY (ratingCategory_id, itemType_id)
);

DELIMITER //

-- The annotations of an item, or all of the mandator's where item_id is NULL.
CREATE PROCEDURE sp_GetAnnotations(IN mandator_id CHAR(36), IN item_id CHAR(36))
BEGIN
  SELECT a.id, a.mandator_id, a.title, a.description, a.file_id, f.filename AS fileName, a.annotationType_id, a.node_id, a.created, a.modified
  FROM tblAnnotations a LEFT JOIN tblFiles f ON f.id = a.file_id
  WHERE a.mandator_id = mandator_id
    AND (item_id IS NULL OR EXISTS(SELECT 1 FROM tblItemAnnotations i WHERE i.item_id = item_id AND i.annotation_id = a.id))
  ORDER BY a.annotationType_id, a.title;
END //

CREATE PROCEDURE sp_GetAnnotation(IN id CHAR(36))
BEGIN
  SELECT a.id, a.mandator_id, a.title, a.description, a.file_id, f.filename AS fileName, a.annotationType_id, a.node_id, a.created, a.modified
  FROM tblAnnotations a LEFT JOIN tblFiles f ON f.id = a.file_id
  WHERE a.id = id;
END //

CREATE PROCEDURE sp_SaveAnnotation(IN id CHAR(36), IN mandator_id CHAR(36), IN title VARCHAR(1000), IN description TEXT, IN file_id CHAR(36),
  IN annotationType_id INT, IN node_id INT, IN current_user_id INT)
BEGIN
  INSERT INTO tblAnnotations (id, mandator_id, title, description, file_id, annotationType_id, node_id, modifiedBy_user_id)
  VALUES (id, mandator_id, title, description, file_id, annotationType_id, node_id, current_user_id)
  ON DUPLICATE KEY UPDATE title = VALUES(title), description = VALUES(description), file_id = VALUES(file_id),
    annotationType_id = VALUES(annotationType_id), node_id = VALUES(node_id), modified = NOW(3), modifiedBy_user_id = VALUES(modifiedBy_user_id);
END //

CREATE PROCEDURE sp_AssignAnnotationToItem(IN item_id CHAR(36), IN annotation_id CHAR(36))
BEGIN
  INSERT IGNORE INTO tblItemAnnotations (item_id, annotation_id) VALUES (item_id, annotation_id);
END //

CREATE PROCEDURE sp_RemoveAnnotationFromItem(IN item_id CHAR(36), IN annotation_id CHAR(36))
BEGIN
  DELETE i FROM tblItemAnnotations i WHERE i.item_id = item_id AND i.annotation_id = annotation_id;
END //

CREATE PROCEDURE sp_GetRatingCategory(IN id CHAR(36))
BEGIN
  SELECT r.id AS Id, r.mandator_id AS MandatorId, r.title_id AS LocalizedTitleId, r.titleForLearners_id AS LocalizedTitleForLearnersId,
    r.description_id AS LocalizedDescriptionId, r.isCommentPossible AS IsCommentPossible, r.sortOrder AS SortOrder, r.created AS Created,
    fn_UserName(r.createdBy_user_id) AS CreatedBy, r.createdBy_user_id AS CreatedByUserId, r.modified AS Modified,
    fn_UserName(r.modifiedBy_user_id) AS ModifiedBy, r.modifiedBy_user_id AS ModifiedByUserId, r.deleted AS Deleted,
    fn_UserName(r.deletedBy_user_id) AS DeletedBy, r.deletedBy_user_id AS DeletedByUserId
  FROM tblRatingCategories r WHERE r.id = id;
END //

CREATE PROCEDURE sp_GetRatingCategoryItemTypes(IN ratingCategory_id CHAR(36))
BEGIN
  SELECT t.itemType_id FROM tblRatingCategoryItemTypes t WHERE t.ratingCategory_id = ratingCategory_id ORDER BY t.itemType_id;
END //

-- Creates a rating category in the mandator of the current user.
CREATE PROCEDURE sp_NewRatingCategory(IN id CHAR(36), IN title_id CHAR(36), IN titleForLearners_id CHAR(36), IN description_id CHAR(36),
  IN isCommentPossible BOOLEAN, IN sortOrder INT, IN current_user_id INT, IN trainingsMultiMandator BOOLEAN, IN excludeFromRelatedItems BOOLEAN)
BEGIN
  INSERT INTO tblRatingCategories (id, mandator_id, title_id, titleForLearners_id, description_id, isCommentPossible, sortOrder,
    trainingsMultiMandator, excludeFromRelatedItems, createdBy_user_id)
  SELECT id, (SELECT u.mandator_id FROM tblUsers u WHERE u.user_id = current_user_id), title_id, titleForLearners_id, description_id,
    IFNULL(isCommentPossible, 0), IFNULL(sortOrder, 0), IFNULL(trainingsMultiMandator, 0), IFNULL(excludeFromRelatedItems, 0), current_user_id;
END //

-- 1: no such rating category.
CREATE PROCEDURE sp_UpdateRatingCategory(IN id CHAR(36), IN title_id CHAR(36), IN titleForLearners_id CHAR(36), IN description_id CHAR(36),
  IN isCommentPossible BOOLEAN, IN sortOrder INT, IN current_user_id INT, OUT RETURN_VALUE INT)
BEGIN
  UPDATE tblRatingCategories r SET r.title_id = title_id, r.titleForLearners_id = titleForLearners_id, r.description_id = description_id,
    r.isCommentPossible = IFNULL(isCommentPossible, 0), r.sortOrder = IFNULL(sortOrder, 0), r.modified = NOW(3), r.modifiedBy_user_id = current_user_id
  WHERE r.id = id;
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblRatingCategories r WHERE r.id = id), 0, 1);
END //

DELIMITER ;
