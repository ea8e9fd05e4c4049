using System.Collections.Generic;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// Decides whether an edit changed a link's versioned row.
    /// </summary>
    public static class LinkComparer
    {
        public static IEqualityComparer<Veldabex.Core.DTO.Link> DataComparer => ModelComparer<Veldabex.Core.DTO.Link>.Data;
    }
}
