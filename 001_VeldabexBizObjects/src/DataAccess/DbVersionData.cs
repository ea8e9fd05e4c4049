using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using log4net;
using Veldabex.Core;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Database side of versioning: the temporary versions staged while an edit is saved.
    /// </summary>
    public class DbVersionData
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DbVersionData));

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

                if (retVal != 0)
                {
                    return Result.Fail(string.Format("Call to {0} failed with return value {1}", spName, retVal));
                }
            }

            return Result.Ok();
        }
    }
}
