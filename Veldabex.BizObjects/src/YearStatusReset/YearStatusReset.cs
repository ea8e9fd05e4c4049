/*
 * Fetches, for one mandator, the table that sp_UsersItemsForStatusReset returns, passing the two
 * notification lead times in weeks and an optional reference date.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.YearStatusReset
{
  public class YearStatusReset
  {
    public static DataTable GetUsersItemsForStatusReset(Guid mandatorId, int firstNotificationWeeks, int secondNotificationWeeks, DateTimeOffset? currentDate = null)
    {

      DbAccess dbAccess = new DbAccess();
      DataSet ds = null;

      // A missing currentDate is passed as a null value; a given one is reduced to its DateTime
      // part, so its offset is dropped.
      List<SqlParameter> sqlParams = new List<SqlParameter>()
      {
        new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandatorId},
        new SqlParameter("@firstNotificationWeeks", SqlDbType.Int) { Value = firstNotificationWeeks},
        new SqlParameter("@secondNotificationWeeks", SqlDbType.Int) { Value = secondNotificationWeeks },
        new SqlParameter("@currentDate", SqlDbType.DateTime) { Value = currentDate.HasValue ? (DateTime?)currentDate.Value.DateTime : null }

      };

      try
      {
        ds = dbAccess.GetDataSetRows("sp_UsersItemsForStatusReset", sqlParams);

        // The first table is returned; if no table comes back, the method returns null.
        if (ds != null && ds.Tables.Count > 0)
        {
          return ds.Tables[0];
        }
      }
      finally
      {
        // The connection is closed even when the procedure call throws.
        if (ds != null)
          ds.Dispose();
        dbAccess.CloseConnection();
      }
      return null;
    }
  }

  
}
