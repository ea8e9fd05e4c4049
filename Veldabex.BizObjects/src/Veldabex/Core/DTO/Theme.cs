using System;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// One row of tblThemes as it is versioned.
    /// </summary>
    public class Theme
    {
        public Guid Id { get; set; }

        public Guid MandatorId { get; set; }

        public int Version { get; set; }

        public string FolderName { get; set; }

        public string PlayerId { get; set; }

        public int? ThemeWidth { get; set; }

        public int? ThemeHeight { get; set; }
    }
}
