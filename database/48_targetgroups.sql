-- Target groups (tblTargetGroups: the main version of each and, while a versioned save runs, its temporary one), the
-- users in them (tblUsersTargetGroups), their managers, the rights of organisation units on them and the curricula
-- assigned to them; and the rules that assign users to target groups: a rule's query tree of user conditions, saved
-- with the SQL it makes (querySql), and the target groups it fills, each made by its conditions.

CREATE TABLE tblTargetGroups (
  id INT NOT NULL,
  versioning_id CHAR(36) NOT NULL,
  version INT NOT NULL DEFAULT 1,
  isTempVersion BOOLEAN NOT NULL DEFAULT 0,
  mandator_id CHAR(36) NOT NULL,
  title VARCHAR(400) NULL,
  titleForLearnersAdmin VARCHAR(400) NULL,
  description TEXT NULL,
  noTestExpirationAlert BOOLEAN NOT NULL DEFAULT 0,
  visibleOnStartPage BOOLEAN NOT NULL DEFAULT 0,
  defaultForLibrary BOOLEAN NOT NULL DEFAULT 0,
  owner_id INT NULL,
  globalRight INT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  createdBy_user_id INT NULL,
  modified DATETIME(3) NULL,
  modifiedBy_user_id INT NULL,
  PRIMARY KEY (versioning_id, version)
);

CREATE TABLE tblTargetGroupAssignmentRules (
  id CHAR(36) NOT NULL PRIMARY KEY,
  mandator_id CHAR(36) NOT NULL,
  title VARCHAR(400) NULL,
  description TEXT NULL,
  isEnabled BOOLEAN NOT NULL DEFAULT 0,
  exclusive BOOLEAN NOT NULL DEFAULT 0,
  rootQuery_id CHAR(36) NULL,
  querySql LONGTEXT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  createdBy_user_id INT NULL,
  modified DATETIME(3) NULL,
  modifiedBy_user_id INT NULL
);

-- A node of a rule's query tree: its user conditions and child nodes joined by logicalOperator (and, or).
CREATE TABLE tblTargetGroupAssignmentQueries (
  id CHAR(36) NOT NULL PRIMARY KEY,
  parent_id CHAR(36) NULL,
  logicalOperator VARCHAR(10) NOT NULL
);

CREATE TABLE tblTargetGroupAssignmentUserConditions (
  id CHAR(36) NOT NULL PRIMARY KEY,
  query_id CHAR(36) NOT NULL,
  fieldName VARCHAR(200) NOT NULL,
  fieldType INT NOT NULL,
  operator VARCHAR(50) NOT NULL,
  value VARCHAR(4000) NULL,
  fieldStart INT NULL,
  fieldEnd INT NULL,
  sort INT NOT NULL
);

-- A target group a rule fills, and the conditions (a title, or a user field or part of it) it is made by.
CREATE TABLE tblTargetGroupAssignmentTargetGroups (
  id CHAR(36) NOT NULL PRIMARY KEY,
  rule_id CHAR(36) NOT NULL,
  sort INT NOT NULL
);

CREATE TABLE tblTargetGroupAssignmentTargetGroupConditions (
  id CHAR(36) NOT NULL PRIMARY KEY,
  group_id CHAR(36) NOT NULL,
  title VARCHAR(400) NULL,
  fieldName VARCHAR(200) NULL,
  fieldStart INT NULL,
  fieldEnd INT NULL,
  sort INT NOT NULL
);

-- The target groups a curriculum (an item of type EduOffer) is assigned to.
CREATE TABLE tblEduOfferTargetGroups (
  eduOffer_id CHAR(36) NOT NULL,
  targetGroup_id INT NOT NULL,
  PRIMARY KEY (eduOffer_id, targetGroup_id)
);

DELIMITER //

