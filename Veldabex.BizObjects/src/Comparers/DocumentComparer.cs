using System.Collections.Generic;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// Decides whether an edit changed a document's versioned row.
    /// </summary>
    public static class DocumentComparer
    {
        public static IEqualityComparer<Veldabex.Core.DTO.Document> DataComparer => ModelComparer<Veldabex.Core.DTO.Document>.Data;
    }
}
