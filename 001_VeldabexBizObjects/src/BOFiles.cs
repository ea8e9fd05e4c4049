using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Files stored in the database.
    /// </summary>
    public class BOFiles
    {
        /// <summary>
        /// The file's row, or null where there is none.
        /// </summary>
        public static DataRow SelectFile(Guid fileId)
        {
            DataSet ds;
            DbAccess db = new DbAccess();
            try
            {
                int res = db.GetDataSetRows(out ds, "sp_GetFile", new List<SqlParameter> { new SqlParameter("@id", fileId) });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetFile", res);
            }
            finally
            {
                db.CloseConnection();
            }
            return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
        }

        /// <summary>
        /// The address at which the application hands out a stored file; inline files (images)
        /// are shown in the page rather than downloaded.
        /// </summary>
        public static string GetFileURL(string urlRoot, string fileId, bool inline)
        {
            return CommonHelper.GetFullAppUrl("/File/Get", new { id = fileId, inline }, urlRoot);
        }
    }
}
