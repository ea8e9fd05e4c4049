using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using log4net;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Texts kept as resources in several languages (topic areas, rating categories): read by
    /// the resource's id, written one language at a time.
    /// </summary>
    internal static class LocalizedTexts
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LocalizedTexts));

        /// <summary>
        /// The resource's texts; none for a resource that does not exist yet (null id).
        /// </summary>
        public static Result<List<Resource>> Get(Guid? resourceId)
        {
            if (!resourceId.HasValue)
            {
                return Result.Ok(new List<Resource>());
            }
            try
            {
                using (IDbConnection connection = Database.CreateConnection())
                {
                    connection.Open();
                    return Result.Ok(connection.Query<Resource>("sp_GetResourceTexts", new { resource_id = resourceId.Value },
                        null, true, Database.CommandTimeout, CommandType.StoredProcedure).ToList());
                }
            }
            catch (SqlException e)
            {
                log.Error("sp_GetResourceTexts failed", e);
                return Result.Fail<List<Resource>>("SqlException occurred calling sp_GetResourceTexts, check the log for details.");
            }
        }

        /// <summary>
        /// Writes the texts by language into the resource (a new one when resourceId is null) and
        /// returns its id.
        /// </summary>
        public static Guid Save(Guid? resourceId, Dictionary<int, string> texts)
        {
            Guid id = resourceId ?? Guid.NewGuid();
            using (var db = new DbAccess())
            {
                foreach (var text in texts)
                {
                    db.Execute("sp_SaveResourceText", new List<SqlParameter>
                    {
                        new SqlParameter("@resource_id", SqlDbType.UniqueIdentifier) { Value = id },
                        new SqlParameter("@language_id", SqlDbType.Int) { Value = text.Key },
                        new SqlParameter("@text", SqlDbType.NVarChar) { Value = (object)text.Value ?? DBNull.Value }
                    });
                }
            }
            return id;
        }
    }
}