-- Removes the query nodes below a node with their conditions (and the node itself where withNode).
CREATE PROCEDURE sp_DeleteTargetGroupAssignmentQueryTree(IN p_id CHAR(36), IN p_withNode BOOLEAN)
BEGIN
  CREATE TEMPORARY TABLE queryTreeNodes AS
    WITH RECURSIVE tree AS (
      SELECT q.id FROM tblTargetGroupAssignmentQueries q WHERE q.id = p_id
      UNION ALL SELECT q.id FROM tblTargetGroupAssignmentQueries q JOIN tree t ON q.parent_id = t.id)
    SELECT id FROM tree;
  IF NOT p_withNode THEN
    DELETE FROM queryTreeNodes WHERE id = p_id;
  END IF;
  DELETE c FROM tblTargetGroupAssignmentUserConditions c JOIN queryTreeNodes n ON n.id = c.query_id;
  DELETE q FROM tblTargetGroupAssignmentQueries q JOIN queryTreeNodes n ON n.id = q.id;
  DROP TEMPORARY TABLE queryTreeNodes;
END //

-- Writes a query node; its conditions and child nodes are written after it, so those it had go.
CREATE PROCEDURE sp_SaveTargetGroupAssignmentQuery(IN p_id CHAR(36), IN p_parent_id CHAR(36), IN p_logicOperator VARCHAR(10))
BEGIN
  CALL sp_DeleteTargetGroupAssignmentQueryTree(p_id, 0);
  DELETE c FROM tblTargetGroupAssignmentUserConditions c WHERE c.query_id = p_id;
  INSERT INTO tblTargetGroupAssignmentQueries (id, parent_id, logicalOperator) VALUES (p_id, p_parent_id, p_logicOperator)
  ON DUPLICATE KEY UPDATE parent_id = VALUES(parent_id), logicalOperator = VALUES(logicalOperator);
END //

CREATE PROCEDURE sp_SaveTargetGroupAssignmentUserCondition(IN p_id CHAR(36), IN p_query_id CHAR(36), IN p_fieldName VARCHAR(200), IN p_fieldType INT,
  IN p_operator VARCHAR(50), IN p_value VARCHAR(4000), IN p_fieldStart INT, IN p_fieldEnd INT, IN p_sort INT)
BEGIN
  REPLACE INTO tblTargetGroupAssignmentUserConditions (id, query_id, fieldName, fieldType, operator, value, fieldStart, fieldEnd, sort)
  VALUES (p_id, p_query_id, p_fieldName, p_fieldType, p_operator, p_value, p_fieldStart, p_fieldEnd, p_sort);
END //

-- Writes a rule (a new one where id is NULL; id: its id); its target groups are written after it, so those it had go,
-- and so does its former query tree where the rule has a new root.
CREATE PROCEDURE sp_SaveTargetGroupAssignmentRule(INOUT p_id CHAR(36), IN p_currentUser_id INT, IN p_mandator_id CHAR(36), IN p_title VARCHAR(400),
  IN p_description TEXT, IN p_isEnabled BOOLEAN, IN p_exclusive BOOLEAN, IN p_rootQuery_id CHAR(36), IN p_querySql LONGTEXT)
BEGIN
  DECLARE v_oldRoot CHAR(36);
  IF p_id IS NULL THEN
    SET p_id = UUID();
  END IF;
  SELECT r.rootQuery_id INTO v_oldRoot FROM tblTargetGroupAssignmentRules r WHERE r.id = p_id;
  IF v_oldRoot IS NOT NULL AND NOT v_oldRoot <=> p_rootQuery_id THEN
    CALL sp_DeleteTargetGroupAssignmentQueryTree(v_oldRoot, 1);
  END IF;
  DELETE c FROM tblTargetGroupAssignmentTargetGroupConditions c JOIN tblTargetGroupAssignmentTargetGroups g ON g.id = c.group_id WHERE g.rule_id = p_id;
  DELETE g FROM tblTargetGroupAssignmentTargetGroups g WHERE g.rule_id = p_id;
  INSERT INTO tblTargetGroupAssignmentRules (id, mandator_id, title, description, isEnabled, exclusive, rootQuery_id, querySql, createdBy_user_id)
  VALUES (p_id, p_mandator_id, p_title, p_description, IFNULL(p_isEnabled, 0), IFNULL(p_exclusive, 0), p_rootQuery_id, p_querySql, p_currentUser_id)
  ON DUPLICATE KEY UPDATE title = VALUES(title), description = VALUES(description), isEnabled = VALUES(isEnabled), exclusive = VALUES(exclusive),
    rootQuery_id = VALUES(rootQuery_id), querySql = VALUES(querySql), modified = NOW(3), modifiedBy_user_id = p_currentUser_id;
