using System;
using System.Collections.Generic;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// The items assigned to a qualification.
    /// </summary>
    public class QualificationItems
    {
        public Guid QualificationId { get; set; }

        public int Version { get; set; }

        public List<Guid> AssignedItems { get; set; }
    }
}
