using System.Collections.Generic;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// Decides whether an edit changed a theme's versioned row.
    /// </summary>
    public static class ThemeComparer
    {
        public static IEqualityComparer<Veldabex.Core.DTO.Theme> DataComparer => ModelComparer<Veldabex.Core.DTO.Theme>.Data;
    }
}
