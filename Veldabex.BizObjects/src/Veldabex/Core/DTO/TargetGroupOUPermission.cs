using System;
using System.Collections.Generic;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// The organisation-unit permissions of a target group version: the Right value (as int) by
    /// organisation unit id.
    /// </summary>
    public class TargetGroupOUPermission
    {
        public Guid TargetGroupVersioningId { get; set; }

        public int Version { get; set; }

        public Dictionary<Guid, int> Permissions { get; set; }
    }
}
