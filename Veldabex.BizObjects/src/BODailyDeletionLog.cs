/*
 * Reads and writes per-mandator daily deletion log records through stored procedures and one
 * scalar SQL function. The maintenance jobs call SavePreDeletionDailyLog once per run with the
 * timing, item count, log text and status they gathered. The paging query, the text lookup and the
 * update then read or change those records by filter or by id. Reads go through Dapper on
 * Database.CreateConnection, while writes go through DbAccess with SqlParameter lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.DataAccess;
using WELRODOR.Utils;
using Dapper;

namespace Veldabex.BizObjects
{
    public class BODailyDeletionLog
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BODailyDeletionLog));

        /// <summary>
        /// These numeric values are what reaches the database as the deletion type, e.g. ActionLog
        /// is stored as 2 and All is sent as -1.
        /// </summary>
        public enum DeletionType
        {
            All = -1,
            PreDeletion = 0,
            LoginLog = 1,
            ActionLog = 2,
            UserDeletion = 3,
            Deletion = 4
        }

        /// <summary>
        /// Returns one page of log rows as a DataTable and the overall row count through
        /// totalRecords. The count comes from the procedure's output parameter, not from the number
        /// of rows returned.
        /// </summary>
        public static DataTable GetPreDeletionDailyLog(Guid mandator_id, DateTime? start, DateTime? end, int pageIndex, int recordsPerPage, DeletionType type, out int totalRecords)
        {
            var parameters = new DynamicParameters(new
            {
                mandator_id,
                start,
                end,
                pageIndex,
                recordsPerPage,
            });            
            // Added separately so that the enum goes over as its integer, e.g. UserDeletion
            // becomes 3.
            parameters.Add("type", (int)type);
            string returnParameterName = "@totalRecords";
            parameters.Add(returnParameterName, dbType: DbType.Int32, direction: ParameterDirection.Output);

            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                var dt = new DataTable();
                dt.Load(conn.ExecuteReader(
                    "sp_GetPreDeletionDailyLog", 
                    parameters, 
                    commandTimeout: Database.CommandTimeout,
                    commandType: CommandType.StoredProcedure));

                // SQL Server delivers output parameter values only after the result reader is
                // fully read and closed, which DataTable.Load does, so this read has to stay after
                // the Load call.
                totalRecords = parameters.Get<int>(returnParameterName);
                return dt;
            }
        }

        public static int? SavePreDeletionDailyLog(Guid mandator_id, DeletionType actionType, DateTime deleteStart, DateTime deleteEnd, int deletedItems, string log, int? status)
        {
            int? id = null;
            string SQL = "sp_SaveCleanUpDailyLog";

            // For this int-based enum GetHashCode yields the underlying number, so @deleteAction
            // gets e.g. 1 for LoginLog.
            List<SqlParameter> parameters = new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandator_id },
                new SqlParameter("@deleteStart", SqlDbType.DateTime) { Value = deleteStart },
                new SqlParameter("@deleteEnd", SqlDbType.DateTime) { Value = deleteEnd },
                new SqlParameter("@deleteAction", SqlDbType.Int) { Value = actionType.GetHashCode() },
                new SqlParameter("@deletedItems", SqlDbType.Int) { Value = deletedItems },
            };
            
            if (!String.IsNullOrEmpty(log))
            {
                parameters.Add(new SqlParameter
                {
                    ParameterName = "@log",
                    SqlDbType = SqlDbType.NVarChar,
                    Value = log
                });
            }
            if (status.HasValue)
            {
                parameters.Add(new SqlParameter
                {
                    ParameterName = "@status",
                    SqlDbType = SqlDbType.Int,
                    Value = status
                });
            }

            var parameterIdentity = new SqlParameter
            {
                ParameterName = "@dailyLog_id",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Output
            };
            parameters.Add(parameterIdentity);

            using (var dbAccess = new DbAccess())
            {
                var nInsertResult = dbAccess.Execute(SQL, parameters);

                // A result of 0 is treated as success, and only then is the output @dailyLog_id
                // read and converted.
                if (nInsertResult == 0)
                {
                    id = CommonHelper.GetInt(parameterIdentity.Value);
                }
            }

            return id;
        }

        /// <summary>
        /// Replaces the log text of record id and returns true only when the execute result is 0.
        /// </summary>
        public static bool UpdatePreDeletionDailyLog(int id, string log)
        {
            string SQL = "sp_UpdatePreDeletionDailyLog";

            List<SqlParameter> parameters = new List<SqlParameter>
            {
                new SqlParameter("@id", SqlDbType.Int) { Value = id },
                new SqlParameter("@log", SqlDbType.NVarChar) { Value = log }
            };

            using (var dbAccess = new DbAccess())
            {
                if (dbAccess.Execute(SQL, parameters) != 0)
                {
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Returns the text the SQL function gives for this id, or an empty string when the query
        /// yields null; a DBNull result also ends up as an empty string through ToString. The id is
        /// an int, so it is formatted straight into the statement text.
        /// </summary>
        public static string GetDailyLog(int id)
        {
            var sqlText = $"SELECT dbo.fn_GetDailyPreDeleteLogText({id})";
            var log = String.Empty;

            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                var result = connection.ExecuteScalar(sqlText);
                if (result != null)
                {
                    log = result.ToString();
                }
            }
            return log;            
        }
    }
}