END //

CREATE PROCEDURE sp_SaveTargetGroupAssignmentTargetGroup(IN p_targetGroup_id CHAR(36), IN p_rule_id CHAR(36), IN p_sort INT)
BEGIN
  REPLACE INTO tblTargetGroupAssignmentTargetGroups (id, rule_id, sort) VALUES (p_targetGroup_id, p_rule_id, p_sort);
END //

CREATE PROCEDURE sp_SaveTargetGroupAssignmentTargetGroupCondition(IN p_id CHAR(36), IN p_targetGroup_id CHAR(36), IN p_title VARCHAR(400),
  IN p_fieldName VARCHAR(200), IN p_fieldStart INT, IN p_fieldEnd INT, IN p_sort INT)
BEGIN
  REPLACE INTO tblTargetGroupAssignmentTargetGroupConditions (id, group_id, title, fieldName, fieldStart, fieldEnd, sort)
  VALUES (p_id, p_targetGroup_id, p_title, p_fieldName, p_fieldStart, p_fieldEnd, p_sort);
END //

-- A rule: its row, its target groups, their conditions, its query nodes (each after its parent) and their conditions.
CREATE PROCEDURE sp_GetTargetGroupAssignmentRule(IN p_rule_id CHAR(36))
BEGIN
  DECLARE v_root CHAR(36);
  SELECT r.rootQuery_id INTO v_root FROM tblTargetGroupAssignmentRules r WHERE r.id = p_rule_id;
  SELECT r.id, r.mandator_id, r.title, r.description, r.isEnabled, r.exclusive, r.rootQuery_id, r.querySql
  FROM tblTargetGroupAssignmentRules r WHERE r.id = p_rule_id;
  SELECT g.id, g.sort FROM tblTargetGroupAssignmentTargetGroups g WHERE g.rule_id = p_rule_id ORDER BY g.sort;
  SELECT c.id, c.group_id, c.title, c.fieldName, c.fieldStart, c.fieldEnd
  FROM tblTargetGroupAssignmentTargetGroupConditions c JOIN tblTargetGroupAssignmentTargetGroups g ON g.id = c.group_id
  WHERE g.rule_id = p_rule_id ORDER BY g.sort, c.sort;
  CREATE TEMPORARY TABLE ruleQueryNodes AS
    WITH RECURSIVE tree AS (
      SELECT q.id, q.parent_id, q.logicalOperator, 0 AS depth FROM tblTargetGroupAssignmentQueries q WHERE q.id = v_root
      UNION ALL SELECT q.id, q.parent_id, q.logicalOperator, t.depth + 1 FROM tblTargetGroupAssignmentQueries q JOIN tree t ON q.parent_id = t.id)
    SELECT * FROM tree;
  SELECT n.id, IF(n.depth = 0, NULL, n.parent_id) AS parent_id, n.logicalOperator FROM ruleQueryNodes n ORDER BY n.depth;
  SELECT c.id, c.query_id, c.fieldName, c.fieldType, c.operator, c.value, c.fieldStart, c.fieldEnd
  FROM tblTargetGroupAssignmentUserConditions c JOIN ruleQueryNodes n ON n.id = c.query_id ORDER BY n.depth, c.sort;
  DROP TEMPORARY TABLE ruleQueryNodes;
END //

