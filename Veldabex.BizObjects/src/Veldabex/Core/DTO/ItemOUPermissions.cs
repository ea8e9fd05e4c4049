using System;
using System.Collections.Generic;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// The organisation-unit permissions of an item: the Right value (as int) by organisation unit id.
    /// </summary>
    public class ItemOUPermissions
    {
        public Guid ItemId { get; set; }

        public int Version { get; set; }

        public Dictionary<Guid, int> Permissions { get; set; }
    }
}
