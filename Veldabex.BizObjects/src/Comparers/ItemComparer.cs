using System.Collections.Generic;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// Decides whether an edit changed an item's versioned row.
    /// </summary>
    public static class ItemComparer
    {
        public static IEqualityComparer<Veldabex.Core.DTO.Item> DataComparer => ModelComparer<Veldabex.Core.DTO.Item>.Data;
    }
}
