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
    }
}
