using System;
using Veldabex.Core;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Versioning access to tblVideos: stages a temporary version and removes it again when the edit is
    /// rolled back.
    /// </summary>
    public interface IVideoData
    {
        Result<Core.DTO.Video> CreateTempVersion(Core.DTO.Video video);

        bool RemoveTempVersion(Guid id, int version);
    }
}
