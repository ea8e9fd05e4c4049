using System;
using Veldabex.Core;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Versioning access to tblObjects: stages a temporary version of an object and removes it
    /// again when the edit is rolled back.
    /// </summary>
    public interface IObjectData
    {
        Result<Core.DTO.Object> CreateTempVersion(Core.DTO.Object obj, int currentUserId);

        bool RemoveTempVersion(Guid id, int version);
    }
}
