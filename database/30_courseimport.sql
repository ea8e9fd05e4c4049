-- Course-package import (ThemeImport/BOThemeManifest, ThemeManifestV1P0/V1P1): the course structure that a
-- package's organizations give a theme, kept in tblThemeStructures with the import's own columns, and the
-- metadata (LOM elements) of the package, its items and resources.

ALTER TABLE tblThemeStructures
  ADD COLUMN id CHAR(36) NULL,
  ADD COLUMN visible BOOLEAN NOT NULL DEFAULT 1,
  ADD COLUMN trackable INT NOT NULL DEFAULT 0,
  ADD COLUMN masteryscore INT NULL,
  ADD COLUMN isExercise BOOLEAN NOT NULL DEFAULT 0,
  ADD COLUMN isExam BOOLEAN NOT NULL DEFAULT 0;

-- The number of entries that count for a learner's progress, as the last import left it.
ALTER TABLE tblThemes ADD COLUMN childCount INT NOT NULL DEFAULT 0;

-- The LOM elements that metadata values are stored under.
CREATE TABLE tblMetaData (
  id CHAR(36) NOT NULL PRIMARY KEY,
  name VARCHAR(100) NOT NULL
);

-- The parts of a manifest that metadata belongs to.
CREATE TABLE tblManifestTags (
  id CHAR(36) NOT NULL PRIMARY KEY,
  tag VARCHAR(50) NOT NULL
);

-- Language codes of metadata (xml:lang) and the language ids they stand for.
CREATE TABLE tblIMSLanguages (
  LanguageIMS VARCHAR(20) NOT NULL,
  Language_ID INT NOT NULL
);

-- A theme's metadata values: each under its LOM element, below its parent value (a section such as
-- "general-root", or a value that holds others), for the manifest part (manifestTag) with identifier ref_id.
CREATE TABLE tblMetaDataStructure (
  id CHAR(36) NOT NULL PRIMARY KEY,
  parent_id CHAR(36) NULL,
  theme_id CHAR(36) NOT NULL,
  lom_id CHAR(36) NOT NULL,
  language_id INT NOT NULL DEFAULT 0,
  data VARCHAR(4000) NULL,
  ref_id VARCHAR(1000) NULL,
  manifestTag_id CHAR(36) NULL,
  sortOrder INT NOT NULL AUTO_INCREMENT UNIQUE
);

-- The catalog entries of a theme's metadata (catalog name and entry) by the metadata value holding them.
CREATE TABLE tblIMSCatalogEntries (
  indexItem_id CHAR(36) NOT NULL PRIMARY KEY,
  catalogName VARCHAR(50) NULL,
  catalogEntry VARCHAR(50) NULL
);

INSERT INTO tblManifestTags (id, tag) VALUES (UUID(), 'general'), (UUID(), 'item'), (UUID(), 'resource');
INSERT INTO tblMetaData (id, name)
  SELECT UUID(), n.name FROM (SELECT 'aggregationlevel' AS name UNION SELECT 'author' UNION SELECT 'catalog' UNION SELECT 'catalogentry'
    UNION SELECT 'centity' UNION SELECT 'contribute' UNION SELECT 'coverage' UNION SELECT 'datafromlms' UNION SELECT 'date'
    UNION SELECT 'datetime' UNION SELECT 'description' UNION SELECT 'difficulty' UNION SELECT 'educational' UNION SELECT 'general'
    UNION SELECT 'identifier' UNION SELECT 'intendedenduserrole' UNION SELECT 'keyword' UNION SELECT 'language'
    UNION SELECT 'learningresourcetype' UNION SELECT 'lifecycle' UNION SELECT 'masteryscore' UNION SELECT 'maxtimeallowed'
    UNION SELECT 'metadatascheme' UNION SELECT 'metametadata' UNION SELECT 'prerequisites' UNION SELECT 'rights' UNION SELECT 'role'
    UNION SELECT 'scormitemtype' UNION SELECT 'scormresourcetype' UNION SELECT 'status' UNION SELECT 'structure'
    UNION SELECT 'timelimitaction' UNION SELECT 'title' UNION SELECT 'typicallearningtime' UNION SELECT 'vcard' UNION SELECT 'version') n;
INSERT INTO tblIMSLanguages (LanguageIMS, Language_ID) VALUES
  ('de-DE', 1031), ('de-AT', 3079), ('de-CH', 2055), ('en-US', 1033), ('en-GB', 2057), ('fr', 1036), ('fr-FR', 1036),
  ('it', 1040), ('it-IT', 1040), ('es', 3082), ('es-ES', 3082), ('nl', 1043), ('nl-NL', 1043), ('pl', 1045), ('pl-PL', 1045);

DELIMITER //

CREATE PROCEDURE sp_GetMetaData()
BEGIN
  SELECT m.id, m.name FROM tblMetaData m;
END //

CREATE PROCEDURE sp_GetManifestTags()
BEGIN
  SELECT t.id, t.tag FROM tblManifestTags t;
END //

CREATE PROCEDURE sp_GetIMSLanguages()
BEGIN
  SELECT l.LanguageIMS, l.Language_ID FROM tblIMSLanguages l;
END //

