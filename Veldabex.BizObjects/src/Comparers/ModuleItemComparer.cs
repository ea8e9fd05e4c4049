using System.Collections.Generic;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// Compares the items assigned to a module, entry by entry.
    /// </summary>
    public static class ModuleItemComparer
    {
        public static IEqualityComparer<Veldabex.Web.Model.AdminTool.ContentManagement.ModuleItem> DataComparer => ModelComparer<Veldabex.Web.Model.AdminTool.ContentManagement.ModuleItem>.Data;
    }
}
