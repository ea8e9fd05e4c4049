/*
 * Stages and removes temporary versions of an item's organisation-unit rights. Creating one passes
 * the item id and permissions to a stored procedure through DbVersionData and writes the returned
 * version number onto the same object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Versioning of the organisation-unit rights of items (tblItemsOUPermissions).
    /// </summary>
    public class DbAuthorizationData : IItemOUPermissionsData
    {
        public Result<ItemOUPermissions> CreateOUPermissionsTempVersion(ItemOUPermissions permissions)
        {
            var result = DbVersionData.CreateTempVersion("sp_CreateItemOUPermissionsTempVersion", new List<SqlParameter>
            {
                new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = permissions.ItemId },
                DbUtil.Param("@permissions", permissions.Permissions)
            }, permissions.Version);
            // On failure the permissions object keeps its old Version, and only the error is
            // passed on.
            if (result.Failure)
            {
                return Result.Fail<ItemOUPermissions>(result.Error);
            }
            // The caller's instance now holds the number that RemoveOUPermissionsTempVersion needs
            // along with the item id.
            permissions.Version = result.Value;
            return Result.Ok(permissions);
        }

        public bool RemoveOUPermissionsTempVersion(Guid itemId, int version)
        {
            // Rows are matched by item_id. Only the success flag is returned, and any error is
            // dropped.
            return DbVersionData.DeleteTempVersion(itemId, version, "tblItemsOUPermissions", "item_id").Success;
        }
    }
}
