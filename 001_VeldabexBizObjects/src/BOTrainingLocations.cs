using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The venues of trainings.
    /// </summary>
    public class BOTrainingLocations
    {
        /// <summary>
        /// The venue's row (id, title, address, email ...); a row of DBNull values where there is
        /// no such venue.
        /// </summary>
        public static DataRow GetTrainingLocation(Guid trainingLocationId)
        {
            DataSet ds;
            using (var db = new DbAccess())
            {
                int res = db.GetDataSetRows(out ds, "sp_GetTrainingLocation", new List<SqlParameter> { new SqlParameter("@id", trainingLocationId) });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetTrainingLocation", res);
            }
            DataTable table = ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
            if (!table.Columns.Contains("id"))
                table.Columns.Add("id", typeof(Guid));
            return table.Rows.Count > 0 ? table.Rows[0] : table.NewRow();
        }
    }
}
