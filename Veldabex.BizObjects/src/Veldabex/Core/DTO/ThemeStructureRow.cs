using System;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// One entry of a theme's item structure.
    /// </summary>
    public class ThemeStructureRow
    {
        public string Identifier { get; set; }

        public string ParentIdentifier { get; set; }

        public string Title { get; set; }

        public string Href { get; set; }

        public int SortOrder { get; set; }
    }
}
