/*
 * Loads and saves a training event main focus as a generic object record through BOObjects, and
 * records each save in the user's action log. Loading fills Title and ModifiedData from the row.
 * Saving writes Title, takes back the id and version, and logs either a create or an edit action.
 */
using System;
using System.ComponentModel.DataAnnotations;
using log4net;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.Core.Enums;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// Represents a model object that contains informations on a training event main focus.
    /// </summary>
    [Serializable]
    public class TrainingEventMainFocusModel : ObjectModel
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(TrainingEventMainFocusModel));

        #region Constructors

        public TrainingEventMainFocusModel(int? version = null)
        {
            this.Version = version;
        }

        #endregion

        #region Methods

        protected override void LoadDataFromDatabase(AppUser currentUser)
        {
            // With no id, or with no matching row, a warning is logged and Title and ModifiedData
            // keep their current values.
            if (!this.Id.HasValue)
            {
                log.Warn("LoadDataFromDatabase() called when Id is null");
                return;
            }

            var row = BOObjects.GetObject(this.Id.Value, this.Version);
            if (row == null)
            {
                log.WarnFormat("Failed to retrieve TrainingMainFocus for Id '{0}' when calling LoadFromDatabase.", this.Id.Value);
                return;
            }

            this.Title = row["Title"].ToString();
            this.ModifiedData = new ModifiedData(row);
        }

        protected override void SaveDataToDatabase(AppUser currentUser)
        {
            // This is read before ChangeObject runs, because the call writes an id back. Checked
            // afterwards, a new record could no longer be told from an existing one.
            var isNew = !this.Id.HasValue;
            int version;
            Guid? id = this.Id;

            BOObjects.ChangeObject(BOObjects.ObjectType.MainFocus, ref id, currentUser.MandantId, this.Title, null, null, currentUser, out version);
            this.Id = id;
            this.Version = version;

            // The action type and message depend on isNew, and both entries carry the id returned
            // by the save.
            if (isNew)
            {
                currentUser.LogAction(EnumAction.ActNewMainFocus, string.Format("Training event main focus '{0}' created.", this.Title), 0,
                                            this.Id);
            }
            else
            {
                currentUser.LogAction(EnumAction.ActEditMainFocus, string.Format("Training event main focus '{0}' changed.", this.Title), 0,
                    this.Id);
            }
        }

        #endregion
    }
}
