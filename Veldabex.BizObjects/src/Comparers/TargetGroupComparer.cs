using System.Collections.Generic;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// Decides whether an edit changed a target group's versioned row.
    /// </summary>
    public static class TargetGroupComparer
    {
        public static IEqualityComparer<Veldabex.Core.DTO.TargetGroup> DataComparer => ModelComparer<Veldabex.Core.DTO.TargetGroup>.Data;
    }
}
