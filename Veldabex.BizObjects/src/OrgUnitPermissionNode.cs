using Veldabex.Core.Enums;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// An organisation unit of an item's permission tree with the right the unit holds on the item
    /// (null when the unit is not assigned).
    /// </summary>
    public class OrgUnitPermissionNode : OrgUnitNode
    {
        public Right? OrganisationUnitPermission { get; set; }
    }
}
