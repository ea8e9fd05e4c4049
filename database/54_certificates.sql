-- Certificates: an item's certificate is saved with the item (tblItems.certificate_id, sp_SaveItem), so whether a
-- certificate is assigned to items, and so may not be deleted, is read there as well as in tblItemCertificates.

DROP PROCEDURE fn_CertificateAssignedToItems;
DROP PROCEDURE sp_DeleteCertificate;

DELIMITER //

CREATE PROCEDURE fn_CertificateAssignedToItems(IN certificate_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
  SET RETURN_VALUE = IF(EXISTS(SELECT 1 FROM tblItemCertificates i WHERE i.certificate_id = certificate_id)
    OR EXISTS(SELECT 1 FROM tblItems i WHERE i.certificate_id = certificate_id AND i.deleted IS NULL), 1, 0);
END //

-- Marks a certificate deleted: 1 where there is none, 2 where it is assigned to items.
CREATE PROCEDURE sp_DeleteCertificate(IN id CHAR(36), IN current_user_id INT, OUT RETURN_VALUE INT)
proc: BEGIN
  DECLARE v_assigned INT;
  IF NOT EXISTS(SELECT 1 FROM tblCertificates c WHERE c.id = id AND c.deleted IS NULL) THEN
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  CALL fn_CertificateAssignedToItems(id, v_assigned);
  IF v_assigned = 1 THEN
    SET RETURN_VALUE = 2;
    LEAVE proc;
  END IF;
  UPDATE tblCertificates c SET c.deleted = NOW(3), c.deletedBy_user_id = current_user_id WHERE c.id = id;
  SET RETURN_VALUE = 0;
END //

DELIMITER ;
