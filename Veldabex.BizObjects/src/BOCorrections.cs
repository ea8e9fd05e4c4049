using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Corrections of users' item statuses by an administrator.
    /// </summary>
    public static class BOCorrections
    {
        /// <summary>
        /// The user's current status record on the item (id, status ...); null when there is none.
        /// </summary>
        public static DataRow GetUserItemHistoryStatus(Guid item_id, int user_id)
        {
            using (DbAccess db = new DbAccess())
            {
                DataSet ds = db.GetDataSetRows("sp_GetUserItemHistoryStatus", new List<SqlParameter>
                {
                    new SqlParameter("@item_id", item_id),
                    new SqlParameter("@user_id", user_id)
                });
                return ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
            }
        }

        /// <summary>
        /// Removes a status record of a user on an item; false when it was not removed.
        /// </summary>
        public static bool RemoveUserItemStatus(Guid id)
        {
            using (DbAccess db = new DbAccess())
            {
                return db.Execute("sp_RemoveUserItemStatus", new List<SqlParameter> { new SqlParameter("@id", id) }) == (int)DbAccess.ReturnCode.Success;
            }
        }
    }
}
