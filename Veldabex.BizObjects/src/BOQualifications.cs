/*
 * Reads and changes the links between items and the qualifications they count towards, each
 * through a stored procedure. SelectByItem reads the links with GetDataSetRows, and AssignItem and
 * RemoveItem both go through Execute, which takes the procedure name as its only difference. Each
 * call opens and closes its own DbAccess, so the methods share no state and need no order of
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Qualifications as items see them: the qualifications an item counts towards.
    /// </summary>
    public class BOQualifications
    {
        /// <summary>
        /// The mandator's qualifications the item is assigned to (id, title).
        /// </summary>
        public static DataTable SelectByItem(Guid mandatorId, Guid itemId)
        {
            // The connection is closed in the finally block, both when a DatabaseException is
            // thrown and when the table is returned from inside the try.
            DbAccess db = new DbAccess();
            try
            {
                DataSet ds;
                int res = db.GetDataSetRows(out ds, "sp_GetQualificationsByItem", new List<SqlParameter>
                {
                    new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandatorId },
                    new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = itemId }
                });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetQualificationsByItem", res);
                // Gives null rather than an empty table where the procedure returns no result set,
                // so callers have to check for null.
                return ds.Tables.Count > 0 ? ds.Tables[0] : null;
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Makes the item count towards the qualification.
        /// </summary>
        public static void AssignItem(Guid qualificationId, Guid itemId, int currentUserId)
        {
            // Sends the same parameters as RemoveItem, so the procedure name alone decides whether
            // the link is made or dropped.
            Execute("sp_AssignItemToQualification", qualificationId, itemId, currentUserId);
        }

        public static void RemoveItem(Guid qualificationId, Guid itemId, int currentUserId)
        {
            Execute("sp_RemoveItemFromQualification", qualificationId, itemId, currentUserId);
        }

        /// <summary>
        /// Any return value other than Success throws a DatabaseException that carries the
        /// procedure name and the code it returned.
        /// </summary>
        private static void Execute(string procedure, Guid qualificationId, Guid itemId, int currentUserId)
        {
            using (var db = new DbAccess())
            {
                int res = db.Execute(procedure, new List<SqlParameter>
                {
                    new SqlParameter("@qualification_id", SqlDbType.UniqueIdentifier) { Value = qualificationId },
                    new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = itemId },
                    new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId }
                });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException(procedure, res);
            }
        }
    }
}
