using System;
using Veldabex.Core;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Versioning access to tblExternalItems: stages a temporary version and removes it again when the edit is
    /// rolled back.
    /// </summary>
    public interface IExternalItemData
    {
        Core.DTO.ExternalItem GetExternalItem(Guid id, Core.Interfaces.IAppUser appUser, int? version);

        Result<Core.DTO.ExternalItem> CreateTempVersion(Core.DTO.ExternalItem item);

        bool RemoveTempVersion(Guid id, int version);
    }
}
