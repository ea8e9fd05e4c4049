using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The organisation units of a mandator.
    /// </summary>
    public class BOOrganisationUnits
    {
        /// <summary>
        /// The unit's row (with its own and its parent's group mailbox), or null where the mandator
        /// has no such unit.
        /// </summary>
        public static DataRow GetOrganisationUnit(Guid mandatorId, Guid organisationUnitId)
        {
            DataSet ds;
            DbAccess db = new DbAccess();
            try
            {
                int res = db.GetDataSetRows(out ds, "sp_GetOrganisationUnit", new List<SqlParameter>
                {
                    new SqlParameter("@mandator_id", mandatorId),
                    new SqlParameter("@organisationUnit_id", organisationUnitId)
                });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetOrganisationUnit", res);
            }
            finally
            {
                db.CloseConnection();
            }
            return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
        }

        /// <summary>
        /// The organisation units (id, parent_id, mandator_id, title) that may book events of the
        /// training title, from the mandator's (and the mandators it is shared with) root units down.
        /// </summary>
        public static DataTable GetOrganisationUnitsTreeForTraining(Guid mandatorId, Guid trainingTitleId)
        {
            return DbUtil.SelectTable("sp_GetOrganisationUnitsTreeForTraining", new SqlParameter("@mandator_id", mandatorId),
                new SqlParameter("@trainingTitle_id", trainingTitleId));
        }
    }
}