-- The mandator's users that a rule's SQL (querySql, a condition on the user fields below, as the rule's query tree
-- writes it) selects, filtered by name and logon; one page (cursorPos: the rows skipped) sorted by sortColumn
-- (lastname, firstname or logon). recordsInDatabase: all that match.
CREATE PROCEDURE sp_GetTargetGroupAssignmentRulePreview(IN p_mandator_id CHAR(36), IN p_querySql LONGTEXT, IN p_filterGlobal VARCHAR(400),
  IN p_filterLastname VARCHAR(400), IN p_filterFirstname VARCHAR(400), IN p_filterLogon VARCHAR(400), IN p_sortColumn VARCHAR(100),
  IN p_sortAscending BOOLEAN, IN p_cursorPos INT, IN p_recordsPerPage INT, OUT p_recordsInDatabase INT)
BEGIN
  DECLARE v_sqlMode VARCHAR(1000) DEFAULT @@SESSION.sql_mode;
  DECLARE EXIT HANDLER FOR SQLEXCEPTION
  BEGIN
    SET @@SESSION.sql_mode = v_sqlMode;
    DROP TEMPORARY TABLE IF EXISTS ruleUsers;
    DROP TEMPORARY TABLE IF EXISTS ruleSelectedUsers;
    RESIGNAL;
  END;
  CREATE TEMPORARY TABLE ruleUsers AS
    SELECT u.user_id AS intUserCn, u.firstname AS vorname, u.lastname AS nachname, u.descUserCn AS descusercn, u.division, u.office,
      u.email, u.companyAD AS companyad, u.region, u.area AS businessunit, u.registernumber, u.employeeId AS employeeid,
      u.accountExpires AS accountexpireson, u.statusStart AS userstatusstart, u.status AS userstatus, u.gender, u.isBlocked AS blocked
    FROM tblUsers u
    WHERE u.mandator_id = p_mandator_id AND u.deleted IS NULL AND u.isArchiveUser = 0;
  -- The rule's SQL is written in SQL Server's dialect: [field] names.
  SET @@SESSION.sql_mode = 'MSSQL';
  SET @ruleSql = CONCAT('CREATE TEMPORARY TABLE ruleSelectedUsers AS SELECT intUserCn FROM ruleUsers WHERE ', p_querySql);
  PREPARE ruleStatement FROM @ruleSql;
  EXECUTE ruleStatement;
  DEALLOCATE PREPARE ruleStatement;
  SET @@SESSION.sql_mode = v_sqlMode;
  DROP TEMPORARY TABLE ruleUsers;

  CREATE TEMPORARY TABLE rulePreview AS
    SELECT u.user_id, u.descUserCn AS logon, u.firstname, u.lastname, u.email, u.division
    FROM ruleSelectedUsers s JOIN tblUsers u ON u.user_id = s.intUserCn
    WHERE (p_filterGlobal IS NULL OR u.lastname LIKE CONCAT('%', p_filterGlobal, '%') OR u.firstname LIKE CONCAT('%', p_filterGlobal, '%')
        OR u.descUserCn LIKE CONCAT('%', p_filterGlobal, '%'))
      AND (p_filterLastname IS NULL OR u.lastname LIKE CONCAT('%', p_filterLastname, '%'))
      AND (p_filterFirstname IS NULL OR u.firstname LIKE CONCAT('%', p_filterFirstname, '%'))
      AND (p_filterLogon IS NULL OR u.descUserCn LIKE CONCAT('%', p_filterLogon, '%'));
  DROP TEMPORARY TABLE ruleSelectedUsers;
  SELECT COUNT(*) INTO p_recordsInDatabase FROM rulePreview;
  SELECT p.* FROM rulePreview p
  ORDER BY
    IF(IFNULL(p_sortAscending, 1), CASE LOWER(IFNULL(p_sortColumn, 'lastname')) WHEN 'firstname' THEN p.firstname WHEN 'logon' THEN p.logon ELSE p.lastname END, NULL),
    IF(IFNULL(p_sortAscending, 1), NULL, CASE LOWER(IFNULL(p_sortColumn, 'lastname')) WHEN 'firstname' THEN p.firstname WHEN 'logon' THEN p.logon ELSE p.lastname END) DESC,
    p.user_id
  LIMIT p_recordsPerPage OFFSET p_cursorPos;
  DROP TEMPORARY TABLE rulePreview;