-- An entry of the theme's course structure below the entry uidParentID (none: a top-level entry), at the
-- end of the structure's current version; its id goes to uidID.
CREATE PROCEDURE sp_FillCourseStructure(IN uidParentID CHAR(36), IN nvcTitle VARCHAR(256), IN nvcIdentifier VARCHAR(256),
  IN inyVisible TINYINT, IN nvcHref VARCHAR(2048), IN uidCourseID CHAR(36), IN trackable INT, OUT uidID CHAR(36))
BEGIN
  DECLARE structureVersion INT DEFAULT (SELECT IFNULL(MAX(t.version), 1) FROM tblThemes t WHERE t.id = uidCourseID AND t.isTempVersion = 0);
  SET uidID = UUID();
  INSERT INTO tblThemeStructures (theme_id, version, identifier, parentIdentifier, title, href, isSco, sortOrder, id, visible, trackable)
    SELECT uidCourseID, structureVersion, nvcIdentifier,
      (SELECT p.identifier FROM tblThemeStructures p WHERE p.id = uidParentID), nvcTitle, NULLIF(nvcHref, ''),
      IFNULL(nvcHref, '') <> '' AND IFNULL(trackable, 0) <> 0,
      (SELECT IFNULL(MAX(s.sortOrder), 0) + 1 FROM tblThemeStructures s WHERE s.theme_id = uidCourseID AND s.version = structureVersion),
      uidID, IFNULL(inyVisible, 1) <> 0, IFNULL(trackable, 0);
END //

-- The mastery score and the exercise and exam flags of the entry with the manifest identifier; a flag that
-- is not given stays as it is.
CREATE PROCEDURE sp_UpdateCourseStructure(IN themeID CHAR(36), IN manifestIdentifier VARCHAR(256), IN masteryscore INT,
  IN isExercise INT, IN isExam INT)
BEGIN
  UPDATE tblThemeStructures s
  SET s.masteryscore = IFNULL(masteryscore, s.masteryscore),
      s.isExercise = IFNULL(isExercise <> 0, s.isExercise),
      s.isExam = IFNULL(isExam <> 0, s.isExam)
  WHERE s.theme_id = themeID AND s.identifier = manifestIdentifier;
END //

-- The theme's number of entries that count for progress: the entries that can be started and are
-- trackable, and with onlyChildrenTrackable = 1 only those below a top-level entry.
CREATE PROCEDURE sp_UpdateThemeChildCount(IN theme_id CHAR(36), IN onlyChildrenTrackable INT)
BEGIN
  UPDATE tblThemes t
  SET t.childCount = (SELECT COUNT(*) FROM tblThemeStructures s
    WHERE s.theme_id = theme_id AND s.isSco = 1 AND (IFNULL(onlyChildrenTrackable, 0) = 0 OR s.parentIdentifier IS NOT NULL))
  WHERE t.id = theme_id;
END //

-- A metadata value of the theme; its id goes to uidID.
CREATE PROCEDURE sp_FillMetaDataStructure(IN uidParent_ID CHAR(36), IN uidCourseID CHAR(36), IN uidLomID CHAR(36), IN intLangID INT,
  IN nvcData VARCHAR(4000), IN nvcRefID VARCHAR(1000), IN uidManifestTag CHAR(36), OUT uidID CHAR(36))
BEGIN
  SET uidID = UUID();
  INSERT INTO tblMetaDataStructure (id, parent_id, theme_id, lom_id, language_id, data, ref_id, manifestTag_id)
    VALUES (uidID, uidParent_ID, uidCourseID, uidLomID, IFNULL(intLangID, 0), nvcData, nvcRefID, uidManifestTag);
END //

CREATE PROCEDURE sp_NewIMSCatalogEntry(IN uidIndexItem CHAR(36), IN vchCatalogName VARCHAR(50), IN vchCatalogEntry VARCHAR(50))
BEGIN
  REPLACE INTO tblIMSCatalogEntries (indexItem_id, catalogName, catalogEntry) VALUES (uidIndexItem, vchCatalogName, vchCatalogEntry);
END //

-- The first value of the LOM element lomName that the theme's metadata of the manifest part manifestTag holds
-- in the section named section ("general", "lifecycle", "educational", ...), at any depth below it.
CREATE PROCEDURE sp_GetLomMetadataByTheme(IN theme_id CHAR(36), IN lomName VARCHAR(100), IN manifestTag VARCHAR(50), IN section VARCHAR(100))
BEGIN
  WITH RECURSIVE sectionValues AS (
    SELECT v.id, v.lom_id, v.data, v.sortOrder FROM tblMetaDataStructure v
      JOIN tblMetaData m ON m.id = v.lom_id JOIN tblManifestTags t ON t.id = v.manifestTag_id
    WHERE v.theme_id = theme_id AND v.parent_id IS NULL AND m.name = section AND t.tag = manifestTag
    UNION ALL
    SELECT c.id, c.lom_id, c.data, c.sortOrder FROM tblMetaDataStructure c JOIN sectionValues p ON c.parent_id = p.id
  )
  SELECT v.data FROM sectionValues v JOIN tblMetaData m ON m.id = v.lom_id
  WHERE m.name = lomName ORDER BY v.sortOrder LIMIT 1;
END //

DELIMITER ;
