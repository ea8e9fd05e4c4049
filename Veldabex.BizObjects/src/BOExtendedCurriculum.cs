using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using log4net;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// An extended curriculum: a module whose tabs are training titles, one course of each to be
    /// booked together.
    /// </summary>
    public class BOExtendedCurriculum
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BOExtendedCurriculum));

        /// <summary>
        /// The training titles of the module's tabs, in tab order.
        /// </summary>
        public List<Guid> GetTrainingTitleTabsForXtcModule(Guid module_id)
        {
            using (DbAccess db = new DbAccess())
            {
                DataSet ds = db.GetDataSetRows("sp_GetTrainingTitleTabsForXtcModule", new List<SqlParameter> { new SqlParameter("@module_id", module_id) });
                if (ds == null || ds.Tables.Count == 0)
                {
                    log.WarnFormat("No training titles found for module {0}", module_id);
                    return new List<Guid>();
                }
                return ds.Tables[0].AsEnumerable().Select(row => CommonHelper.GetGuid(row["trainingTitle_id"])).ToList();
            }
        }
    }
}