END //

DELIMITER ;

-- The rights of organisation units on a target group, versioned with it, and the users who manage a target group.
CREATE TABLE tblTargetGroupsOUPermissions (
  targetGroupVersioning_id CHAR(36) NOT NULL,
  version INT NOT NULL DEFAULT 1,
  isTempVersion BOOLEAN NOT NULL DEFAULT 0,
  organisationUnit_id CHAR(36) NOT NULL,
  permission INT NOT NULL,
  PRIMARY KEY (targetGroupVersioning_id, version, organisationUnit_id)
);

CREATE TABLE tblTargetGroupManagers (
  targetGroup_id INT NOT NULL,
  user_id INT NOT NULL,
  isOwner BOOLEAN NOT NULL DEFAULT 0,
  PRIMARY KEY (targetGroup_id, user_id)
);

DELIMITER //

-- Writes the target group's next version as its only temporary version. A new group (versioning_id NULL or unknown)
-- gets its versioning id and its number (id) here; version: the version's number.
CREATE PROCEDURE sp_CreateTargetGroupTempVersion(INOUT p_versioning_id CHAR(36), INOUT p_id INT, IN p_mandator_id CHAR(36), IN p_title VARCHAR(400),
  IN p_titleForLearnersAdmin VARCHAR(400), IN p_description TEXT, IN p_noTestExpirationAlert BOOLEAN, IN p_visibleOnStartPage BOOLEAN,
  IN p_owner_id INT, IN p_globalRight INT, IN p_currentUser_id INT, INOUT p_version INT, OUT RETURN_VALUE INT)
BEGIN
  DECLARE v_id INT;
  DECLARE v_created DATETIME(3);
  DECLARE v_createdBy INT;
  IF p_versioning_id IS NULL THEN
    SET p_versioning_id = UUID();
  END IF;
  SELECT t.id, t.version + 1, t.created, t.createdBy_user_id INTO v_id, p_version, v_created, v_createdBy
  FROM tblTargetGroups t WHERE t.versioning_id = p_versioning_id AND t.isTempVersion = 0;
  IF v_id IS NULL THEN
    SELECT IFNULL(p_id, IFNULL(MAX(t.id), 0) + 1) INTO v_id FROM tblTargetGroups t;
    SET p_version = 1, v_created = NOW(3), v_createdBy = p_currentUser_id;
  END IF;
  SET p_id = v_id;
  DELETE t FROM tblTargetGroups t WHERE t.versioning_id = p_versioning_id AND t.isTempVersion = 1;
  INSERT INTO tblTargetGroups (id, versioning_id, version, isTempVersion, mandator_id, title, titleForLearnersAdmin, description,
    noTestExpirationAlert, visibleOnStartPage, owner_id, globalRight, created, createdBy_user_id, modified, modifiedBy_user_id)
  VALUES (v_id, p_versioning_id, p_version, 1, p_mandator_id, p_title, p_titleForLearnersAdmin, p_description, IFNULL(p_noTestExpirationAlert, 0),
    IFNULL(p_visibleOnStartPage, 0), p_owner_id, p_globalRight, v_created, v_createdBy, NOW(3), p_currentUser_id);
  SET RETURN_VALUE = 0;
END //

