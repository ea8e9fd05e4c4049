using System;
using System.Collections.Generic;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// Outcome of restoring pre-deleted statuses: how many were tried, which were restored, and
    /// the "user / item" lines of restored statuses that had not been selected.
    /// </summary>
    public class StatusRestorationInfo
    {
        public int CountStatusesRestoresAttempted { get; set; }

        public List<Guid> RestoredStatusIds { get; set; } = new List<Guid>();

        public string ExtraRestored { get; set; } = string.Empty;
    }
}
