using System;
using Veldabex.Core;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Versioning access to tblModules and the items assigned to a module (tblModuleItems): stages a temporary version and removes it again when the edit is
    /// rolled back.
    /// </summary>
    public interface IModuleData
    {
        Core.DTO.Module GetModule(Guid id, Core.Interfaces.IAppUser appUser, int? version);

        Result<Core.DTO.Module> CreateTempVersion(Core.DTO.Module module);

        bool RemoveTempVersion(Guid id, int version);

        Result<Web.Model.AdminTool.ContentManagement.ModuleItem> CreateAssignedItemsTempVersion(Web.Model.AdminTool.ContentManagement.ModuleItem item);

        bool RemoveAssignedItemsTempVersion(Guid moduleId, int version);
    }
}
