using System;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Authorization;
using Veldabex.BizObjects.Configuration;
using Veldabex.Core.Enums;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    public partial class TrainingEventModel : ItemModel, ICloneable, IRelatedAuthorization, IAuthorized
    {
        /// <summary>
        /// The rights a new training event gets: the item authorization defaults of the mandator
        /// that created it, else of its training title's mandator.
        /// </summary>
        public Right OrgUnitRightDefaultValue => AuthorizationDefaults.GetOrgUnitValue(ItemType.TrainingEvent);

        public Right GlobalRightDefaultValue => AuthorizationDefaults.GetGlobalValue(ItemType.TrainingEvent);

        private ItemAuthorizationSettings AuthorizationDefaults =>
            BOMandator.GetMandator(_createdByMandator != Guid.Empty ? _createdByMandator : (Guid)BOTraining.SelectTitle(TrainingTitleID)["mandator_id"])
                .VeldabexSettings.AdminTool.DefaultValues.ItemAuthorization;
    }
}
