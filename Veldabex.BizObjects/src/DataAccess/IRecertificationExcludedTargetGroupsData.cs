using System;
using Veldabex.Core;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Versioning access to the target groups excluded from an item's recertification
    /// (tblRecertificationExcludedTargetGroups): stages a temporary version and removes it again when the edit is
    /// rolled back.
    /// </summary>
    public interface IRecertificationExcludedTargetGroupsData
    {
        Result<Core.DTO.RecertificationExcludedTargetGroups> CreateTempVersion(Core.DTO.RecertificationExcludedTargetGroups excluded);

        bool RemoveTempVersion(Guid itemId, int version);
    }
}
