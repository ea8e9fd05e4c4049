/*
 * Holds one dependency found for an organisation unit: the dependency kind, the dependent item's
 * optional type and its title, and a code key for the unit's title.
 */
using Veldabex.Core.Enums;
using Veldabex.Core.Enums.Validation;

namespace Veldabex.BizObjects.Model.AdminTool.ValidationModels
{
    public class OrganisationUnitValidationModel
    {
        public OrganisationUnitDependencies OrganisationUnitDependency { get; set; }

        public ItemType? DependentItemType { get; set; }

        public string DependentItemTitle { get; set; }

        public string OrganisationUnitTitleCodekey { get; set; }
    }
}
