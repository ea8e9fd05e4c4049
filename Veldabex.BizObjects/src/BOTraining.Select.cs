using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    public partial class BOTraining
    {
        /// <summary>
        /// The training's row of the mandator (title, dates, organizer_id, trainingLocation_id,
        /// notificationMailAddresses ...), in the given version, as the user sees it; null where there
        /// is none.
        /// </summary>
        public static DataRow Select(Guid mandatorId, Guid trainingId, int? version = null, int? userId = null)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", mandatorId),
                new SqlParameter("@training_id", trainingId),
                new SqlParameter("@version", SqlDbType.Int) { Value = (object)version ?? DBNull.Value },
                new SqlParameter("@user_id", SqlDbType.Int) { Value = (object)userId ?? DBNull.Value }
            };
            DataSet ds;
            using (var db = new DbAccess())
            {
                int res = db.GetDataSetRows(out ds, "sp_GetTraining", parameters);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetTraining", res);
            }
            return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
        }
    }
}
