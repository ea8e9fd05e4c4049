using System;
using System.Collections.Generic;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// The target groups excluded from an item's recertification.
    /// </summary>
    public class RecertificationExcludedTargetGroups
    {
        public Guid ItemId { get; set; }

        public int Version { get; set; }

        public List<int> TargetGroupIds { get; set; }
    }
}
