using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The organisation units users belong to.
    /// </summary>
    public class BOUsersOrganisations
    {
        /// <summary>
        /// The titles of the organisation units of a user that the current user may see; with
        /// report functions the current user sees all of them.
        /// </summary>
        public List<string> GetUserVisibleOrgUnitsTitles(int userId, int currentUserId, bool hasReportFunctions)
        {
            using (var db = new DbAccess())
            {
                DataSet ds = db.GetDataSetRows("sp_GetUserVisibleOrgUnitsTitles", new List<SqlParameter>
                {
                    new SqlParameter("@user_id", userId),
                    new SqlParameter("@currentUser_id", currentUserId),
                    new SqlParameter("@hasReportFunctions", hasReportFunctions)
                });

                if (ds == null || ds.Tables.Count == 0)
                {
                    return new List<string>();
                }

                return ds.Tables[0].Rows.Cast<DataRow>().Select(r => r["title"].ToString()).ToList();
            }
        }
    }
}
