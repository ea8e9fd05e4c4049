using System.Collections.Generic;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// Decides whether an edit changed an external item's versioned row.
    /// </summary>
    public static class ExternalItemComparer
    {
        public static IEqualityComparer<Veldabex.Core.DTO.ExternalItem> DataComparer => ModelComparer<Veldabex.Core.DTO.ExternalItem>.Data;
    }
}
