/*
 * Reads and writes key-value configuration through sp_GetConfiguration and sp_SaveConfiguration. A
 * null mandator id is passed as SQL NULL for the platform-wide scope. The class is a stateless
 * singleton with a private constructor. Each call opens and closes its own DbAccess, and nothing
 * is cached, so every read goes to the database.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using log4net;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Key-value configuration kept in the database, for the whole platform or for one mandator.
    /// </summary>
    public class BOConfiguration
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BOConfiguration));

        /// <summary>
        /// Created once when the type initializes. It holds no fields, so concurrent callers share
        /// nothing but the per-call connections.
        /// </summary>
        public static BOConfiguration Instance { get; } = new BOConfiguration();

        private BOConfiguration()
        {
        }

        /// <summary>
        /// The stored value of a key, or null where none is stored.
        /// </summary>
        public string GetConfiguration(string key, Guid? mandatorId = null)
        {
            var parms = new List<SqlParameter>
            {
                new SqlParameter("@key", key),
                new SqlParameter("@mandator_id", (object)mandatorId ?? DBNull.Value)
            };
            DbAccess db = new DbAccess();
            try
            {
                // The read's return code is not checked, unlike the write in SetConfiguration.
                object value = db.ExecuteScalar("sp_GetConfiguration", parms);
                // No row (null) and a stored NULL (DBNull) both give null; any other column type
                // comes back as its ToString text.
                return value == null || value == DBNull.Value ? null : value.ToString();
            }
            finally
            {
                db.CloseConnection();
            }
        }

        public void SetConfiguration(string key, string value, Guid? mandatorId = null)
        {
            var parms = new List<SqlParameter>
            {
                new SqlParameter("@key", key),
                new SqlParameter("@value", (object)value ?? DBNull.Value),
                new SqlParameter("@mandator_id", (object)mandatorId ?? DBNull.Value)
            };
            DbAccess db = new DbAccess();
            try
            {
                int res = db.Execute("sp_SaveConfiguration", parms);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_SaveConfiguration", res);
                // Logged only after the procedure reports Success.
                log.DebugFormat("Configuration '{0}' saved", key);
            }
            finally
            {
                db.CloseConnection();
            }
        }
    }
}