-- A target group by its number or by its versioning id: its main version, or the version given.
CREATE PROCEDURE sp_GetTargetGroup(IN p_targetGroup_id INT, IN p_versioning_id CHAR(36), IN p_current_user_id INT, IN p_version INT)
BEGIN
  SELECT t.id AS Id, t.versioning_id AS VersioningId, t.version AS Version,
    (SELECT m.version FROM tblTargetGroups m WHERE m.versioning_id = t.versioning_id AND m.isTempVersion = 0) AS MainVersion,
    t.mandator_id AS MandatorId, t.title AS Title, t.titleForLearnersAdmin AS TitleForLearnersAdmin, t.description AS Description,
    t.noTestExpirationAlert AS NoTestExpirationAlert, t.visibleOnStartPage AS VisibleOnStartPage, IFNULL(t.owner_id, 0) AS OwnerId,
    IFNULL(t.globalRight, 0) AS RightGlobal, t.created AS Created, fn_UserName(t.createdBy_user_id) AS CreatedBy, t.modified AS Modified,
    fn_UserName(t.modifiedBy_user_id) AS ModifiedBy
  FROM tblTargetGroups t
  WHERE (p_targetGroup_id IS NULL OR t.id = p_targetGroup_id) AND (p_versioning_id IS NULL OR t.versioning_id = p_versioning_id)
    AND IF(p_version IS NULL, t.isTempVersion = 0, t.version = p_version)
  ORDER BY t.isTempVersion
  LIMIT 1;
END //

-- Saves the organisation units' rights on a target group (temporary table permissions: unit, right) as their temporary version.
CREATE PROCEDURE sp_CreateTargetGroupOUPermissionsTempVersion(IN p_targetGroupVersioning_id CHAR(36), INOUT p_version INT, OUT RETURN_VALUE INT)
BEGIN
  SELECT IFNULL(MAX(p.version), 0) + 1 INTO p_version FROM tblTargetGroupsOUPermissions p
  WHERE p.targetGroupVersioning_id = p_targetGroupVersioning_id AND p.isTempVersion = 0;
  DELETE p FROM tblTargetGroupsOUPermissions p WHERE p.targetGroupVersioning_id = p_targetGroupVersioning_id AND p.isTempVersion = 1;
  INSERT INTO tblTargetGroupsOUPermissions (targetGroupVersioning_id, version, isTempVersion, organisationUnit_id, permission)
  SELECT p_targetGroupVersioning_id, p_version, 1, l.`key`, l.value FROM permissions l WHERE l.`key` IS NOT NULL;
  SET RETURN_VALUE = 0;
END //

-- The rights of organisation units (of the mandator) on a target group's main version.
CREATE PROCEDURE sp_GetAssignedTargetGroupOrganisationUnitsPermissions(IN p_targetGroupId INT, IN p_mandatorId CHAR(36), IN p_version INT)
BEGIN
  SELECT p.organisationUnit_id, p.permission
  FROM tblTargetGroups t JOIN tblTargetGroupsOUPermissions p ON p.targetGroupVersioning_id = t.versioning_id AND p.isTempVersion = 0
    LEFT JOIN tblOrganisationUnits o ON o.id = p.organisationUnit_id
  WHERE t.id = p_targetGroupId AND t.isTempVersion = 0 AND (p_mandatorId IS NULL OR o.mandator_id IS NULL OR o.mandator_id = p_mandatorId)
  ORDER BY p.organisationUnit_id;
END //

CREATE PROCEDURE sp_GetTargetGroupManagers(IN p_targetGroup_id INT)
BEGIN
  SELECT m.user_id, fn_UserName(m.user_id) AS name, m.isOwner FROM tblTargetGroupManagers m WHERE m.targetGroup_id = p_targetGroup_id ORDER BY m.user_id;
END //

CREATE PROCEDURE sp_ApplyAuthorizedUserToTargetGroup(IN p_user_id INT, IN p_targetGroup_id INT, IN p_isOwner BOOLEAN)
BEGIN
  INSERT INTO tblTargetGroupManagers (targetGroup_id, user_id, isOwner) VALUES (p_targetGroup_id, p_user_id, IFNULL(p_isOwner, 0))
  ON DUPLICATE KEY UPDATE isOwner = VALUES(isOwner);
END //

CREATE PROCEDURE sp_RemoveAuthorizedUserFromTargetGroup(IN p_user_id INT, IN p_targetGroup_id INT)
BEGIN
  DELETE m FROM tblTargetGroupManagers m WHERE m.targetGroup_id = p_targetGroup_id AND m.user_id = p_user_id;
END //

