-- FAQ entries (BOFAQEntries): an entry of a mandator, optionally in a category, with a title and body per language.

CREATE TABLE tblFAQEntries (
    id CHAR(36) NOT NULL PRIMARY KEY,
    mandator_id CHAR(36) NOT NULL,
    category_id CHAR(36) NULL,
    created DATETIME(3) NOT NULL,
    createdBy INT NOT NULL,
    modified DATETIME(3) NOT NULL,
    modifiedBy INT NOT NULL,
    KEY ix_faq_mandator (mandator_id)
);

CREATE TABLE tblFAQEntryTexts (
    faq_id CHAR(36) NOT NULL,
    language_id INT NOT NULL,
    title VARCHAR(400) NULL,
    body LONGTEXT NULL,
    PRIMARY KEY (faq_id, language_id),
    CONSTRAINT fk_faqtexts_faq FOREIGN KEY (faq_id) REFERENCES tblFAQEntries (id) ON DELETE CASCADE
);

DELIMITER //

-- Creates an entry (faq_id NULL) or updates one; saves the text of the language; returns the entry's id.
CREATE PROCEDURE sp_CreateFAQEntry(IN p_mandator_id CHAR(36), IN p_user_id INT, IN p_language_id INT, IN p_title VARCHAR(400),
    IN p_body LONGTEXT, IN p_category_id CHAR(36), IN p_faq_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
    DECLARE v_id CHAR(36);
    IF p_faq_id IS NULL THEN
        SET v_id = UUID();
        INSERT INTO tblFAQEntries (id, mandator_id, category_id, created, createdBy, modified, modifiedBy)
        VALUES (v_id, p_mandator_id, p_category_id, NOW(3), p_user_id, NOW(3), p_user_id);
    ELSE
        SET v_id = p_faq_id;
        UPDATE tblFAQEntries SET category_id = p_category_id, modified = NOW(3), modifiedBy = p_user_id WHERE id = v_id;
    END IF;
    INSERT INTO tblFAQEntryTexts (faq_id, language_id, title, body) VALUES (v_id, p_language_id, p_title, p_body)
        ON DUPLICATE KEY UPDATE title = p_title, body = p_body;
    SELECT v_id AS id;
    SET RETURN_VALUE = 0;
END //

CREATE PROCEDURE sp_GetFAQEntry(IN p_faq_id CHAR(36), IN p_language_id INT, OUT RETURN_VALUE INT)
BEGIN
    SELECT e.id, e.mandator_id, e.category_id, t.language_id, t.title, t.body, e.created, e.createdBy, e.modified, e.modifiedBy
    FROM tblFAQEntries e JOIN tblFAQEntryTexts t ON t.faq_id = e.id
    WHERE e.id = p_faq_id AND t.language_id = p_language_id;
    SET RETURN_VALUE = 0;
END //

CREATE PROCEDURE sp_GetFAQEntries(IN p_mandator_id CHAR(36), IN p_language_id INT, OUT RETURN_VALUE INT)
BEGIN
    SELECT e.id, e.category_id, t.language_id, t.title, t.body, e.modified, e.modifiedBy
    FROM tblFAQEntries e JOIN tblFAQEntryTexts t ON t.faq_id = e.id AND t.language_id = p_language_id
    WHERE e.mandator_id = p_mandator_id
    ORDER BY t.title;
    SET RETURN_VALUE = 0;
END //

CREATE PROCEDURE sp_DeleteFAQEntryPhysical(IN p_faq_id CHAR(36), OUT RETURN_VALUE INT)
BEGIN
    DELETE FROM tblFAQEntries WHERE id = p_faq_id;
    SET RETURN_VALUE = 0;
END //

DELIMITER ;
