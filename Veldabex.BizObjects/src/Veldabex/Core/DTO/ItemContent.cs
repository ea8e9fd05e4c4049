using System;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// The content row of an item (tblItemContents): the folder its files lie in, below the content
    /// type's folder.
    /// </summary>
    public class ItemContent
    {
        public Guid ItemId { get; set; }

        public Guid MandatorId { get; set; }

        public int Version { get; set; }

        public string Name { get; set; }

        public string ContentTypeFolder { get; set; }
    }
}
