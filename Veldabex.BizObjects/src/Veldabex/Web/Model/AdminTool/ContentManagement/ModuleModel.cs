/*
 * Holds the module being edited in the admin content editor and moves it between the web form and
 * the database. The property setters raise a local change flag when a value differs, and
 * HasChanged combines that flag with the base model's own tracking. LoadDataFromDatabase fills the
 * fields from the module record, then loads assigned items, edu offers and qualifications.
 * Validate adds curriculum-specific rules to the base checks. SaveDataToDatabase gives a new
 * module an Id and saves the version data through a versioning coordinator. It then compares
 * against the original model to log item changes and to attach or detach edu offers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using log4net;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Comparers;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Versioning;
using Veldabex.BizObjects.Versioning.Modules;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.Core.Extensions;
using Veldabex.Core.Interfaces;
using WELRODOR.Utils;
using static Veldabex.BizObjects.BOItems;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    /// <summary>
    ///     This class represents the module which is being currently changed/created by the admin entering values in the web
    ///     form.
    /// </summary>    
    [Serializable]
    public class ModuleModel : ItemModel
    {
		#region Constructors and Destructors

		/// <summary>
		/// Used in this class only to warn when a module record cannot be found during load.
		/// </summary>
		static readonly ILog Log = LogManager.GetLogger(typeof(ModuleModel));

		/// <summary>
		/// _scoringMode starts as null, so assigning NoScore here passes the setter's HasValue
		/// check and raises the local change flag. A freshly constructed model therefore reports
		/// HasChanged until ResetChanges is called.
		/// </summary>
		public ModuleModel()
        {
            ItemType = ItemType.Module;
            ScoringMode = ScoringMode.NoScore;
        }

        /// <summary>
        /// Same setup as the default constructor, with the version handed to the base model. The
        /// ScoringMode assignment marks the instance as changed in the same way.
        /// </summary>
        public ModuleModel(int version)
            : base(version)
        {
            ItemType = ItemType.Module;
            ScoringMode = ScoringMode.NoScore;
        }

        #endregion

        #region Change Detection

        /// <summary>
        /// Raised by the setters in this class whenever a value really changes, and cleared only by
        /// ResetChanges. It is kept apart from the base flag so module fields and base fields are
        /// tracked independently.
        /// </summary>
        private bool _hasChangedLocal;

        /// <summary>
        /// Screens out null, other types and the same reference first, then leaves field-by-field
        /// comparison to the module view comparer. The `is` check also accepts types derived from
        /// ModuleModel.
        /// </summary>
        public override bool Equals(object other)
        {
            if (other == null)
            {
                return false;
            }

            if (!(other is ModuleModel))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            var otherModule = other as ModuleModel;

            return ModuleComparer.ViewComparer.Equals(this, otherModule);
        }

        protected void ChangeDetected()
        {
            _hasChangedLocal = true;
        }

        /// <summary>
        /// Clears the base tracking and the local flag together, so HasChanged is false afterwards.
        /// </summary>
        public override void ResetChanges()
        {
            base.ResetChanges();
            _hasChangedLocal = false;
        }

        /// <summary>
        /// True if either the base fields or any module-specific setter has recorded a change.
        /// </summary>
        public override bool HasChanged => base.HasChanged || _hasChangedLocal;

        #endregion

        #region Assigned items

        /// <summary>
        /// The getter hands out the live list. Adding or removing entries in place does not go
        /// through DetectChangeAndSet; only replacing the whole list does. Save still detects such
        /// edits by comparing against the original model's list.
        /// </summary>
        private List<ModuleItem> _itemsAssigned = new List<ModuleItem>();

        public List<ModuleItem> ItemsAssigned
        {
            get
            {
                return _itemsAssigned;
            }

            set
            {
                DetectChangeAndSet(ref _itemsAssigned, value);
            }
        }

        #endregion

        #region EduOffer Assignments

        /// <summary>
        /// Maps edu offer id to title, filled from the id/title rows returned at load. On save the
        /// keys are diffed against the original model to attach or detach offers. The titles are
        /// only used in log text.
        /// </summary>
        private Dictionary<Guid, string> _eduOfferAssignments = new Dictionary<Guid, string>();

        public Dictionary<Guid, string> EduOfferAssignments
        {
            get
            {
                return _eduOfferAssignments;
            }

            set
            {
                DetectChangeAndSet(ref _eduOfferAssignments, value);
            }
        }

        #endregion

        #region Other properties

        private int _sortOrder;

        public int SortOrder
        {
            get
            {
                return _sortOrder;
            }

            set
            {
                // The same pattern is used by every tracked setter below: assigning an equal value
                // leaves the flag untouched, and only a real difference raises it.
                if (_sortOrder != value)
                {
                    ChangeDetected();
                }

                _sortOrder = value;
            }
        }

        /// <summary>
        /// A plain auto-property with no change tracking, so assigning it never affects HasChanged.
        /// </summary>
        [NotViewEquatable]
        public int CalculatedItemSumEducationTime { get; set; }

        private bool _addItemScoreToModuleScore;

        public bool AddItemScoreToModuleScore
        {
            get
            {
                return _addItemScoreToModuleScore;
            }

            set
            {
                if (_addItemScoreToModuleScore != value)
                {
                    ChangeDetected();
                }

                _addItemScoreToModuleScore = value;
            }
        }

        private bool _showInAppointments;

        public bool ShowInAppointments
        {
            get
            {
                return _showInAppointments;
            }

            set
            {
                if (_showInAppointments != value)
                {
                    ChangeDetected();
                }

                _showInAppointments = value;
            }
        }

        private ModuleTimeRestrictionType _timeRestrictionType;

        public ModuleTimeRestrictionType TimeRestrictionType
        {
            get
            {
                return _timeRestrictionType;
            }

            set
            {
                if (_timeRestrictionType != value)
                {
                    ChangeDetected();
                }

                _timeRestrictionType = value;
            }
        }

        private int? _availableFromWeeks;

        public int? AvailableFromWeeks
        {
            get
            {
                return _availableFromWeeks;
            }

            set
            {
                if (_availableFromWeeks != value)
                {
                    ChangeDetected();
                }

                _availableFromWeeks = value;
            }
        }

        private int? _availableToWeeks;

        public int? AvailableToWeeks
        {
            get
            {
                return _availableToWeeks;
            }

            set
            {
                if (_availableToWeeks != value)
                {
                    ChangeDetected();
                }

                _availableToWeeks = value;
            }
        }

        private DateTime? _availableFrom;

        public DateTime? AvailableFrom
        {
            get
            {
                return _availableFrom;
            }

            set
            {
                if (_availableFrom != value)
                {
                    ChangeDetected();
                }

                _availableFrom = value;
            }
        }

        private DateTime? _availableTo;

        public DateTime? AvailableTo
        {
            get
            {
                return _availableTo;
            }

            set
            {
                if (_availableTo != value)
                {
                    ChangeDetected();
                }

                _availableTo = value;
            }
        }

        private string _target;

        public string Target
        {
            get
            {
                return _target;
            }

            set
            {
                if (_target != value)
                {
                    ChangeDetected();
                }

                _target = value;
            }
        }

        private string _participants;

        public string Participants
        {
            get
            {
                return _participants;
            }

            set
            {
                if (_participants != value)
                {
                    ChangeDetected();
                }

                _participants = value;
            }
        }

        private string _courseUnits;

        public string CourseUnits
        {
            get
            {
                return _courseUnits;
            }

            set
            {
                if (_courseUnits != value)
                {
                    ChangeDetected();
                }

                _courseUnits = value;
            }
        }

        private string _trainers;

        public string Trainers
        {
            get
            {
                return _trainers;
            }

            set
            {
                if (_trainers != value)
                {
                    ChangeDetected();
                }

                _trainers = value;
            }
        }

        private bool _isCurriculum;

        public bool IsCurriculum
        {
            get
            {
                return _isCurriculum;
            }

            set
            {
                if (_isCurriculum != value)
                {
                    ChangeDetected();
                }

                _isCurriculum = value;
            }
        }

        private ScoringMode? _scoringMode;

        public ScoringMode ScoringMode
        {
            get
            {
                // An unset mode reads as NoScore, so callers never see a null mode.
                return _scoringMode ?? ScoringMode.NoScore;
            }

            set
            {
                // The first assignment always counts as a change, even when the value is NoScore,
                // because there was no stored value to compare against.
                if (!_scoringMode.HasValue || _scoringMode.Value != value)
                {
                    ChangeDetected();
                }

                _scoringMode = value;
            }
        }

        private bool _notificationEnabled;

        public bool NotificationEnabled
        {
            get
            {
                return _notificationEnabled;
            }

            set
            {
                if (_notificationEnabled != value)
                {
                    ChangeDetected();
                }

                _notificationEnabled = value;
            }
        }

        private bool _availabilityNotificationEnabled;

        public bool AvailabilityNotificationEnabled
        {
            get
            {
                return _availabilityNotificationEnabled;
            }

            set
            {
                if (_availabilityNotificationEnabled != value)
                {
                    ChangeDetected();
                }

                _availabilityNotificationEnabled = value;
            }
        }

        private int? _notificationStartWeeks;

        public int? NotificationStartWeeks
        {
            get
            {
                return _notificationStartWeeks;
            }

            set
            {
                if (_notificationStartWeeks != value)
                {
                    ChangeDetected();
                }

                _notificationStartWeeks = value;
            }
        }

        private int? _notificationEndWeeks;

        public int? NotificationEndWeeks
        {
            get
            {
                return _notificationEndWeeks;
            }

            set
            {
                if (_notificationEndWeeks != value)
                {
                    ChangeDetected();
                }

                _notificationEndWeeks = value;
            }
        }

        private int? _repeatNotificationInWeeks;

        public int? RepeatNotificationInWeeks
        {
            get
            {
                return _repeatNotificationInWeeks;
            }

            set
            {
                if (_repeatNotificationInWeeks != value)
                {
                    ChangeDetected();
                }

                _repeatNotificationInWeeks = value;
            }
        }

        private Guid? _chatId;

        public Guid? ChatId
        {
            get
            {
                return _chatId;
            }

            set
            {
                if (_chatId != value)
                {
                    ChangeDetected();
                }

                _chatId = value;
            }
        }

        /// <summary>
        /// Filled from BOModules.ModuleHasDependency during load and read by Validate.
        /// </summary>
        private bool _moduleHasItemDependency;

        [NotViewEquatable]
        public bool ModuleHasItemDependency
        {
            get
            {
                return _moduleHasItemDependency;
            }

            // This setter never calls ChangeDetected, so assigning it, including during load, does
            // not mark the model as changed.
            set
            {
                if (_moduleHasItemDependency != value)
                {
                    _moduleHasItemDependency = value;
                }
            }
        }

        private ModuleViewMode _viewMode;

        public ModuleViewMode ViewMode
        {
            get
            {
                return _viewMode;
            }

            set
            {
                if (_viewMode != value)
                {
                    ChangeDetected();
                }

                _viewMode = value;
            }
        }

        private LearningPathBackgroundType _learningPathBackgroundType;

        public LearningPathBackgroundType LearningPathBackgroundType
        {
            get
            {
                return _learningPathBackgroundType;
            }

            set
            {
                if (_learningPathBackgroundType != value)
                {
                    ChangeDetected();
                }

                _learningPathBackgroundType = value;
            }
        }

        #endregion

        #region Base Member Overrides

        /// <summary>
        /// Forwards straight to the base property. The `new` modifier hides the base member rather
        /// than overriding it, but both names reach the same stored value.
        /// </summary>
        public new int? StatusOverrideSpanMonths
        {
            get
            {
                return base.StatusOverrideSpanMonths;
            }

            set
            {
                base.StatusOverrideSpanMonths = value;
            }
        }

        /// <summary>
        /// Because this hides the base property instead of overriding it, the IsCurriculum reset
        /// below runs only when the value is set through a ModuleModel-typed reference.
        /// </summary>
        public new bool IsAvailableForEduCatalog
        {
            get
            {
                return base.IsAvailableForEduCatalog;
            }

            set
            {
                base.IsAvailableForEduCatalog = value;
                // Switching catalog availability off also clears IsCurriculum, so the
                // curriculum-without-catalog rule in Validate cannot be triggered through this
                // setter.
                if (!value)
                {
                    IsCurriculum = false;
                }
            }
        }

        #endregion

        #region Validations

        /// <summary>
        /// Starts from the base results and appends up to three curriculum warnings. Each warning
        /// is a message key plus a caption key, resolved for the current user.
        /// </summary>
        public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext, AppUser currentUser)
        {
            var baseResult = base.Validate(validationContext, currentUser).ToList();

            if (IsCurriculum)
            {
                // && binds tighter than ||, so this reads as IsPermissionRequired || (HasValue &&
                // > 0). For example, a curriculum with a span of 0 months and no permission
                // passes. The same curriculum with 6 months, or with permission required, gets the
                // warning.
                if (IsPermissionRequired || StatusOverrideSpanMonths.HasValue && StatusOverrideSpanMonths.Value > 0)
                {
                    baseResult.Add(InvalidResult("AdminTool.AdminModuleEdit.Warning.CombiningCurriculumWithRecertificationOrApproval", "AdminTool.General.Caption.CurriculumWithRecertificationOrApproval", currentUser));
                }
            }

            // The dependency flag comes from the load step. For a module that was never loaded it
            // keeps its default of false.
            if (IsCurriculum && ModuleHasItemDependency)
            {
                baseResult.Add(InvalidResult("AdminTool.AdminModuleEdit.Warning.CombiningCurriculumWithModuleItemDependency", "AdminTool.General.Caption.CurriculumWithModuleItemDependency", currentUser));
            }

            // Reachable when IsCurriculum was set after catalog availability was turned off, or
            // when the base property was changed directly.
            if (IsCurriculum && !IsAvailableForEduCatalog)
            {
                baseResult.Add(InvalidResult("AdminTool.AdminModuleEdit.Warning.CombiningCurriculumWithoutCatalogAvailability", "AdminTool.General.Caption.CurriculumWithModuleIWithoutCatalog", currentUser));
            }

            return baseResult;
        }

        #endregion

        #region Load / Save Database Methods

        /// <summary>
        /// The base data is loaded first, so Id and Version are in place before the module-specific
        /// queries.
        /// </summary>
        protected override void LoadDataFromDatabase(AppUser currentUser)
        {
            base.LoadDataFromDatabase(currentUser);
            // A module without an Id is new. It only takes the mandator's default for education
            // card visibility and skips all database reads.
            if (!Id.HasValue)
            {
                IsVisibleInEducationCard = currentUser.Mandator.IsModuleVisibleInEducationCardDefault;
                return;
            }

            IModuleData moduleData = new DbModuleData();
            // Fetches the module record for this Id and Version.
            Core.DTO.Module module = moduleData.GetModule(Id.Value, currentUser, Version);
            // A missing record is logged and the model keeps its default values. No items, edu
            // offers or qualifications are loaded in that case.
            if (module == null)
            {
                Log.WarnFormat("Failed to retrieve module for Id '{0}' when calling LoadDataFromDatabase.", Id.Value);
                return;
            }

            // A null scoring mode in the record falls back to NoScore before the cast to the enum.
            ScoringMode = (ScoringMode)(module.ScoringMode ?? (int)ScoringMode.NoScore);
            
            // These assignments go through the tracked setters, so loading values that differ from
            // the defaults raises the local change flag.
            ViewMode = module.ViewMode;
            LearningPathBackgroundType = module.LearningPathBackgroundType;
           
            AddItemScoreToModuleScore = module.AddItemScoreToModuleScore;
            ShowInAppointments = module.ShowInAppointments;
            TimeRestrictionType = module.TimeRestrictionType;
            AvailableFromWeeks = module.AvailableFromWeeks;
            AvailableToWeeks = module.AvailableToWeeks;
            AvailableFrom = module.AvailableFrom;
            AvailableTo = module.AvailableTo;
            Participants = module.Participants;
            CourseUnits = module.CourseUnits;
            Trainers = module.Trainers;
            IsCurriculum = module.IsCurriculum;
            Target = module.Target;
            NotificationEnabled = module.NotificationEnabled.GetBool();
            NotificationStartWeeks = module.NotificationStartWeeks;
            NotificationEndWeeks = module.NotificationEndWeeks;
            RepeatNotificationInWeeks = module.RepeatNotificationInWeeks;
            AvailabilityNotificationEnabled = module.AvailabilityNotificationEnabled.GetBool();

            // The dependency flag is queried separately by module Id rather than read from the
            // module record.
            ModuleHasItemDependency = BOModules.ModuleHasDependency(Id.Value);

            ChatId = module.ChatId;

            int totalItemCount = 0;

            // Requesting page 1 with int.MaxValue as the page size returns all assigned items of
            // every type in a single page.
            DataTable dtSelected = BOModules.Instance.SelectByModule(
                Id.Value,
                ItemType.AllItemTypes,
                1,
                int.MaxValue,
                ref totalItemCount,
                BOModules.ItemSortSpec.SortOrder_Asc,
                currentUser);

            if (dtSelected != null)
            {
                // Rows are sorted by sortOrder again in memory before mapping. Field<int> throws
                // on a DBNull value, so only the isPrecondition, dependsOnPreconditions,
                // isOptional and availability columns may be null.
                var items = dtSelected
                    .AsEnumerable()
                    .OrderBy(x => x.Field<int>("sortOrder"))
                    .Select(
                        x => new ModuleItem
                        {
                            Id = x.Field<Guid>("id"),
                            ModuleId = x.Field<Guid>("module_id"),
                            ItemId = x.Field<Guid>("item_id"),
                            Version = x.Field<int>("version"),
                            Hidden = x.Field<int>("hidden"),
                            ManualStart = x.Field<int>("manualStart"),
                            AvailableFrom = x.Field<DateTime?>("availableFrom"),
                            AvailableTo = x.Field<DateTime?>("availableTo"),
                            ShowInAppointments = x.Field<int>("showInAppointments"),
                            SortOrder = x.Field<int>("sortOrder"),
                            IsPrecondition = x.Field<int?>("isPrecondition"),
                            DependsOnPreconditions = x.Field<int?>("dependsOnPreconditions"),
                            IsOptional = x.Field<int?>("isOptional")
                        })
                    .ToList();

                // The backing field is written directly, so the loaded items do not count as a
                // user change.
                _itemsAssigned = items;
            }

            var eduOfferAssignments = BOItems.GetAssignedEduOffers(Id.Value, currentUser.Mandator, currentUser, true);
            // A null table becomes an empty dictionary. ToDictionary throws if the same edu offer
            // id appears twice.
            _eduOfferAssignments = eduOfferAssignments?.AsEnumerable().ToDictionary(r => r.Field<Guid>("id"), r => r.Field<string>("title")) ?? new Dictionary<Guid, string>();

			var assignedQualifications = BOQualifications.SelectByItem(currentUser.Mandator.Id, Id.Value);
			// Same id/title mapping as for edu offers, here for qualifications assigned to this
			// module.
			QualificationAssignments = assignedQualifications?.AsEnumerable().ToDictionary(r => r.Field<Guid>("id"), r => r.Field<string>("title")) ?? new Dictionary<Guid, string>();
		}

		protected override void SaveDataToDatabase(AppUser currentUser)
        {
            // Captured before the Id is generated below, because afterwards the model always has
            // an Id.
            bool hasInsert = !Id.HasValue;

            if (hasInsert)
            {
                // The new Id is needed before any save step, since the steps below use Id.Value.
                Id = Guid.NewGuid();
            }

            // Retrieve the original values prior to the save
            var originalModel = _originalModel as ModuleModel;
            var mandator = currentUser.Mandator;
            int currentUserId = currentUser.UserId;

            // Mandators with multi-mandator trainings cannot keep curriculum modules. The flag is
            // cleared before the version save so the cleared value is what gets stored.
            if(currentUser.Mandator.TrainingsMultiMandator && IsCurriculum)
            {
                IsCurriculum = false;
            }

            // hasChanges collects whether any save step actually wrote something.
            bool hasChanges = SaveContactInfo(currentUser.MandantId);

            ModulesVersioningCoordinator moduleVersionCoordinator = CreateModuleVersionCoordinator();

            // Saves the module's version data, comparing the original model with the current one.
            Result<bool> saveVersionsResult = moduleVersionCoordinator.SaveVersion(originalModel, this, mandator.Id, currentUserId, mandator.CountAllTrainingTitlesForStatus);
            // A failed version save throws, so search cleanup, edu offer updates and qualification
            // saves are not reached.
            if (saveVersionsResult.Failure)
            {
                throw new Exception("Error saving the version details for ModuleModel");
            }
            else
            {
                hasChanges = hasChanges || saveVersionsResult.Value;
            }

            // Delete the search results for this module
            BOSearch.DeleteSearchResultsPhysical(Id);

            // On bools, |= always evaluates its right side, so each save method runs even when a
            // change was already found.
            hasChanges |= SaveExcludedRatingCategories();

            hasChanges |= SaveEduCatalogAvailableForTargetGroupsAndOrgUnits();

            // The insert/update entry is decided at this point. Edu offer and qualification
            // changes found further down set hasChanges afterwards and do not trigger this entry.
            if (hasChanges)
            {
                // Log Edit
                currentUser.LogAction(
                    hasInsert ? EnumAction.ActInsertModule : EnumAction.ActUpdateModule,
                    $"Module title = '{Title}', titleForLearners = '{TitleForLearners}'",
                    0,
                    Id.Value);
            }

            // assigned items
            if (originalModel != null && !ValueEquality.AreEnumerablesEqual(originalModel.ItemsAssigned, ItemsAssigned))
            {
                // Example: original items [A,B,C] and current items [B,D] give deleted [A] and
                // added [D], and both are logged.
                var originalItemIds = originalModel.ItemsAssigned.Select(mi => mi.ItemId).ToList();
                var currentItemIds = ItemsAssigned.Select(mi => mi.ItemId).ToList();
                var deletedItems = originalItemIds.Except(currentItemIds).ToList();
                var addedItems = currentItemIds.Except(originalItemIds).ToList();

                if (deletedItems.Any())
                    currentUser.LogAction(
                        EnumAction.ActRemoveItemFromModule,
                        $"Removed item(s): {string.Join(",", originalModel.ItemsAssigned.Where(mi => deletedItems.Contains(mi.ItemId)).Select(mi => mi.ItemId))}. In module {Title}.",
                        0,
                        Id.Value);

                if (addedItems.Any())
                    currentUser.LogAction(
                        EnumAction.ActAssignItemToModule,
                        $"Assigned item(s): {string.Join(",", ItemsAssigned.Where(mi => addedItems.Contains(mi.ItemId)).Select(mi => mi.ItemId))}. In module {Title}.",
                        0,
                        Id.Value);

                // Only when nothing was added or removed is a reorder logged. Example: [A,B]
                // becoming [B,A] moves A from index 0 to 1 and B from 1 to 0, so both are named.
                // If the ids are identical and in the same order, the entry lists no items.
                if (!deletedItems.Any() && !addedItems.Any())
                    currentUser.LogAction(
                        EnumAction.ActSetModuleItemAssignmentMode,
                        $"Reordered item(s): {string.Join(",", originalModel.ItemsAssigned.Where(mi => originalItemIds.IndexOf(mi.ItemId) != currentItemIds.IndexOf(mi.ItemId)).Select(mi => mi.ItemId))}. In module {Title}.",
                        0,
                        Id.Value);
            }

            if (originalModel != null && !ValueEquality.AreListsEqual(originalModel.EduOfferAssignments.Keys.ToList(), EduOfferAssignments.Keys.ToList()))
            {
                // Missing dictionaries or keys fall back to empty lists before the set differences
                // are taken.
                var originallyAssigned = originalModel.EduOfferAssignments?.Keys?.ToList() ?? new List<Guid>();
                var newlyAssigned = EduOfferAssignments?.Keys?.ToList() ?? new List<Guid>();

                var toAdd = newlyAssigned.Except(originallyAssigned).ToList();
                var toRemove = originallyAssigned.Except(newlyAssigned).ToList();

                if (toAdd.Any() || toRemove.Any())
                {
                    if (toAdd.Any())
                    {
                        foreach (var eduOfferId in toAdd)
                        {
                            // The module is appended to the end of the offer: an offer that
                            // already has 3 modules gets sort order 4. The count is queried
                            // separately for each offer.
                            var useModule = new EduOfferModule
                            {
                                EduOfferId = eduOfferId,
                                ModuleId = Id.Value,
                                SortOrder = BOEduOffer.Instance.GetEduOfferModules(mandator.Id, eduOfferId.ToString(), currentUserId).Rows.Count + 1,
                                IsPrecondition = false,
                                DependsOnPreconditions = false
                            };

                            BOEduOffer.Instance.ApplyModuleToEduOffer(useModule);
                        }
                        // Titles for attached offers come from the current dictionary. The detach
                        // entry below uses the original dictionary, because removed ids are no
                        // longer in the current one.
                        currentUser.LogAction(
                            EnumAction.ActAssignModuleToEduOffers,
                            $"Attached eduOffer(s): {string.Join(",", EduOfferAssignments.Where(pair => toAdd.Contains(pair.Key)).Select(pair => pair.Value))}. To module {Title}.",
                            0,
                            Id.Value);
                    }

                    if (toRemove.Any())
                    {
                        foreach (var eduOfferId in toRemove)
                        {
                            BOEduOffer.Instance.RemoveModuleFromEduOffer(Id.Value, eduOfferId);
                        }
                        currentUser.LogAction(
                            EnumAction.ActAssignModuleToEduOffers,
                            $"Detached eduOffer(s): {string.Join(",", originalModel.EduOfferAssignments.Where(pair => toRemove.Contains(pair.Key)).Select(pair => pair.Value))}. From module {Title}.",
                            0,
                            Id.Value);
                    }

                    //update versioning of eduOffers
                    foreach (var id in toAdd.Concat(toRemove).Distinct())
                    {
                        // Every offer that gained or lost this module gets its module version
                        // updated once.
                        BOEduOffer.UpdateEduOfferModulesVersion(id);
                    }

                    // update module
                    hasChanges = true;
                }
            }

            // Qualification assignments are saved last, whatever the earlier steps found.
            hasChanges |= SaveQualificationAssignments(currentUser);
        }

        /// <summary>
        /// A new coordinator is built for each save, wired to database-backed module, item,
        /// authorization, recertification and version data.
        /// </summary>
        private ModulesVersioningCoordinator CreateModuleVersionCoordinator()
        {
            return new ModulesVersioningCoordinator(new DbModuleData(), ItemData, new DbAuthorizationData(), new BORecertificationExcludedTargetGroups(), new VersionCommitManager(new DbVersionData()));
        }

		#endregion
	}
}
