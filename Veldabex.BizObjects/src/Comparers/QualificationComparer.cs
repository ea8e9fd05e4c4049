using System.Collections.Generic;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// Decides whether an edit changed a qualification's versioned row.
    /// </summary>
    public static class QualificationComparer
    {
        public static IEqualityComparer<Veldabex.Core.DTO.Qualification> DataComparer => ModelComparer<Veldabex.Core.DTO.Qualification>.Data;
    }
}
