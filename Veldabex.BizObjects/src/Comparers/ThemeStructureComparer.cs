using System.Collections.Generic;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// Decides whether a theme's item structure changed.
    /// </summary>
    public static class ThemeStructureComparer
    {
        public static IEqualityComparer<Veldabex.Core.DTO.ThemeStructure> DataComparer => ModelComparer<Veldabex.Core.DTO.ThemeStructure>.Data;
    }
}
