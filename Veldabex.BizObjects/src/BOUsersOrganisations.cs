using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Veldabex.Core.DTO;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The organisation units users are assigned to.
    /// </summary>
    public class BOUsersOrganisations
    {
        public static List<Guid> GetUserAssignedOrgUnits(int userId)
        {
            return GetUserAssignedOrgUnitsPositions(userId).Select(p => p.OrganisationUnitId).ToList();
        }

        public static List<UserOrgUnitPosition> GetUserAssignedOrgUnitsPositions(int userId)
        {
            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                return conn.Query<UserOrgUnitPosition>("sp_GetUserAssignedOrgUnits", new { user_id = userId }, commandType: CommandType.StoredProcedure, commandTimeout: Database.CommandTimeout).ToList();
            }
        }

        /// <summary>
        /// The titles of the organisation units of a user that the current user may see; with
        /// report functions the current user sees all of them.
        /// </summary>
        public List<string> GetUserVisibleOrgUnitsTitles(int userId, int currentUserId, bool hasReportFunctions)
        {
            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                return conn.Query<string>("sp_GetUserVisibleOrgUnitsTitles", new { user_id = userId, currentUser_id = currentUserId, hasReportFunctions }, commandType: CommandType.StoredProcedure, commandTimeout: Database.CommandTimeout).ToList();
            }
        }
    }
}
