using System;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// One row of tblVideos as it is versioned.
    /// </summary>
    public class Video
    {
        public Guid Id { get; set; }

        public Guid MandatorId { get; set; }

        public int Version { get; set; }

        public string FolderName { get; set; }

        public string FileName { get; set; }

        public string LearningObjective { get; set; }

        /// <summary>The percentage of the video a learner has to watch.</summary>
        public int? ThresholdPercent { get; set; }

        public int DurationSeconds { get; set; }
    }
}
