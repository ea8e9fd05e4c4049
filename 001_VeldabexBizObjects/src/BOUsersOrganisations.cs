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
    }
}
