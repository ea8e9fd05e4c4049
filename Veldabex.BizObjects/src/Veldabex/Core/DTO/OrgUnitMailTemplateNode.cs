using System;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// One organisation unit of the tree in which the units of an organisation unit variant of a
    /// mail template are chosen.
    /// </summary>
    public class OrgUnitMailTemplateNode
    {
        public Guid Id { get; set; }
        public Guid? ParentId { get; set; }
        public string Title { get; set; }
        /// <summary>Whether the unit is assigned to this variant.</summary>
        public bool IsAssigned { get; set; }
        /// <summary>Whether the unit is assigned to another variant of the same template.</summary>
        public bool IsAssignedToOtherVariant { get; set; }
    }
}
