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
        /// The user's row (user_id, mandator_id, descUserCn, firstname, lastname, Language_ID, ...),
        /// or null where there is none.
        /// </summary>
        public static DataRow SelectByID(int user_id)
        {
            DataSet ds;
            DbAccess access = new DbAccess();
            try
            {
                int res = access.GetDataSetRows(out ds, "sp_GetUser", new List<SqlParameter>
                {
                    new SqlParameter("@user_id", SqlDbType.Int) { Value = user_id }
                });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetUser", res);
            }
            finally
            {
                access.CloseConnection();
            }
            return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
        }
    }
}
