/*
 * Loads and saves an external item category as a generic object record through BOObjects. Only the
 * title and the modification data are kept on top of ObjectModel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using log4net;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// Represents a model object that contains informations on a external item category.
    /// </summary>
    [Serializable]
    public class ExternalItemCategoryModel : ObjectModel
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ExternalItemCategoryModel));

        #region Constructors
        /// <summary>
        /// A given version is passed to BOObjects.GetObject on load; null is passed as it is.
        /// </summary>
        public ExternalItemCategoryModel(int? version = null)
        {
            this.Version = version;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Adds no checks of its own and returns the base results as a list.
        /// </summary>
        public override System.Collections.Generic.List<System.ComponentModel.DataAnnotations.ValidationResult> Validate(ValidationContext validationContext, Mandator mandator)
        {
            return base.Validate(validationContext, mandator).ToList();
        }

        protected override void LoadDataFromDatabase(AppUser currentUser)
        {
            // With no id, or with no row found below, a warning is logged and the current values
            // stay as they are.
            if (!this.Id.HasValue)
            {
                log.Warn("LoadDataFromDatabase() called when Id is null");
                return;
            }

            var row = BOObjects.GetObject(this.Id.Value, this.Version);
            if (row == null)
            {
                log.WarnFormat("Failed to retrieve ExternalItemCategory for Id '{0}' when calling LoadFromDatabase.", this.Id.Value);
                return;
            }

            this.Title = row["Title"].ToString();
            this.ModifiedData = new ModifiedData(row);
        }

        protected override void SaveDataToDatabase(AppUser currentUser)
        {
            int version;
            Guid? id = this.Id;

            // The id goes in by reference. Id and Version are then taken from ChangeObject's ref
            // and out values, so a model saved without an id takes the one the call returns.
            BOObjects.ChangeObject(BOObjects.ObjectType.ExternalItemCategory, ref id, currentUser.MandantId, this.Title, null, null, currentUser, out version);
            this.Id = id;
            this.Version = version;
        }

        #endregion
    }
}
