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
        /// The code of the user's session in the virtual classroom booking of a training event;
        /// null where the user has none.
        /// </summary>
        public static string GetTrainingEventUserSessionCode(int user_id, Guid training_id)
        {
            using (DbAccess db = new DbAccess())
            {
                DataSet ds = db.GetDataSetRows("sp_GetTrainingEventUserSessionCode", new List<SqlParameter>
                {
                    new SqlParameter("@user_id", user_id),
                    new SqlParameter("@training_id", training_id)
                });
                return ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 && !ds.Tables[0].Rows[0].IsNull("viteroSessionCode")
                    ? ds.Tables[0].Rows[0]["viteroSessionCode"].ToString()
                    : null;
            }
        }

        /// <summary>
        /// The expectations the booked users of a training event gave (user_id, lastname, firstname,
        /// expectations ...).
        /// </summary>
        public static DataTable GetTrainingUsersExpectations(Guid training_id)
        {
            DataSet ds;
            DbAccess db = new DbAccess();
            try
            {
                int res = db.GetDataSetRows(out ds, "sp_GetTrainingUsersExpectations", new List<SqlParameter> { new SqlParameter("@training_id", training_id) });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetTrainingUsersExpectations", res);
            }
            finally
            {
                db.CloseConnection();
            }
            return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
        }
    }
}
