/*
 * Holds an edu offer's editable data: sort order, mandatory flag, weight, mandator, and the
 * modules and target groups assigned to it, each keyed by id with its title. Scalar setters raise
 * a local change flag when the value differs, while the dictionary setters go through the base
 * DetectChangeAndSet. Loading fills the model by Id and then applies the mandator configuration,
 * which can turn Optional into Mandatory. Saving applies that configuration again, gives a new
 * offer its Id and MandatorId, saves contact info and the versioned data, then compares the
 * original and current key lists to decide whether to rewrite module and target group assignments,
 * logging each change and one create or edit action.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VeldabexEnums = Veldabex.Core.Enums;
using Veldabex.DataAccess;
using log4net;
using Veldabex;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Versioning.EduOffers;
using Veldabex.BizObjects.Comparers;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using WELRODOR.Utils;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    [Serializable]
    public class EduOfferModel : ItemModel
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(EduOfferModel));

        public EduOfferModel()
        {
            // Goes through the setter, so it marks a change whenever Optional differs from the
            // field's default; the version constructor does not set IsMandatory at all.
            IsMandatory = VeldabexEnums.MandatorySelection.Optional;
            ItemType = VeldabexEnums.ItemType.EduOffer;
        }

        public EduOfferModel(int version)
            : base(version)
        {
            ItemType = VeldabexEnums.ItemType.EduOffer;
        }

        private bool _hasChangedLocal = false;

        private int? _sortOrder;
        /// <summary>
        /// Both dictionaries start empty, not null; their keys are what the save methods compare.
        /// </summary>
        private Dictionary<Guid, string> _modulesAssigned = new Dictionary<Guid, string>();
        private Dictionary<int, string> _targetGroupsAssigned = new Dictionary<int, string>();
        /// <summary>
        /// Set to true only by OverridePropertiesWithMandatorConfig, and nothing in this class sets
        /// it back to false, not even ResetChanges.
        /// </summary>
        private bool _isMandatoryChangedByConfig;
        private VeldabexEnums.MandatorySelection _isMandatory;
        private int? _weight;

        /// <summary>
        /// Checks null, then type, then reference identity, and only then compares field by field
        /// with EduOfferComparer.ViewComparer.
        /// </summary>
        public override bool Equals(object other)
        {
            if (other == null) return false;

            if (!(other is EduOfferModel)) return false;

            // Check for identity to speed up comparison.
            if (ReferenceEquals(this, other)) return true;

            // The is check above guarantees the as cast is not null here.
            return EduOfferComparer.ViewComparer.Equals(this, other as EduOfferModel);
        }

        protected void ChangeDetected()
        {
            _hasChangedLocal = true;
        }

        /// <summary>
        /// Resets all changes made to the object data since last load from the database.
        /// </summary>
        public override void ResetChanges()
        {
            base.ResetChanges();
            _hasChangedLocal = false;
        }

        /// <summary>
        /// Gets a value indicating whether data changes occured since last database load/store.
        /// </summary>
        public override bool HasChanged
        {
            get
            {
                return base.HasChanged || _hasChangedLocal;
            }
        }

        public Dictionary<Guid, string> ModulesAssigned
        {
            get
            {
                return _modulesAssigned;
            }
            set
            {
                // Unlike the scalar properties, this does not touch _hasChangedLocal; change
                // handling is left to DetectChangeAndSet.
                DetectChangeAndSet<Dictionary<Guid, string>>(ref this._modulesAssigned, value);
            }
        }

        public Dictionary<int, string> TargetGroupsAssigned
        {
            get
            {
                return _targetGroupsAssigned;
            }
            set
            {
                DetectChangeAndSet<Dictionary<int, string>>(ref this._targetGroupsAssigned, value);
            }
        }

        public int? SortOrder
        {
            get
            {
                return _sortOrder;
            }
            set
            {
                if (_sortOrder != value)
                {
                    ChangeDetected();
                    _sortOrder = value;
                }
            }
        }

        /// <summary>
        /// Read-only; true once the mandator configuration has forced the offer to Mandatory.
        /// </summary>
        public bool IsMandatoryChangedByConfig
        {
            get
            {
                return _isMandatoryChangedByConfig;
            }
        }

        public VeldabexEnums.MandatorySelection IsMandatory
        {
            get
            {
                return _isMandatory;
            }
            set
            {
                if (_isMandatory != value)
                {
                    ChangeDetected();
                    _isMandatory = value;
                }
            }
        }

        /// <summary>
        /// Plain auto-property with no change tracking; loading and new-offer saves set it.
        /// </summary>
        public Guid MandatorId
        {
            set;
            get;
        }

        [NotViewEquatable]
        public int? Weight
        {
            get
            {
                return _weight;
            }
            set
            {
                if (_weight != value)
                {
                    ChangeDetected();
                    _weight = value;
                }
            }
        }

        private bool SaveAssignedModules(EduOfferModel originalModel, AppUser currentUser)
        {
            // A null original model or null dictionary becomes an empty list. SequenceEqual also
            // compares order, so original [A,B] and current [B,A] count as a change.
            var originalIds = originalModel?.ModulesAssigned?.Keys?.ToList() ?? new List<Guid>();
            var currentIds = this.ModulesAssigned?.Keys?.ToList() ?? new List<Guid>();
            if (originalIds.SequenceEqual(currentIds))
            {
                return false;
            }
            // Passes the full current list; a nonzero result code fails the save, as a failed
            // version save does.
            var resultCode = BOEduOffer.Instance.ApplySeminarsToEduOffer(this.Id.ToString(), currentIds);
            // A nonzero code stops the whole save, whereas the target group save only returns
            // false on error.
            if (resultCode != 0)
            {
                throw new Exception($"ApplySeminarsToEduOffer failed with code {resultCode} for EduOffer {this.Id}");
            }
            // Added entries are current keys that are not in the original, removed entries are
            // original keys that are not in the current list, and their titles are joined.
            var addedModules = string.Join(", ", this.ModulesAssigned.Where(kvp => !originalIds.Contains(kvp.Key)).Select(kvp => kvp.Value));
            var removedModules = string.Join(", ", (originalModel?.ModulesAssigned ?? new Dictionary<Guid, string>()).Where(kvp => !currentIds.Contains(kvp.Key)).Select(kvp => kvp.Value));

            // For a pure reorder such as [A,B] to [B,A], both lists are empty and the message
            // reads "Modules reordered. In eduOffer X."
            string logMessage = (addedModules != "" ? "Assigned module(s): {0}. " : "") +
                    (removedModules != "" ? "Removed module(s): {1}. " : "") +
                    (addedModules == "" && removedModules == "" ? "Modules reordered. " : "") +
                    "In eduOffer {2}.";

            currentUser.LogAction(EnumAction.ActAssignModuleToEduOffers, string.Format(logMessage, addedModules, removedModules, this.Title), 0, this.Id);
            return true;
        }

        private bool SaveAssignedTargetGroups(EduOfferModel originalModel, AppUser currentUser)
        {
            // Same order-sensitive comparison as for modules, with nulls treated as empty.
            var originalIds = originalModel?.TargetGroupsAssigned?.Keys?.ToList() ?? new List<int>();
            var currentIds = this.TargetGroupsAssigned?.Keys?.ToList() ?? new List<int>();
            if (originalIds.SequenceEqual(currentIds))
            {
                return false;
            }
            // Only the difference is sent: original {1,2} and current {2,3} pass removed "1" and
            // added "3"; a pure reorder passes two empty strings.
            var addedTargetGroups = TargetGroupsAssigned.Where(kvp => !originalIds.Contains(kvp.Key)).ToList();
            var removedTargetGroups = (originalModel?.TargetGroupsAssigned ?? new Dictionary<int, string>()).Where(kvp => !currentIds.Contains(kvp.Key)).ToList();
            var resultCode = BOTargetGroup.ApplyTargetGroupsToCurriculum(this.Id.Value.ToString(), string.Join(",", removedTargetGroups.Select(kvp => kvp.Key)), string.Join(",", addedTargetGroups.Select(kvp => kvp.Key)));
            // Logging.
            switch (resultCode)
            {
                // Code 0 means success; codes 1 and 2 name an invalid target group or edu offer
                // id, and any other code is a procedure error. Every failure is logged as a
                // warning and returns false without throwing.
                case 0:
                    Log.Info(currentUser.ResourceString(":MsgEduOfferTargetGroup"));
                    break;
                case 1:
                    Log.Warn(currentUser.ResourceString(":TarGrpIdInvalid"));
                    return false;
                case 2:
                    Log.Warn(currentUser.ResourceString(":EduOfferIdInvalid"));
                    return false;
                default:
                    // SQL storedprocedure has raised an error.
                    Log.Warn(currentUser.ResourceString("ErrorSP") + "\r\n\r\nBOTargetGroup.ApplyTargetGroupsToCurriculum returned:" + resultCode.ToString());
                    return false;
            }
            // The title for the log is read back from the database by Id instead of taken from
            // Title.
            string eduOfferName = BOEduOffer.Instance.SelectByID(this.Id.Value.ToString(), currentUser.UserId)["title"].ToString();
            // Only the added and removed parts that are non-empty appear, so a pure reorder logs
            // just "In eduOffer X."
            currentUser.LogAction(EnumAction.ActAssignEduOfferToTargetGroup, string.Format((addedTargetGroups.Any() ? "Assigned target group(s): {0}. " : "") + (removedTargetGroups.Any() ? "Removed target group(s): {1}. " : "") + "In eduOffer {2}.", string.Join(", ", addedTargetGroups.Select(kvp => kvp.Value)), string.Join(",", removedTargetGroups.Select(kvp => kvp.Value)), eduOfferName), 0, CommonHelper.GetGuid(this.Id));
            return true;
        }

        /// <summary>
        /// Loads all item data from database.
        /// </summary>
        /// <param name="currentUser">Current user object.</param>
        protected override void LoadDataFromDatabase(AppUser currentUser)
        {
            // Without an Id nothing is loaded, but the mandator override below still runs.
            if (Id.HasValue)
            {
                // Execute involved SQL statements.
                EduOffer eoModel = ((Veldabex.BizObjects.DataAccess.IEduOfferData)BOEduOffer.Instance).GetEduOffer(Id.Value, currentUser, Version);
                // A missing offer returns before both the base load and the mandator override.
                if (eoModel == null)
                {
                    Log.WarnFormat("Failed to retrieve EduOFfer for Id '{0}' when calling LoadFromDatabase.", Id.Value);
                    return;
                }

                // These go through the property setters, so loaded values that differ from the
                // current ones mark the model as changed, unlike loading in DocumentModel.
                SortOrder = eoModel.SortOrder;
                IsMandatory = eoModel.IsMandatory;
                Weight = eoModel.Weight;
                MandatorId = eoModel.MandatorId;

                // Query Data for assigned Modules.
                DataTable sourceTable = BOEduOffer.Instance.GetEduOfferModules(currentUser.MandantId, Id.Value.ToString(), currentUser.UserId, null, true, false);
                // A null table leaves the current ModulesAssigned as it was.
                if (sourceTable != null)
                {
                    // Only rows whose Applied column is 1 count as assigned. ToDictionary throws
                    // if a SeminarGuid appears twice.
                    var assignedModules = sourceTable.AsEnumerable().Where(r => r.GetColumnValue<int>("Applied", 0) == 1).ToList();
                    ModulesAssigned = assignedModules.ToDictionary(r => r.Field<Guid>("SeminarGuid"), r => r.Field<string>("title"));
                }

                // Query Data for assigned TargetGroups.
                DataTable targetGroups = BOTargetGroup.SelectByEduOfferID(Id.Value.ToString(), true, currentUser, false);
                if (targetGroups != null)
                {
                    // Every returned row is taken as assigned, with no filter.
                    var assignedTargetgroups = targetGroups.AsEnumerable().ToList();
                    TargetGroupsAssigned = assignedTargetgroups.ToDictionary(r => r.Field<int>("id"), r => r.Field<string>("title"));
                }

                // The base load runs after this class's fields are filled, the reverse of the
                // order in DocumentModel.
                base.LoadDataFromDatabase(currentUser);
            }

            OverridePropertiesWithMandatorConfig(currentUser);
        }

        /// <summary>
        /// Saves all item data to database.
        /// </summary>
        /// <param name="currentUser">Current app user.</param>
        protected override void SaveDataToDatabase(AppUser currentUser)
        {
            bool hasSaved;

            bool isNewEduOffer = !Id.HasValue;

            // Applied before the versioned save, so a forced Mandatory is what gets stored.
            OverridePropertiesWithMandatorConfig(currentUser);

            string msg;
            EnumAction action;

            // Add/Update the EduOffer in the database.
            if (isNewEduOffer)
            {
                msg = String.Format("EduOffer '{0}' created", Title);
                action = EnumAction.ActNewEduOffer;
                // A new offer gets its Id and the user's mandant as MandatorId before versioning,
                // so all later steps and logs use them.
                Id = Guid.NewGuid();
                MandatorId = currentUser.MandantId;
            }
            else
            {
                msg = String.Format("EduOffer '{0}' changed", Title);
                action = EnumAction.ActEditEduOffer;
            }

            hasSaved = SaveContactInfo(currentUser.MandantId);

            var originalVersion = this._originalModel as EduOfferModel;
            var versioner = new EduOffersVersioningCoordinator(BOEduOffer.Instance, ItemData, new Veldabex.BizObjects.DataAccess.DbAuthorizationData(), new Veldabex.BizObjects.Versioning.VersionCommitManager(new Veldabex.BizObjects.DataAccess.DbVersionData()));
            var saveResult = versioner.SaveVersion(
                originalVersion,
                this,
                currentUser.Mandator.Id,
                currentUser.UserId);
            // Throws with the coordinator's error text, so assignments are not saved and no action
            // is logged.
            if (saveResult.Failure)
            {
                throw new Exception("Error saving the version details for EduOfferModel. " + saveResult.Error);
            } else
            {
                // The |= operator evaluates every step, so modules and target groups are both
                // saved even after an earlier step returned true.
                hasSaved |= saveResult.Value;
                hasSaved |= SaveEduCatalogAvailableForTargetGroupsAndOrgUnits();
                hasSaved |= SaveAssignedModules(originalVersion, currentUser);
                hasSaved |= SaveAssignedTargetGroups(originalVersion, currentUser);
            }

            // The action is logged only if at least one step reported that it saved something.
            if (hasSaved)
            {
                // msg already contains the formatted title.
                currentUser.LogAction(action, msg, 0, Id);
            }
        }

        public bool IsMandatorConfigForcingMandatoryFlag(AppUser currentUser)
        {
            // The flag is forced whenever the mandator does not have the optional edu offers
            // feature.
            return !currentUser.Mandator.FeatureOptionalEduOffers;
        }

        public void OverridePropertiesWithMandatorConfig(AppUser currentUser)
        {
            // Only Optional is changed, e.g. Optional with the feature off becomes Mandatory and
            // the config flag is raised; any other value is left as it is.
            if (IsMandatory == VeldabexEnums.MandatorySelection.Optional && IsMandatorConfigForcingMandatoryFlag(currentUser))
            {
                IsMandatory = VeldabexEnums.MandatorySelection.Mandatory;
                _isMandatoryChangedByConfig = true;
            }
        }
    }
}
