/*
 * Static wrappers around stored procedures that save and read budget amounts per user and year,
 * and per department and year under a mandator. They also list the years that have department
 * budgets and run a per-user statistics query over a date range. Each method builds its own
 * SqlParameter list, opens a fresh DbAccess, runs one procedure, and turns a nonzero status code
 * into a DatabaseException. The connection is closed in a finally block, so it is released on both
 * success and failure. The read methods return the first result table, or null when the procedure
 * produced no table.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using Veldabex.DataAccess;
using Veldabex.BizObjects.Exceptions;

namespace Veldabex.BizObjects
{
    public class BOBudget
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Writes one user's budget for one year through sp_SaveUserBudget; a null amount is still
        /// sent, as SQL NULL, so the procedure always receives all three parameters.
        /// </summary>
        public static void SaveUserBudget(int userId,int year, decimal? amount)
        {
            List<SqlParameter> paramList = new List<SqlParameter>();
            paramList.Add(new SqlParameter("@user_id", userId));
            paramList.Add(new SqlParameter("@year", year));
 
            if (amount.HasValue)
            {
                paramList.Add(new SqlParameter("@amount", amount));
                
            }
            else
            {
                // A SqlParameter whose Value is null is not sent at all, so DBNull.Value is needed
                // to pass an explicit NULL amount.
                paramList.Add(new SqlParameter("@amount", System.DBNull.Value));
            }
            
            DbAccess dbAccess = new DbAccess();
            try
            {
                int rc = dbAccess.Execute("sp_SaveUserBudget", paramList);
                // DbAccess.Execute reports success as 0; any other code, for example 1, becomes a
                // DatabaseException carrying the procedure name and that code.
                if (rc != 0)
                {
                    throw new DatabaseException("sp_SaveUserBudget", rc);
                }
            }
            finally
            {
                // Runs even when the exception above is thrown, so a failed save does not leave
                // the connection open.
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Returns the budget rows for one user, or null when the procedure returns no result set,
        /// so callers must handle both null and an empty table.
        /// </summary>
        public static DataTable SelectUserBudget(int userId)
        {
            List<SqlParameter> paramList = new List<SqlParameter>();
            // The parameter is typed as Int explicitly, rather than having its type inferred from
            // the boxed value as in the other methods.
            SqlParameter param = new SqlParameter("@user_id", SqlDbType.Int);
            param.Value = userId;
            paramList.Add(param);

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds = null;

                int rc = dbAccess.GetDataSetRows(out ds, "sp_GetUserBudget", paramList);
                if (rc != 0)
                {
                     throw new DatabaseException("sp_GetUserBudget", rc);
                }

                // Distinguishes "no result set" (null) from "result set with zero rows" (an empty
                // DataTable returned below).
                if (ds.Tables.Count==0)
                {
                    return null;
                }

                return ds.Tables[0];
            }
            finally
            {
                if (dbAccess!=null)
                {
                    dbAccess.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Department budgets are keyed by mandator, department name and year. A null amount goes
        /// to the procedure as SQL NULL, in the same way as in SaveUserBudget.
        /// </summary>
        public static void SaveDepartmentBudget(Guid mandator_id,string department, int year, decimal? amount)
        {
            List<SqlParameter> paramList = new List<SqlParameter>();
            paramList.Add(new SqlParameter("@mandator_id", mandator_id));
            paramList.Add(new SqlParameter("@department", department));
            paramList.Add(new SqlParameter("@year", year));

            if (amount.HasValue)
            {
                paramList.Add(new SqlParameter("@amount", amount));

            }
            else
            {
                paramList.Add(new SqlParameter("@amount", System.DBNull.Value));
            }

            DbAccess dbAccess = new DbAccess();
            try
            {
                int rc = dbAccess.Execute("sp_SaveDepartmentBudget", paramList);
                if (rc != 0)
                {
                    throw new DatabaseException("sp_SaveDepartmentBudget", rc);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Reads all years' budget rows for one department of a mandator; a nonzero status throws,
        /// and a missing result set yields null.
        /// </summary>
        public static DataTable SelectDepartmentBudget(Guid mandator_id, string department)
        {
            List<SqlParameter> paramList = new List<SqlParameter>();
            paramList.Add(new SqlParameter("@mandator_id", mandator_id));
            paramList.Add(new SqlParameter("@department", department));

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds = null;

                int rc = dbAccess.GetDataSetRows(out ds, "sp_GetDepartmentBudget", paramList);
                if (rc != 0)
                {
                    throw new DatabaseException("sp_GetDepartmentBudget", rc);
                }

                if (ds.Tables.Count == 0)
                {
                    return null;
                }

                return ds.Tables[0];
            }
            finally
            {
                if (dbAccess != null)
                {
                    dbAccess.CloseConnection();
                }
            }
        }

         /// <summary>
         /// Lists the years for which the mandator has department budget data, using the same
         /// first-table-or-null convention as the other reads.
         /// </summary>
         public static DataTable SelectYearsWithDepartmentBudget(Guid mandator_id)
        {
            List<SqlParameter> paramList = new List<SqlParameter>();
            paramList.Add(new SqlParameter("@mandator_id", mandator_id));
            

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds = null;

                int rc = dbAccess.GetDataSetRows(out ds, "sp_GetYearsWithDepartmentBudget", paramList);
                if (rc != 0)
                {
                    throw new DatabaseException("sp_GetYearsWithDepartmentBudget", rc);
                }

                if (ds.Tables.Count == 0)
                {
                    return null;
                }

                return ds.Tables[0];
            }
            finally
            {
                if (dbAccess != null)
                {
                    dbAccess.CloseConnection();
                }
            }
        }



        /// <summary>
        /// Runs sp_StatsGetTrainingCostForUser for one user, restricted by optional start and end
        /// dates, and returns its first table or null.
        /// </summary>
        public static DataTable GetUserBudget(int userId, DateTime? dateRangeStart,
            DateTime? dateRangeEnd)
        {
            List<SqlParameter> paramList = new List<SqlParameter>();
            paramList.Add(new SqlParameter("@user_id", userId));
            // The nullable dates are handed to SqlParameter as they are, not mapped to DBNull the
            // way the save methods map a missing amount.
            paramList.Add(new SqlParameter("@dateRange_start", dateRangeStart));
            paramList.Add(new SqlParameter("@dateRange_end", dateRangeEnd));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds;

                int rc = dbAccess.GetDataSetRows(out ds,
                    "sp_StatsGetTrainingCostForUser", paramList);

                if (rc != 0)
                {
                    throw new DatabaseException("sp_StatsGetTrainingCostForUser", rc);
                }

                if (ds.Tables.Count==0)
                {
                    return null;
                }

                return ds.Tables[0];
            }
            finally
            {
                if (dbAccess!=null)
                {
                    dbAccess.CloseConnection();
                }
            }
        }

        
    }
}
