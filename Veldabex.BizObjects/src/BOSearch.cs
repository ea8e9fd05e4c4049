using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The stored results of the learners' searches.
    /// </summary>
    public class BOSearch
    {
        /// <summary>
        /// Deletes the stored search results that hold the item, so that the next search finds
        /// the item as it is now; all stored results when item_id is null.
        /// </summary>
        public static void DeleteSearchResultsPhysical(Guid? item_id)
        {
            using (var db = new DbAccess())
            {
                db.Execute("sp_DeleteSearchResultsPhysical", new List<SqlParameter> { new SqlParameter("@item_id", (object)item_id ?? System.DBNull.Value) });
            }
        }
    }
}