-- How many other target groups of the mandator carry the title.
CREATE PROCEDURE sp_GetTargetGroupCount4Name(IN p_mandator_id CHAR(36), IN p_excluded_id INT, IN p_title VARCHAR(400))
BEGIN
  SELECT COUNT(*) FROM tblTargetGroups t
  WHERE t.mandator_id = p_mandator_id AND t.isTempVersion = 0 AND t.title = p_title AND t.id <> IFNULL(p_excluded_id, 0);
END //

-- Takes the curriculum from the target groups of removedTargetGroup_ids and assigns it to those of addedTargetGroup_ids
-- (comma-separated numbers). 1: an added target group does not exist; 2: there is no such curriculum.
CREATE PROCEDURE sp_ApplyTargetGroupsToCurriculum(IN p_eduOffer_id CHAR(36), IN p_removedTargetGroup_ids TEXT, IN p_addedTargetGroup_ids TEXT,
  OUT RETURN_VALUE INT)
proc: BEGIN
  IF NOT EXISTS(SELECT 1 FROM tblItems i WHERE i.id = p_eduOffer_id AND i.isTempVersion = 0 AND i.itemType_id = 9 AND i.deleted IS NULL) THEN
    SET RETURN_VALUE = 2;
    LEAVE proc;
  END IF;
  CREATE TEMPORARY TABLE addedTargetGroups AS
    SELECT l.value FROM JSON_TABLE(CONCAT('[', IFNULL(p_addedTargetGroup_ids, ''), ']'), '$[*]' COLUMNS (value INT PATH '$')) l;
  IF EXISTS(SELECT 1 FROM addedTargetGroups a WHERE NOT EXISTS(SELECT 1 FROM tblTargetGroups t WHERE t.id = a.value AND t.isTempVersion = 0)) THEN
    DROP TEMPORARY TABLE addedTargetGroups;
    SET RETURN_VALUE = 1;
    LEAVE proc;
  END IF;
  DELETE e FROM tblEduOfferTargetGroups e
  WHERE e.eduOffer_id = p_eduOffer_id AND e.targetGroup_id IN
    (SELECT l.value FROM JSON_TABLE(CONCAT('[', IFNULL(p_removedTargetGroup_ids, ''), ']'), '$[*]' COLUMNS (value INT PATH '$')) l);
  INSERT IGNORE INTO tblEduOfferTargetGroups (eduOffer_id, targetGroup_id) SELECT p_eduOffer_id, a.value FROM addedTargetGroups a;
  DROP TEMPORARY TABLE addedTargetGroups;
  SET RETURN_VALUE = 0;
END //

-- The target groups of a curriculum (id, title, Applied); with onlyAssigned false also the mandator's other target groups
-- the current user may assign: those open to all, owned or managed by the user, or with allTargetGroups every one.
CREATE PROCEDURE sp_GetEduOfferTargetGroups(IN p_eduOffer_id CHAR(36), IN p_onlyAssigned BOOLEAN, IN p_mandator_id CHAR(36), IN p_currentUser_id INT,
  IN p_allTargetGroups BOOLEAN)
BEGIN
  SELECT t.id, t.title, EXISTS(SELECT 1 FROM tblEduOfferTargetGroups e WHERE e.eduOffer_id = p_eduOffer_id AND e.targetGroup_id = t.id) AS Applied
  FROM tblTargetGroups t
  WHERE t.isTempVersion = 0 AND t.mandator_id = p_mandator_id
    AND (EXISTS(SELECT 1 FROM tblEduOfferTargetGroups e WHERE e.eduOffer_id = p_eduOffer_id AND e.targetGroup_id = t.id)
      OR (NOT p_onlyAssigned AND (p_allTargetGroups OR IFNULL(t.globalRight, 0) > 0 OR t.owner_id = p_currentUser_id
        OR EXISTS(SELECT 1 FROM tblTargetGroupManagers m WHERE m.targetGroup_id = t.id AND m.user_id = p_currentUser_id))))
  ORDER BY t.title;
END //

DELIMITER ;
