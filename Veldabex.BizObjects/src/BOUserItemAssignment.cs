/*
 * Adds or removes a direct assignment of an item to a user by calling a stored procedure. Both
 * public methods hand their procedure name to Run, which opens a DbAccess, executes it and returns
 * true only when the return code equals Success. A SqlException is logged and turned into false,
 * so callers get the same false for a database error as for a non-success code.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using log4net;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Direct assignments of an item to a user, made by a booking without an approval step.
    /// </summary>
    public class BOUserItemAssignment
    {
        /// <summary>
        /// Shared by all calls and used only on the SqlException path.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(BOUserItemAssignment));

        public static bool CreateDirectAssignment(int user_id, Guid item_id)
        {
            return Run("sp_SaveDirectAssignment", user_id, item_id);
        }

        public static bool DeleteDirectAssignment(int user_id, Guid item_id)
        {
            return Run("sp_DeleteDirectAssignment", user_id, item_id);
        }

        private static bool Run(string procedureName, int user_id, Guid item_id)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@user_id", user_id));
            parameters.Add(new SqlParameter("@item_id", item_id));
            DbAccess db = new DbAccess();
            try
            {
                // Any return code other than Success gives false without a log entry.
                return db.Execute(procedureName, parameters) == (int)DbAccess.ReturnCode.Success;
            }
            catch (SqlException e)
            {
                log.Error($"{procedureName} failed for user {user_id} and item {item_id}", e);
                return false;
            }
            finally
            {
                // Runs after the return value is computed, and also when an exception other than
                // SqlException escapes uncaught.
                db.CloseConnection();
            }
        }
    }
}
