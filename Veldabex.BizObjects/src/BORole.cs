using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using log4net;
using Veldabex.BizObjects.Exceptions;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The roles that users hold; a higher role id is a higher role.
    /// </summary>
    public class BORole
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BORole));

        /// <summary>The role of the platform (super) administrators.</summary>
        public const int PlattformAdminRoleId = 100;

        /// <summary>
        /// The roles (id, shortcut, description) of a user in a mandator; user 0 gives every role.
        /// </summary>
        public static DataTable Select(int userId, Guid mandatorId)
        {
            DataSet ds;
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@user_id", userId > 0 ? (object)userId : DBNull.Value),
                new SqlParameter("@mandator_id", mandatorId != Guid.Empty ? (object)mandatorId : DBNull.Value)
            };
            DbAccess access = new DbAccess();
            try
            {
                int res = access.GetDataSetRows(out ds, "sp_GetRoles", parameters);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("Error reading roles", "sp_GetRoles", res);
            }
            finally
            {
                access.CloseConnection();
            }
            return ds.Tables[0];
        }

        public static bool IsPlattformAdmin(int userId, Guid mandatorId)
        {
            return RoleIds(userId, mandatorId).Contains(PlattformAdminRoleId);
        }

        /// <summary>
        /// Platform administrators, and users holding a role that the mandator grants the system
        /// administration functions.
        /// </summary>
        public static bool IsAdminOrPlattformAdmin(int userId, Guid mandatorId)
        {
            var roleIds = RoleIds(userId, mandatorId);
            return roleIds.Contains(PlattformAdminRoleId)
                || IsAnyAdminRole(roleIds, BOMandator.GetMandator(mandatorId).RoleFunctionGrid);
        }

        private static bool IsAnyAdminRole(IEnumerable<int> roleIds, RoleFunctionGrid grid)
        {
            return roleIds.Any(roleId => grid.GetRightByRoleIDAndFunctionShortcut(roleId, Function.SysAdminFunctions.ToString()));
        }

        /// <summary>
        /// Whether the mandator grants the role any function of the question pool's management.
        /// </summary>
        public static bool HasRoleAnyQuestionManagementFunction(int roleId, Guid mandatorId)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@role_id", roleId),
                new SqlParameter("@mandator_id", mandatorId)
            };
            DbAccess access = new DbAccess();
            try
            {
                object value = access.ExecuteScalar("sp_GetRoleHasQuestionManagementFunction", parameters);
                return CommonHelper.GetBool(value, false);
            }
            finally
            {
                access.CloseConnection();
            }
        }

        /// <summary>
        /// The mandator's grid of roles and functions, in the table layout that
        /// <see cref="RoleFunctionGrid"/> reads.
        /// </summary>
        public static RoleFunctionGrid GetRoleFunctionGrid(Guid mandatorId)
        {
            DataSet ds;
            DbAccess access = new DbAccess();
            try
            {
                int res = access.GetDataSetRows(out ds, "sp_GetRoleFunctionGrid", new List<SqlParameter> { new SqlParameter("@mandator_id", mandatorId) });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("Error reading the role function grid", "sp_GetRoleFunctionGrid", res);
            }
            finally
            {
                access.CloseConnection();
            }
            log.DebugFormat("Role function grid of mandator {0} loaded", mandatorId);
            return new RoleFunctionGrid(ds);
        }

        private static List<int> RoleIds(int userId, Guid mandatorId)
        {
            return Select(userId, mandatorId).Rows.Cast<DataRow>().Select(row => (int)row["id"]).ToList();
        }
    }
}
