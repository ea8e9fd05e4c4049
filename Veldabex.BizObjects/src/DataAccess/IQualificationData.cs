using System;
using Veldabex.Core;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Versioning access to tblQualifications and the items and target groups assigned to a
    /// qualification: stages a temporary version and removes it again when the edit is
    /// rolled back.
    /// </summary>
    public interface IQualificationData
    {
        Result<Core.DTO.Qualification> CreateTempVersion(Core.DTO.Qualification qualification);

        bool RemoveTempVersion(Guid id, int version);

        Result<Core.DTO.QualificationItems> CreateAssignedItemsTempVersion(Core.DTO.QualificationItems items);

        bool RemoveAssignedItemsTempVersion(Guid qualificationId, int version);

        Result<Core.DTO.QualificationTargetGroups> CreateTargetGroupsTempVersion(Core.DTO.QualificationTargetGroups targetGroups);

        bool RemoveTargetGroupsTempVersion(Guid qualificationId, int version);
    }
}
