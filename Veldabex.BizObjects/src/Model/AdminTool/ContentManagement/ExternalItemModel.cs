/*
 * Holds the editable state of an external learning item on top of the shared item model, recording
 * edits so saving can tell what changed. Loading fills the external-item fields directly, then
 * runs base loading and annotation loading. Saving assigns a Guid when no Id exists, runs the
 * annotation, versioned item and excluded rating category saves, and logs one action if any of
 * them reports success. The category check is a separate call from Validate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Versioning;
using Veldabex.BizObjects.Versioning.ExternalItems;
using Veldabex.Core;
using Veldabex.Core.Enums;
using Veldabex.Web.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    [Serializable]
    public class ExternalItemModel : ItemModel
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ExternalItemModel));

        #region Variables

        /// <summary>
        /// Loading writes these backing fields directly, bypassing the setters, so loading does not
        /// count as an edit.
        /// </summary>
        private DateTime? _startDate;
        private DateTime? _endDate;
        private string _learningTarget;
        private string _organizer;
        private string _courseUnits;
        private string _location;
        private Guid? _externalItemCategoryId;       

        #endregion

        #region Properties

        public DateTime? StartDate
        {
            get => _startDate;
            set
            {
                // The two nested checks act as a plain inequality test: null to null is skipped,
                // null to a date or a date to null is recorded, and equal dates are skipped, so
                // ChangeDetected runs only on a real change.
                if (value == null || value != _startDate)
                    if (value != null || _startDate != null)
                    {
                        _startDate = value;
                        ChangeDetected();
                    }
            }
        }

        public DateTime? EndDate
        {
            get => _endDate;
            set
            {
                // Same checks as StartDate, so clearing an already empty end date does not flag a
                // change.
                if (value == null || value != _endDate)
                    if (value != null || _endDate != null)
                    {
                        _endDate = value;
                        ChangeDetected();
                    }
            }
        }

        public string LearningTarget
        {
            get => _learningTarget;
            set => _learningTarget = TrackChange(value, _learningTarget);
        }

        public string Organizer
        {
            get => _organizer;
            set => _organizer = TrackChange(value, _organizer);
        }

        public string CourseUnits
        {
            get => _courseUnits;
            set => _courseUnits = TrackChange(value, _courseUnits);
        }

        public string Location
        {
            get => _location;
            set => _location = TrackChange(value, _location);
        }

        public Guid? ExternalItemCategoryId
        {
            get => _externalItemCategoryId;
            set
            {
                // ChangeDetected is called while the previous category id is still stored.
                if (_externalItemCategoryId != value)
                {
                    ChangeDetected();
                    _externalItemCategoryId = value;
                }
            }
        }


        #endregion
              
        #region Constructors

        /// <summary>
        /// Both constructors set IsExternal; this one leaves the version unset, the other passes a
        /// specific version to the base.
        /// </summary>
        public ExternalItemModel()
            : base()
        {
            IsExternal = true;
        }

        public ExternalItemModel(int version)
            : base(version)
        {
            IsExternal = true;
        }

        #endregion

        protected override void LoadDataFromDatabase(AppUser currentUser)
        {
            if (Id.HasValue == false)
            {
                Log.Warn("LoadDataFromDatabase() called when Id is null");
                return;
            }

            // The item is read for the current user and the requested Version. A missing Id or a
            // missing record only logs a warning and leaves the model unchanged.
            var ei = ((IExternalItemData)new BOExternalItems()).GetExternalItem(Id.Value, currentUser, Version);

            if (ei == null)
            {
                Log.WarnFormat("Failed to retrieve Link for Id '{0}' when calling LoadFromDatabase.", Id.Value);
                return;
            }

            _startDate = ei.StartDate;
            _endDate = ei.EndDate;
            _learningTarget = ei.Target;
            _organizer = ei.Organizer;
            _courseUnits = ei.CourseUnits;
            _location = ei.Location;
            _externalItemCategoryId= ei.ExternalItemCategoryId;
            base.LoadDataFromDatabase(currentUser);
            LoadAnnotations(currentUser);
        }

        protected override void SaveDataToDatabase(AppUser currentUser)
        {
            if (currentUser == null)
            {
                throw new ArgumentNullException("currentUser");
            }

            // Message and action default to an edit. A null Id switches both to the create
            // variants and gets a fresh Guid before any save runs, so all three saves use the same
            // Id.
            var actionLogMetadataKey = "External item '{0}' updated.";
            var action = EnumAction.ActEditLink;

            if (Id == null)
            {
                actionLogMetadataKey = "External item '{0}' created.";
                action = EnumAction.ActNewLink;
                Id = Guid.NewGuid();
            }

            // The non-short-circuit | makes all three saves run even when an earlier one returns
            // true. If only the annotations changed, success is still true and the action is
            // logged.
            bool success =
                SaveAnnotations(currentUser)
                | SaveExternalItem(currentUser)
                | SaveExcludedRatingCategories();

            if (success)
            {
                currentUser.LogAction(action, string.Format(actionLogMetadataKey, Title), 0, Id);
            }
        }

        private bool SaveExternalItem(AppUser currentUser)
        {
            // This is null when no snapshot of this type exists; it is passed as is, together with
            // this instance, to the coordinator.
            var original = _originalModel as ExternalItemModel;

            var coordinator = new ExternalItemsVersioningCoordinator(new BOExternalItems(), ItemData, new DbAuthorizationData(), new VersionCommitManager(new DbVersionData()));
            var result = coordinator.SaveVersion(original, this, currentUser.Mandator.Id, currentUser.UserId);

            // A failed version save throws instead of returning false. SaveAnnotations has already
            // run by then, but the excluded rating categories are not saved and no action is
            // logged.
            if (result.Failure)
            {
                throw new Exception("Error saving the version details for ExternalItemModel");
            }

            return result.Value;
        }

        #region Validation message

        public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext, AppUser currentUser)
        {
            // With a positive education time both dates are required. If either is missing, only
            // this error is returned and base validation is skipped.
            if (EducationTime > 0)
            {
                if (StartDate == null || EndDate == null)
                {
                    return new List<ValidationResult>()
                    {
                               InvalidResult(
                                    "AdminTool.AdminExternalItem.DateRange.InvalidSelection",
                                    "AdminTool.General.Caption.EducationTime",
                                    currentUser)
                    };
                }
            }

            return base.Validate(validationContext, currentUser);
        }

        public IEnumerable<ValidationResult> ValidateExternalItemCategoryMandatory(AppUser currentUser)
        {
            // Yields one error when the category is null or Guid.Empty. As an iterator, it does
            // nothing until the caller enumerates the result.
            if (ExternalItemCategoryId.Equals(Guid.Empty) || ExternalItemCategoryId==null)
            {
                yield return InvalidResult(
                            "AdminTool.AdminExternalItem.ExternalItemCategory.Mandatory",
                            "AdminTool.AdminExternalItem.Caption.ExternalItemCategory",
                            currentUser);
            }
        }


        #endregion
    }
}
