using System.Collections.Generic;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// Decides whether an edit changed a video's versioned row.
    /// </summary>
    public static class VideoComparer
    {
        public static IEqualityComparer<Veldabex.Core.DTO.Video> DataComparer => ModelComparer<Veldabex.Core.DTO.Video>.Data;
    }
}
