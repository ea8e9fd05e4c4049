using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Video items: the versioning of their video data (tblVideos).
    /// </summary>
    public class BOVideos : IVideoData
    {
        /// <summary>
        /// Stages a temporary version of the video data; the procedure hands the version's number
        /// back.
        /// </summary>
        public Result<Video> CreateTempVersion(Video video)
        {
            var result = DbVersionData.CreateTempVersion("sp_CreateVideoTempVersion", new List<SqlParameter>
            {
                new SqlParameter("@id", video.Id),
                new SqlParameter("@mandator_id", video.MandatorId),
                new SqlParameter("@folderName", (object)video.FolderName ?? DBNull.Value),
                new SqlParameter("@fileName", (object)video.FileName ?? DBNull.Value)
            }, video.Version);
            if (result.Failure)
            {
                return Result.Fail<Video>(result.Error);
            }
            video.Version = result.Value;
            return Result.Ok(video);
        }

        public bool RemoveTempVersion(Guid id, int version)
        {
            return DbVersionData.DeleteTempVersion(id, version, "tblVideos", "id").Success;
        }
    }
}
