-- Veldabex database in MariaDB's dialect, reached through the SQL Server stand-in (stubs/SqlServer).
--
-- How the scripts run: the database is created empty (CREATE DATABASE veldabex CHARACTER SET utf8mb4),
-- then every database/*.sql runs in name order through the mysql client into it (mysql veldabex < file),
-- so DELIMITER works. No script names a database.
--
-- How the stand-in maps SQL Server onto these scripts:
-- * Types: uniqueidentifier -> CHAR(36); bit -> BOOLEAN; tinyint -> TINYINT UNSIGNED; smallint, int, bigint,
--   decimal(p,s) as they are; float -> DOUBLE; real -> FLOAT; nvarchar(n)/varchar(n) -> VARCHAR(n);
--   nvarchar(max)/ntext/text -> LONGTEXT; datetime -> DATETIME(3); date -> DATE; varbinary/image -> LONGBLOB.
--   A result column of type CHAR(36) goes back as uniqueidentifier, so does a computed column of length 36 whose
--   values are all GUIDs (UUID()); a uniqueidentifier parameter arrives as its 36-character text.
--   A computed BIGINT (COUNT(*)) or computed DECIMAL with scale 0 (SUM over ints) goes back as int, as SQL Server
--   gives it. A bit computed from an expression goes back as int: select it through a BOOLEAN column or variable.
-- * A stored procedure call (RPC) becomes CALL of the procedure of the same name. The caller's @name parameters
--   are matched by name, without the @ and ignoring case, to the procedure's parameters, which may also carry
--   the prefix p_ (p_mandator_id) to keep them apart from column names. A parameter the caller does not send
--   is NULL; a parameter the procedure does not have is an error, as on SQL Server. OUTPUT parameters are
--   OUT/INOUT parameters of the same name.
-- * Return value (DbAccess.ReturnCode, 0 = success): the procedure's OUT parameter RETURN_VALUE INT;
--   NULL or no such parameter returns 0. Leave the procedure early with a label: proc: BEGIN ... LEAVE proc; END.
-- * Errors: any MariaDB error reaches the caller as a SqlException with its message and number;
--   SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '...', MYSQL_ERRNO = 50000 raises one on purpose.
-- * Every result set of the procedure goes back, in order.
-- * Table-valued parameters (dbo.typeIntList): a table type is an empty table of the type's name (below). For each
--   such parameter @ids the stand-in creates a TEMPORARY TABLE ids LIKE typeIntList, fills it with the rows, runs the
--   call and drops it; the procedure reads the rows from that table and declares no parameter for it. So does a
--   function called in SQL text with such an argument (SELECT dbo.fn_X(@a, @ids) calls fn_X(a), which reads ids).
-- * Table-valued functions (SELECT * FROM fn_X(@a, @b)): a PROCEDURE fn_X with those parameters in that order
--   whose result set is the table. Scalar functions (SELECT dbo.fn_X(@a), DbAccess.ExecuteScalarFunction and
--   ExecuteNullableResult): a FUNCTION fn_X.
-- * SQL text: [names] -> `names`, dbo. dropped, GETDATE() -> NOW(3), ISNULL( -> IFNULL(, SELECT TOP n ... -> ... LIMIT n,
--   N'text' -> 'text', CAST(x AS BIT) -> CAST(x AS UNSIGNED), LIKE @x -> LIKE fn_LikePattern(@x); @name parameters stay as they are, a table-valued @p
--   reads from its temporary table p. EXEC [@rc =] sp_X @a = value, ... calls the procedure as an RPC would;
--   DECLARE @x int and IF @x <> 0 RAISERROR('text %d', 16, 1, @x) run in the stand-in. The foreign keys of
--   sys.foreign_keys are those of information_schema; ALTER TABLE t NOCHECK CONSTRAINT c switches MariaDB's foreign
--   key checks off for the connection, ALTER TABLE t WITH CHECK CHECK CONSTRAINT c checks c's rows (error 547) and
--   switches them on again (so does a rollback).
-- * Transactions begun on a connection are MariaDB transactions: tables use InnoDB (the default).

CREATE TABLE typeIntList (value INT NULL);
CREATE TABLE typeGuidList (value CHAR(36) NULL);
CREATE TABLE typeIntStringPairs (`key` INT NULL, value LONGTEXT NULL);
CREATE TABLE typeStringList (value VARCHAR(4000) NULL);
CREATE TABLE typeStringStringPairs (`key` VARCHAR(4000) NULL, value LONGTEXT NULL);
CREATE TABLE typeGuidGuidPairs (`key` CHAR(36) NULL, value CHAR(36) NULL);
CREATE TABLE typeGuidIntPairs (`key` CHAR(36) NULL, value INT NULL);
