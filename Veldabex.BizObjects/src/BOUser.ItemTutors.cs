/*
 * Reads an item's tutors in a mandator through one stored procedure and returns its first result
 * table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    public partial class BOUser
    {
        /// <summary>
        /// The tutors of an item (user_id, Title, FirstName, LastName, Email, IsOnline) in the
        /// mandator.
        /// </summary>
        public static DataTable SelectUsersForItem(Guid item_id, Guid mandator_id)
        {
            DataSet ds;
            DbAccess access = new DbAccess();
            try
            {
                int res = access.GetDataSetRows(out ds, "sp_GetUsersForItem", new List<SqlParameter>
                {
                    new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = item_id },
                    new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandator_id }
                });
                // A return code other than Success becomes a DatabaseException, and the finally
                // block closes the connection either way.
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetUsersForItem", res);
            }
            finally
            {
                access.CloseConnection();
            }
            // The first result table is returned as it stands, with rows in the order the
            // procedure gives them.
            return ds.Tables[0];
        }
    }
}
