using System;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// The text of a resource in one language.
    /// </summary>
    public class Resource
    {
        public Guid Id { get; set; }

        public int Language_id { get; set; }

        public string Text { get; set; }
    }
}
