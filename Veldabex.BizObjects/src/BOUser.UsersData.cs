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
        /// One page of the mandator's users with their personal and contact data (loginName, email,
        /// firstName, lastName, title, companyAD, Language_ID, mandator_name, phone, mobile,
        /// streetname, streetnumber, zipcode, town, country), filtered by login (SQL LIKE), last and
        /// first name (null for any), by role and by target group (null for any); numRowsTotal gets
        /// the number of users on all pages.
        /// </summary>
        public static DataTable GetUsersData(Guid mandatorId, AppUser currentUser, SortSpec sortSpec, int page, int pageSize, string loginNameFilter,
            string lastNameFilter, string firstNameFilter, int? roleId, out int numRowsTotal, int? targetGroupId)
        {
            var total = new SqlParameter("@numRowsTotal", SqlDbType.Int) { Direction = ParameterDirection.Output };
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", mandatorId),
                new SqlParameter("@current_user_id", currentUser != null ? (object)currentUser.UserId : DBNull.Value),
                new SqlParameter("@sort", (int)sortSpec),
                new SqlParameter("@page", page),
                new SqlParameter("@pageSize", pageSize),
                new SqlParameter("@loginName", (object)loginNameFilter ?? DBNull.Value),
                new SqlParameter("@lastName", (object)lastNameFilter ?? DBNull.Value),
                new SqlParameter("@firstName", (object)firstNameFilter ?? DBNull.Value),
                new SqlParameter("@role_id", (object)roleId ?? DBNull.Value),
                new SqlParameter("@targetGroup_id", (object)targetGroupId ?? DBNull.Value),
                total
            };
            DataSet ds;
            DbAccess access = new DbAccess();
            try
            {
                int res = access.GetDataSetRows(out ds, "sp_GetUsersData", parameters);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetUsersData", res);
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
