using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The hotels offered with trainings.
    /// </summary>
    public class BOHotels
    {
        /// <summary>
        /// The hotels of a training event (with their e-mail addresses); with a user, as booked for
        /// that user.
        /// </summary>
        public static DataTable GetHotelsForTrainingEvent(Guid trainingId, int? userId = null)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@training_id", trainingId),
                new SqlParameter("@user_id", SqlDbType.Int) { Value = (object)userId ?? DBNull.Value }
            };
            DataSet ds;
            using (var db = new DbAccess())
            {
                int res = db.GetDataSetRows(out ds, "sp_GetHotelsForTrainingEvent", parameters);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetHotelsForTrainingEvent", res);
            }
            return ds.Tables.Count > 0 ? ds.Tables[0] : null;
        }
    }
}
