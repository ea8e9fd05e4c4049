using System;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// One organisation unit of a tree (a row of sp_GetOrgUnitsInfo); IsAssigned says whether
    /// the unit is one of those asked for.
    /// </summary>
    public class OrgUnitNode
    {
        public Guid Id { get; set; }

        public Guid? ParentId { get; set; }

        public string Title { get; set; }

        public int NodeType { get; set; }

        public bool IsAssigned { get; set; }
    }
}
