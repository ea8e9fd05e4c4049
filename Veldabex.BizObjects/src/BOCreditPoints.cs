using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    public partial class BOCreditPoints
    {
        /// <summary>
        /// An item's requalification period type (the item's requalificationPeriodType; items
        /// without requalification are saved with 0).
        /// </summary>
        public enum RequalificationType
        {
            None = 0,
            Yearly = 1
        }

        /// <summary>
        /// The user's requalification state in the item (requalificationPeriodType,
        /// newcreditPointsSpanMonths, readyForNewScoreDate, lastScoreDate, educationTime ...) in the
        /// given version or the current one; null where there is none.
        /// </summary>
        /// <summary>
        /// The user's education time entries (item_id, titleForLearners, startDate, endDate,
        /// educationTime, isExternal) in the qualification within [fromDate, untilDate);
        /// onlyExternal keeps only those of external items.
        /// </summary>
        public static DataTable GetUsersCreditPoints(int user_id, DateTime fromDate, DateTime untilDate, Guid qualification_id, bool onlyExternal)
        {
            return DbUtil.SelectTable("sp_GetUsersCreditPoints", new SqlParameter("@user_id", user_id), new SqlParameter("@fromDate", fromDate),
                new SqlParameter("@untilDate", untilDate), new SqlParameter("@qualification_id", qualification_id), new SqlParameter("@onlyExternal", onlyExternal));
        }

        public static DataRow GetUserItemRequalificationInfo(int user_id, Guid item_id, int? version)
        {
            DataSet ds;
            DbAccess db = new DbAccess();
            try
            {
                int res = db.GetDataSetRows(out ds, "sp_GetUserItemRequalificationInfo", new List<SqlParameter>
                {
                    new SqlParameter("@user_id", SqlDbType.Int) { Value = user_id },
                    new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = item_id },
                    new SqlParameter("@version", SqlDbType.Int) { Value = (object)version ?? DBNull.Value }
                });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetUserItemRequalificationInfo", res);
            }
            finally
            {
                db.CloseConnection();
            }
            return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
        }

        /// <summary>
        /// The education time the user is credited with for taking part in the item now: the item's
        /// education time when the user may score it again (no requalification date or one that has
        /// passed), else 0; null where the user has no requalification state in the item.
        /// </summary>
        public static int? CanUserScoreItem(Guid item_id, int user_id)
        {
            DataRow info = GetUserItemRequalificationInfo(user_id, item_id, null);
            if (info == null)
                return null;
            DateTime? readyForNewScoreDate = CommonHelper.GetDate(info["readyForNewScoreDate"]);
            return readyForNewScoreDate == null || readyForNewScoreDate.Value <= Database.GetDatabaseTime()
                ? CommonHelper.GetInt(info["educationTime"], 0)
                : 0;
        }
    }
}
