using System;
using Veldabex.Core;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Versioning access to target groups (tblTargetGroup) and their organisation-unit permissions: stages a temporary version and removes it again when the edit is
    /// rolled back.
    /// </summary>
    public interface ITargetGroupData
    {
        Result<Core.DTO.TargetGroup> CreateTempVersion(Core.DTO.TargetGroup targetGroup);

        bool RemoveTempVersion(Guid versioningId, int version);

        Result<Core.DTO.TargetGroupOUPermission> CreateOUPermissionsTempVersion(Core.DTO.TargetGroupOUPermission permission);

        bool RemoveOUPermissionsTempVersion(Guid targetGroupVersioningId, int version);
    }
}
