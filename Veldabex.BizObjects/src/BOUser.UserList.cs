using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    public partial class BOUser
    {
        /// <summary>
        /// One page of the mandator's users that the current user may see (user_id, lastName,
        /// firstName, loginName, ...), sorted, filtered by last and first name patterns (SQL LIKE;
        /// null for any), by role (0 for any) and by target group (null for any);
        /// numRowsTotal gets the number of users on all pages.
        /// </summary>
        public static DataTable GetUsers(Guid mandatorId, AppUser currentUser, SortSpec sortSpec, int page, int pageSize, string lastNameFilter, string firstNameFilter, int roleId, int? targetGroupId, ref int numRowsTotal)
        {
            var total = new SqlParameter("@numRowsTotal", SqlDbType.Int) { Direction = ParameterDirection.Output };
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", mandatorId),
                new SqlParameter("@current_user_id", currentUser != null ? (object)currentUser.UserId : DBNull.Value),
                new SqlParameter("@sort", (int)sortSpec),
                new SqlParameter("@page", page),
                new SqlParameter("@pageSize", pageSize),
                new SqlParameter("@lastName", (object)lastNameFilter ?? DBNull.Value),
                new SqlParameter("@firstName", (object)firstNameFilter ?? DBNull.Value),
                new SqlParameter("@role_id", roleId > 0 ? (object)roleId : DBNull.Value),
                new SqlParameter("@targetGroup_id", (object)targetGroupId ?? DBNull.Value),
                total
            };
            DataSet ds;
            DbAccess access = new DbAccess();
            try
            {
                int res = access.GetDataSetRows(out ds, "sp_GetUsers", parameters);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetUsers", res);
            }
            finally
            {
                access.CloseConnection();
            }
            numRowsTotal = total.Value is int ? (int)total.Value : 0;
            return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
        }
    }
}
