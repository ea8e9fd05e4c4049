using System;
using System.Collections.Generic;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// The target groups assigned to a qualification.
    /// </summary>
    public class QualificationTargetGroups
    {
        public Guid QualificationId { get; set; }

        public int Version { get; set; }

        public List<int> TargetGroups { get; set; }
    }
}
