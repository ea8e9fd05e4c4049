using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using log4net;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The MS Teams side of a chat object: its Teams chat id and link, and the target groups whose
    /// users are its members.
    /// </summary>
    public class BOChats
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BOChats));

        /// <summary>The Teams chat id and web URL of the chat object; empty texts when it has none.</summary>
        public static Tuple<string, string> GetChatIdAndWebURL(Guid objectId)
        {
            DataTable table = Select("sp_GetChat", objectId);
            if (table == null || table.Rows.Count == 0)
            {
                return Tuple.Create(string.Empty, string.Empty);
            }
            DataRow row = table.Rows[0];
            return Tuple.Create(DbUtil.GetColumnValue(row, "teamsChatId", string.Empty), DbUtil.GetColumnValue(row, "webURL", string.Empty));
        }

        /// <summary>The target groups assigned to the chat object, one row ("id") each.</summary>
        public static DataTable SelectTargetGroups(Guid objectId)
        {
            return Select("sp_GetChatTargetGroups", objectId);
        }

        public static void SaveChat(Guid objectId, string teamsChatId, string webURL)
        {
            Execute("sp_SaveChat", new List<SqlParameter>
            {
                new SqlParameter("@object_id", objectId),
                new SqlParameter("@teamsChatId", (object)teamsChatId ?? DBNull.Value),
                new SqlParameter("@webURL", (object)webURL ?? DBNull.Value)
            });
        }

        /// <summary>Replaces the chat object's target groups with the given ones.</summary>
        public static void SaveAssignedTargetGroups(Guid objectId, IEnumerable<int> targetGroupIds)
        {
            Execute("sp_SaveChatTargetGroups", new List<SqlParameter>
            {
                new SqlParameter("@object_id", objectId),
                DbUtil.Param("@targetGroups", targetGroupIds)
            });
        }

        private static DataTable Select(string procedure, Guid objectId)
        {
            DbAccess objDB = new DbAccess();
            try
            {
                int res = objDB.GetDataSetRows(out DataSet objData, procedure, new List<SqlParameter> { new SqlParameter("@object_id", objectId) });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("Error reading chat", procedure, res);
                return objData.Tables.Count > 0 ? objData.Tables[0] : null;
            }
            finally
            {
                objDB.CloseConnection();
            }
        }

        private static void Execute(string procedure, List<SqlParameter> parameters)
        {
            DbAccess objDB = new DbAccess();
            try
            {
                int res = objDB.Execute(procedure, parameters);
                if (res != (int)DbAccess.ReturnCode.Success)
                {
                    log.ErrorFormat("{0} returned {1}", procedure, res);
                    throw new DatabaseException("Error saving chat", procedure, res);
                }
            }
            finally
            {
                objDB.CloseConnection();
            }
        }
    }
}
