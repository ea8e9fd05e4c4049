using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Interfaces;
using Veldabex.DataAccess;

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

        /// <summary>
        /// The video item's video data (of the version, or the current one) with how much of it
        /// the user has watched (percent; null where the user has not started it); null where
        /// there is no such video.
        /// </summary>
        public static Video GetVideoWithUser(Guid itemId, int? version, IAppUser appUser, out double? currentStatusPercentage)
        {
            currentStatusPercentage = null;
            DataTable table = DbUtil.SelectTable("sp_GetVideoWithUser", new SqlParameter("@item_id", itemId),
                new SqlParameter("@version", (object)version ?? DBNull.Value), new SqlParameter("@user_id", appUser.UserId));
            if (table.Rows.Count == 0)
                return null;
            DataRow row = table.Rows[0];
            currentStatusPercentage = row.GetColumnValue<double?>("currentStatusPercentage");
            return new Video
            {
                Id = row.GetColumnValue("id", itemId),
                MandatorId = row.GetColumnValue("mandator_id", Guid.Empty),
                Version = row.GetColumnValue("version", 0),
                FolderName = row.GetColumnValue<string>("folderName"),
                FileName = row.GetColumnValue<string>("fileName"),
                LearningObjective = row.GetColumnValue<string>("learningObjective"),
                ThresholdPercent = row.GetColumnValue<int?>("threSholdPercentage"),
                DurationSeconds = row.GetColumnValue("durationSeconds", 0)
            };
        }

        public bool RemoveTempVersion(Guid id, int version)
        {
            return DbVersionData.DeleteTempVersion(id, version, "tblVideos", "id").Success;
        }
    }
}
