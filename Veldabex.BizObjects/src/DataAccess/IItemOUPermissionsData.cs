using System;
using Veldabex.Core;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Versioning access to the organisation-unit permissions of an item (tblItemsOUPermissions): stages a temporary version and removes it again when the edit is
    /// rolled back.
    /// </summary>
    public interface IItemOUPermissionsData
    {
        Result<Core.DTO.ItemOUPermissions> CreateOUPermissionsTempVersion(Core.DTO.ItemOUPermissions permissions);

        bool RemoveOUPermissionsTempVersion(Guid itemId, int version);
    }
}
