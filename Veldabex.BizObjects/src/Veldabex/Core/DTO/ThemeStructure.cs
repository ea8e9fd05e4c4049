using System;
using System.Collections.Generic;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// The item structure of a theme (its organisation's items), versioned with the theme.
    /// </summary>
    public class ThemeStructure
    {
        public Guid Theme_id { get; set; }

        public int Version { get; set; }

        public List<ThemeStructureRow> Rows { get; set; }
    }
}
