using System;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// One row of tblLinks as it is versioned.
    /// </summary>
    public class Link
    {
        public Guid Id { get; set; }

        public Guid MandatorId { get; set; }

        public int Version { get; set; }

        public Guid? CategoryId { get; set; }

        public string Url { get; set; }
    }
}
