-- The free-seat check of an event across organisation units.
DELIMITER //

-- The organisation units (id, parent_id, mandator_id, title) that may book events of the training title:
-- those of the mandator and of the mandators the title is shared with.
CREATE PROCEDURE sp_GetOrganisationUnitsTreeForTraining(IN mandator_id CHAR(36), IN trainingTitle_id CHAR(36))
BEGIN
  SELECT o.id, o.parent_id, o.mandator_id, o.name AS title
  FROM tblOrganisationUnits o
  WHERE o.mandator_id = mandator_id
    OR o.mandator_id IN (SELECT m.mandator_id FROM tblTrainingTitleMandators m WHERE m.trainingTitle_id = trainingTitle_id)
  ORDER BY o.mandator_id, o.parent_id, o.name;
END //

DELIMITER ;
