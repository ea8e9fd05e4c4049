/*
 * Stages, deletes and commits temporary versions through stored procedures. CreateTempVersion and
 * DeleteTempVersion each open their own DbAccess and run one procedure. CommitVersion runs
 * sp_CommitVersion once per table on a single connection and transaction, so its tables are kept
 * together or undone together. Each method turns a SqlException or a non-zero procedure return
 * value into a failed Result instead of throwing, and the exception details go only to the log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using log4net;
using Veldabex.BizObjects.Versioning;
using Veldabex.Core;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Database side of versioning: the temporary versions staged while an edit is saved.
    /// </summary>
    public class DbVersionData : IVersionData
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DbVersionData));

        /// <summary>
        /// Turns the temporary versions of every table in commitInfo into the current version of
        /// the row keyed by id, in one transaction: a table that fails undoes the tables before it.
        /// </summary>
        public Result CommitVersion(Guid id, List<VersionCommitInfo> commitInfo)
        {
            const string spName = "sp_CommitVersion";
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open();
                // Every call made through dbAccess below joins this transaction, so a failure on
                // the third table also undoes the first two.
                SqlTransaction transaction = connection.BeginTransaction();
                try
                {
                    using (var dbAccess = new DbAccess(connection, transaction))
                    {
                        // With an empty commitInfo no procedure runs, the empty transaction
                        // commits and the method returns Ok.
                        foreach (VersionCommitInfo info in commitInfo)
                        {
                            int retVal = dbAccess.Execute(spName, new List<SqlParameter>
                            {
                                new SqlParameter("@id", SqlDbType.UniqueIdentifier) { Value = id },
                                new SqlParameter("@tableName", SqlDbType.NVarChar) { Value = info.TableName },
                                new SqlParameter("@tableIdentifier", SqlDbType.NVarChar) { Value = info.TableIdentifier },
                                new SqlParameter("@isRelationTable", SqlDbType.Bit) { Value = info.IsRelationTable },
                                new SqlParameter("@hasRelations", SqlDbType.Bit) { Value = info.HasRelations },
                                new SqlParameter("@hasTempVersions", SqlDbType.Bit) { Value = info.HasTempVersions }
                            });
                            // Stops at the first table whose procedure returns non-zero, so later
                            // tables are never sent; the message names that table and its code.
                            if (retVal != 0)
                            {
                                transaction.Rollback();
                                return Result.Fail(string.Format("Call to {0} for {1} failed with return value {2}", spName, info.TableName, retVal));
                            }
                        }
                    }
                    // Reached only when the procedure returned 0 for every table.
                    transaction.Commit();
                }
                catch (SqlException e)
                {
                    // The full exception goes only to the log; the Result carries a generic
                    // message that names just the procedure.
                    log.Error("Exception executing " + spName + " " + e);
                    transaction.Rollback();
                    return Result.Fail(string.Format("SqlException occurred calling {0}, check the log for details.", spName));
                }
            }

            return Result.Ok();
        }

        /// <summary>
        /// Runs a procedure that stages a temporary version: the caller's version goes in, the
        /// number of the staged version comes back (the caller's one when the procedure sets none).
        /// </summary>
        public static Result<int> CreateTempVersion(string spName, List<SqlParameter> parameters, int version)
        {
            // InputOutput lets the procedure read the caller's version and overwrite it with the
            // staged number; for example, 3 goes in, the procedure sets 4, and the method returns
            // 4.
            var versionParameter = new SqlParameter("@version", SqlDbType.Int) { Value = version, Direction = ParameterDirection.InputOutput };
            // This adds to the caller's list, so @version is still in it after the call returns.
            parameters.Add(versionParameter);
            using (var dbAccess = new DbAccess())
            {
                int retVal;
                try
                {
                    retVal = dbAccess.Execute(spName, parameters);
                }
                catch (SqlException e)
                {
                    log.Error("Exception executing " + spName + " " + e);
                    return Result.Fail<int>(string.Format("SqlException occurred calling {0}, check the log for details.", spName));
                }

                // A non-zero return fails the call even when the procedure has already written
                // @version.
                if (retVal != 0)
                {
                    return Result.Fail<int>(string.Format("Call to {0} failed with return value {1}", spName, retVal));
                }
            }

            // A NULL output falls back to the input version: for example, version 3 in with
            // @version left NULL gives Ok(3).
            return Result.Ok(versionParameter.Value == null || versionParameter.Value == DBNull.Value ? version : Convert.ToInt32(versionParameter.Value));
        }

        /// <summary>
        /// Deletes the temporary version of the row whose tableIdentifier column holds id.
        /// </summary>
        public static Result DeleteTempVersion(Guid id, int version, string tableName, string tableIdentifier)
        {
            const string spName = "sp_DeleteTempVersion";
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@id", SqlDbType.UniqueIdentifier) { Value = id },
                new SqlParameter("@version", SqlDbType.Int) { Value = version },
                new SqlParameter("@tableName", SqlDbType.NVarChar) { Value = tableName },
                new SqlParameter("@tableIdentifier", SqlDbType.NVarChar) { Value = tableIdentifier }
            };

            // Unlike CommitVersion, this runs without a shared transaction, so the delete takes
            // effect on its own once the procedure returns 0.
            using (var dbAccess = new DbAccess())
            {
                int retVal;
                try
                {
                    retVal = dbAccess.Execute(spName, parameters);
                }
                catch (SqlException e)
                {
                    log.Error("Exception executing " + spName + " " + e);
                    return Result.Fail(string.Format("SqlException occurred calling {0}, check the log for details.", spName));
                }

                // Only 0 counts as success, and any other return value is reported with the
                // procedure name in the failure message.
                if (retVal != 0)
                {
                    return Result.Fail(string.Format("Call to {0} failed with return value {1}", spName, retVal));
                }
            }

            return Result.Ok();
        }
    }
}
