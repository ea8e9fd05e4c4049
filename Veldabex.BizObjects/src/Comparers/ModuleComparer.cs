using System.Collections.Generic;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// Decides whether an edit changed a module: its versioned row, or the module as the editor shows it.
    /// </summary>
    public static class ModuleComparer
    {
        public static IEqualityComparer<Veldabex.Core.DTO.Module> DataComparer => ModelComparer<Veldabex.Core.DTO.Module>.Data;

        public static IEqualityComparer<Veldabex.Web.Model.AdminTool.ContentManagement.ModuleModel> ViewComparer => ModelComparer<Veldabex.Web.Model.AdminTool.ContentManagement.ModuleModel>.View;
    }
}
