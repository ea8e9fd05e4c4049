/*
 * Holds the item fields every item type shares and moves them between the database and the admin
 * screens. LoadDataFromDatabase reads the item through sp_GetItem and a mapper, then fills the
 * related lists from BOItems and other stores; SaveDataToDatabase writes the item, its
 * recertification exclusions and its organisation-unit rights as versioned entities under one
 * shared VersionCommitManager. Contact, rating categories, catalog availability, qualifications
 * and annotations are written by separate methods that compare against the loaded model in
 * _originalModel and report whether they wrote anything. Scalar setters go through
 * DetectChangeAndSet, so only a real change of value marks the model changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using Dapper;
using log4net;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Comparers;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Mapper.DTO;
using Veldabex.BizObjects.Versioning;
using Veldabex.Core;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using WELRODOR.Utils;
using ItemAuthorization = Veldabex.BizObjects.Authorization.Authorization;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// Admin model of the fields every item type shares (tblItems), its authorization and its
    /// relations. Item fields track their changes in the base HasChanged; the derived models
    /// (documents, modules, offers ...) add their own rows.
    /// </summary>
    [Serializable]
    public class ItemModel : AbstractModelBase<Guid>, IImagedModel, IModelWithContact
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ItemModel));

        /// <summary>
        /// Starts at the default and the setter turns null back into it, so Authorization can be
        /// dereferenced after a null assignment; LoadDataFromDatabase only replaces its
        /// organisation-unit permissions.
        /// </summary>
        private ItemAuthorization _authorization = ItemAuthorization.DefaultAuthorization;
        /// <summary>
        /// Edits made inside this list do not call ChangeDetected; SaveDataToDatabase still hands
        /// the loaded and current lists to their versioned entity, which decides whether a version
        /// is written.
        /// </summary>
        private List<int> _recertificationExcludedTargetGroups = new List<int>();
        /// <summary>
        /// Starts as an empty contact object; ContactId reads and writes this object's Id.
        /// </summary>
        private BOContacts.Contact _contactInformation = new BOContacts.Contact();
        /// <summary>
        /// Written by SaveExcludedRatingCategories only when it differs from the loaded list.
        /// </summary>
        private List<Guid> _excludedRatingCategories = new List<Guid>();
        /// <summary>
        /// This list and the organisation-unit list below are written together by
        /// SaveEduCatalogAvailableForTargetGroupsAndOrgUnits.
        /// </summary>
        private List<int> _eduCatalogAvailableForTargetGroups = new List<int>();
        private List<Guid> _eduCatalogAvailableForOrgUnits = new List<Guid>();
        /// <summary>
        /// Filled by LoadAnnotations, not by LoadDataFromDatabase; SaveAnnotations compares it with
        /// the loaded list by annotation id.
        /// </summary>
        private List<AnnotationModel> _annotations = new List<AnnotationModel>();
        /// <summary>
        /// Maps qualification id to title; SaveQualificationAssignments compares only the keys, so
        /// a changed title alone writes nothing.
        /// </summary>
        private Dictionary<Guid, string> _qualificationAssignments = new Dictionary<Guid, string>();

        public ItemModel()
        {
        }

        /// <summary>
        /// Pins the model to one stored version; LoadDataFromDatabase passes it to sp_GetItem and
        /// to the version-aware reads.
        /// </summary>
        public ItemModel(int version)
        {
            Version = version;
        }

        /// <summary>
        /// The item store the versioning of this item writes to.
        /// </summary>
        protected IItemData ItemData
        {
            // A new BOItems on each read; ItemVersionEntity receives it in SaveDataToDatabase.
            get { return new BOItems(); }
        }

        /// <summary>
        /// Passed as it stands to sp_GetItem and to the permission and recertification-exclusion
        /// reads, so all three refer to the same version.
        /// </summary>
        [NotViewEquatable]
        public int? Version { get; set; }

        /// <summary>
        /// The main version the item was loaded in, against which a save checks for concurrent edits.
        /// </summary>
        [NotViewEquatable]
        public int? MainVersion => Version;

        /// <summary>
        /// Whether items of this type can expire (certificates, status overrides).
        /// </summary>
        [NotViewEquatable]
        public bool ItemTypeIsExpirable { get; protected set; } = true;

        /// <summary>The mandator that created the item.</summary>
        protected Guid _createdByMandator;

        /// <summary>
        /// Rebuilt on each load from the item's created and modified values.
        /// </summary>
        [NotViewEquatable]
        public ModifiedData ModifiedData { get; set; }

        [NotViewEquatable]
        public DateTime? Created { get; set; }

        [NotViewEquatable]
        public string CreatedBy { get; set; }

        [NotViewEquatable]
        public int? CreatedByUserId { get; set; }

        public ItemAuthorization Authorization
        {
            get { return _authorization; }
            set { _authorization = value ?? ItemAuthorization.DefaultAuthorization; }
        }

        /// <summary>
        /// The target groups whose members are left out of this item's recertification.
        /// </summary>
        public List<int> RecertificationExcludedTargetGroups
        {
            get { return _recertificationExcludedTargetGroups; }
            // DetectChangeAndSet compares lists with the default comparer, which for List<int> is
            // reference equality: assigning a new list with the same ids counts as a change, while
            // adding to the current list does not. Null becomes a new empty list first, so the
            // stored list is not null after a set.
            set { DetectChangeAndSet(ref _recertificationExcludedTargetGroups, value ?? new List<int>()); }
        }

        public ItemType ItemType
        {
            get { return _itemType; }
            // Every tracked property below follows this pattern: the field changes and
            // ChangeDetected runs only when the new value differs by EqualityComparer<T>.Default.
            set { DetectChangeAndSet(ref _itemType, value); }
        }
        private ItemType _itemType;

        public string Title
        {
            get { return _title; }
            // Strings compare by ordinal value, so "Intro" to "intro" is a change, and so is null
            // to "".
            set { DetectChangeAndSet(ref _title, value); }
        }
        private string _title;

        public string TitleForLearners
        {
            get { return _titleForLearners; }
            set { DetectChangeAndSet(ref _titleForLearners, value); }
        }
        private string _titleForLearners;

        public string Description
        {
            get { return _description; }
            set { DetectChangeAndSet(ref _description, value); }
        }
        private string _description;

        public string Tag
        {
            get { return _tag; }
            set { DetectChangeAndSet(ref _tag, value); }
        }
        private string _tag;

        public string Tag2
        {
            get { return _tag2; }
            set { DetectChangeAndSet(ref _tag2, value); }
        }
        private string _tag2;

        /// <summary>
        /// Nullable values compare by value: going from null to 3 is a change, from 3 to 3 is not.
        /// </summary>
        public int? LanguageId
        {
            get { return _languageId; }
            set { DetectChangeAndSet(ref _languageId, value); }
        }
        private int? _languageId;

        public string LearningContent
        {
            get { return _learningContent; }
            set { DetectChangeAndSet(ref _learningContent, value); }
        }
        private string _learningContent;

        public int? LearningTypeId
        {
            get { return _learningTypeId; }
            set { DetectChangeAndSet(ref _learningTypeId, value); }
        }
        private int? _learningTypeId;

        public Guid? CertificateId
        {
            get { return _certificateId; }
            set { DetectChangeAndSet(ref _certificateId, value); }
        }
        private Guid? _certificateId;

        /// <summary>
        /// Virtual, so a derived model can override how the education time is read or stored; the
        /// base keeps it with change tracking.
        /// </summary>
        public virtual int EducationTime
        {
            get { return _educationTime; }
            set { DetectChangeAndSet(ref _educationTime, value); }
        }
        private int _educationTime;

        public bool HasEducationTimePrecondition
        {
            get { return _hasEducationTimePrecondition; }
            set { DetectChangeAndSet(ref _hasEducationTimePrecondition, value); }
        }
        private bool _hasEducationTimePrecondition;

        public bool CanRescore
        {
            get { return _canRescore; }
            set { DetectChangeAndSet(ref _canRescore, value); }
        }
        private bool _canRescore;

        public bool CanRescoreAfterExpiration
        {
            get { return _canRescoreAfterExpiration; }
            set { DetectChangeAndSet(ref _canRescoreAfterExpiration, value); }
        }
        private bool _canRescoreAfterExpiration;

        public bool IsAvailableForLearners
        {
            get { return _isAvailableForLearners; }
            set { DetectChangeAndSet(ref _isAvailableForLearners, value); }
        }
        private bool _isAvailableForLearners;

        public bool IsExternal
        {
            get { return _isExternal; }
            set { DetectChangeAndSet(ref _isExternal, value); }
        }
        private bool _isExternal;

        public bool IsVisibleInEducationCard
        {
            get { return _isVisibleInEducationCard; }
            set { DetectChangeAndSet(ref _isVisibleInEducationCard, value); }
        }
        private bool _isVisibleInEducationCard;

        public bool IsLinkGenerated
        {
            get { return _isLinkGenerated; }
            set { DetectChangeAndSet(ref _isLinkGenerated, value); }
        }
        private bool _isLinkGenerated;

        public bool IsInfoLinkGenerated
        {
            get { return _isInfoLinkGenerated; }
            set { DetectChangeAndSet(ref _isInfoLinkGenerated, value); }
        }
        private bool _isInfoLinkGenerated;

        /// <summary>
        /// A non-nullable Guid, unlike BeginReminderVariantTemplateId below, so it cannot be
        /// cleared to null.
        /// </summary>
        public Guid FirstReminderVariantTemplateId
        {
            get { return _firstReminderVariantTemplateId; }
            set { DetectChangeAndSet(ref _firstReminderVariantTemplateId, value); }
        }
        private Guid _firstReminderVariantTemplateId;

        public Guid SecondReminderVariantTemplateId
        {
            get { return _secondReminderVariantTemplateId; }
            set { DetectChangeAndSet(ref _secondReminderVariantTemplateId, value); }
        }
        private Guid _secondReminderVariantTemplateId;

        public Guid ExpirationReminderVariantTemplateId
        {
            get { return _expirationReminderVariantTemplateId; }
            set { DetectChangeAndSet(ref _expirationReminderVariantTemplateId, value); }
        }
        private Guid _expirationReminderVariantTemplateId;

        public Guid? BeginReminderVariantTemplateId
        {
            get { return _beginReminderVariantTemplateId; }
            set { DetectChangeAndSet(ref _beginReminderVariantTemplateId, value); }
        }
        private Guid? _beginReminderVariantTemplateId;

        public int? RequalificationPeriodType
        {
            get { return _requalificationPeriodType; }
            set { DetectChangeAndSet(ref _requalificationPeriodType, value); }
        }
        private int? _requalificationPeriodType;

        public int? RequalificationSpanMonths
        {
            get { return _requalificationSpanMonths; }
            set { DetectChangeAndSet(ref _requalificationSpanMonths, value); }
        }
        private int? _requalificationSpanMonths;

        public int? StatusOverrideAlertSpanMonths
        {
            get { return _statusOverrideAlertSpanMonths; }
            set { DetectChangeAndSet(ref _statusOverrideAlertSpanMonths, value); }
        }
        private int? _statusOverrideAlertSpanMonths;

        public int? StatusOverride2ndAlertSpanWeeks
        {
            get { return _statusOverride2ndAlertSpanWeeks; }
            set { DetectChangeAndSet(ref _statusOverride2ndAlertSpanWeeks, value); }
        }
        private int? _statusOverride2ndAlertSpanWeeks;

        public int? StatusOverrideSpanMonths
        {
            get { return _statusOverrideSpanMonths; }
            set { DetectChangeAndSet(ref _statusOverrideSpanMonths, value); }
        }
        private int? _statusOverrideSpanMonths;

        public int? StatusOverrideInitialSpanMonths
        {
            get { return _statusOverrideInitialSpanMonths; }
            set { DetectChangeAndSet(ref _statusOverrideInitialSpanMonths, value); }
        }
        private int? _statusOverrideInitialSpanMonths;

        public Guid? ImageFileId
        {
            get { return _imageFileId; }
            set { DetectChangeAndSet(ref _imageFileId, value); }
        }
        private Guid? _imageFileId;

        public string TrainerInfo
        {
            get { return _trainerInfo; }
            set { DetectChangeAndSet(ref _trainerInfo, value); }
        }
        private string _trainerInfo;

        public bool IsRateable
        {
            get { return _isRateable; }
            set { DetectChangeAndSet(ref _isRateable, value); }
        }
        private bool _isRateable;

        public bool ShowRatingFromOthers
        {
            get { return _showRatingFromOthers; }
            set { DetectChangeAndSet(ref _showRatingFromOthers, value); }
        }
        private bool _showRatingFromOthers;

        public bool IsAvailableForEduCatalog
        {
            get { return _isAvailableForEduCatalog; }
            set { DetectChangeAndSet(ref _isAvailableForEduCatalog, value); }
        }
        private bool _isAvailableForEduCatalog;

        public bool IsRestrictedByTargetGroup
        {
            get { return _isRestrictedByTargetGroup; }
            set { DetectChangeAndSet(ref _isRestrictedByTargetGroup, value); }
        }
        private bool _isRestrictedByTargetGroup;

        /// <summary>
        /// Decimal equality ignores trailing zeros, so setting 10.00 over 10.0 counts as no change.
        /// </summary>
        public decimal? Costs
        {
            get { return _costs; }
            set { DetectChangeAndSet(ref _costs, value); }
        }
        private decimal? _costs;

        public string CancellationPolicy
        {
            get { return _cancellationPolicy; }
            set { DetectChangeAndSet(ref _cancellationPolicy, value); }
        }
        private string _cancellationPolicy;

        public string Requirements
        {
            get { return _requirements; }
            set { DetectChangeAndSet(ref _requirements, value); }
        }
        private string _requirements;

        public bool IsPermissionRequired
        {
            get { return _isPermissionRequired; }
            set { DetectChangeAndSet(ref _isPermissionRequired, value); }
        }
        private bool _isPermissionRequired;

        public int? MaximumParticipants
        {
            get { return _maximumParticipants; }
            set { DetectChangeAndSet(ref _maximumParticipants, value); }
        }
        private int? _maximumParticipants;

        public int? DeleteAfterYears
        {
            get { return _deleteAfterYears; }
            set { DetectChangeAndSet(ref _deleteAfterYears, value); }
        }
        private int? _deleteAfterYears;

        public int? RatingReminderWeeks
        {
            get { return _ratingReminderWeeks; }
            set { DetectChangeAndSet(ref _ratingReminderWeeks, value); }
        }
        private int? _ratingReminderWeeks;

        public CertificationType CertificationType
        {
            get { return _certificationType; }
            set { DetectChangeAndSet(ref _certificationType, value); }
        }
        private CertificationType _certificationType;

        /// <summary>
        /// A byte, so only 0 to 255 can be stored.
        /// </summary>
        public byte? CertYearlyInterval
        {
            get { return _certYearlyInterval; }
            set { DetectChangeAndSet(ref _certYearlyInterval, value); }
        }
        private byte? _certYearlyInterval;

        public short? CertYearlyStartYear
        {
            get { return _certYearlyStartYear; }
            set { DetectChangeAndSet(ref _certYearlyStartYear, value); }
        }
        private short? _certYearlyStartYear;

        public Guid? ManagerFirstReminderNotificationVariantId
        {
            get { return _managerFirstReminderNotificationVariantId; }
            set { DetectChangeAndSet(ref _managerFirstReminderNotificationVariantId, value); }
        }
        private Guid? _managerFirstReminderNotificationVariantId;

        public int? ManagerFirstReminderNotificationRecipients
        {
            get { return _managerFirstReminderNotificationRecipients; }
            set { DetectChangeAndSet(ref _managerFirstReminderNotificationRecipients, value); }
        }
        private int? _managerFirstReminderNotificationRecipients;

        public Guid? ManagerSecondReminderNotificationVariantId
        {
            get { return _managerSecondReminderNotificationVariantId; }
            set { DetectChangeAndSet(ref _managerSecondReminderNotificationVariantId, value); }
        }
        private Guid? _managerSecondReminderNotificationVariantId;

        public int? ManagerSecondReminderNotificationRecipients
        {
            get { return _managerSecondReminderNotificationRecipients; }
            set { DetectChangeAndSet(ref _managerSecondReminderNotificationRecipients, value); }
        }
        private int? _managerSecondReminderNotificationRecipients;

        public string ContentOwner
        {
            get { return _contentOwner; }
            set { DetectChangeAndSet(ref _contentOwner, value); }
        }
        private string _contentOwner;

        public string InfoUrl
        {
            get { return _infoUrl; }
            set { DetectChangeAndSet(ref _infoUrl, value); }
        }
        private string _infoUrl;

        /// <summary>
        /// Passes through to the contact: replacing ContactInformation replaces the id too.
        /// </summary>
        public Guid? ContactId
        {
            // Not tracked: setting ContactId changes the contact object without calling
            // ChangeDetected, and SaveContactInfo judges contact changes itself.
            get { return _contactInformation.Id; }
            set { _contactInformation.Id = value; }
        }

        [NotViewEquatable]
        public BOContacts.Contact ContactInformation
        {
            get { return _contactInformation; }
            // Null becomes a new contact object, so ContactId can be read without a null check.
            set { _contactInformation = value ?? new BOContacts.Contact(); }
        }

        /// <summary>
        /// The rating categories learners cannot rate this item in.
        /// </summary>
        [NotViewEquatable]
        public List<Guid> ExcludedRatingCategories
        {
            get { return _excludedRatingCategories; }
            // This and the relation collections below take no change tracking; their Save methods
            // compare them with the loaded model instead, and null becomes an empty collection.
            set { _excludedRatingCategories = value ?? new List<Guid>(); }
        }

        /// <summary>
        /// The target groups the item is offered to in the education catalog.
        /// </summary>
        [NotViewEquatable]
        public List<int> EduCatalogAvailableForTargetGroups
        {
            get { return _eduCatalogAvailableForTargetGroups; }
            set { _eduCatalogAvailableForTargetGroups = value ?? new List<int>(); }
        }

        /// <summary>
        /// The organisation units the item is offered to in the education catalog.
        /// </summary>
        [NotViewEquatable]
        public List<Guid> EduCatalogAvailableForOrgUnits
        {
            get { return _eduCatalogAvailableForOrgUnits; }
            set { _eduCatalogAvailableForOrgUnits = value ?? new List<Guid>(); }
        }

        /// <summary>
        /// The files attached to the item (agenda, presentation ...).
        /// </summary>
        [NotViewEquatable]
        public List<AnnotationModel> Annotations
        {
            get { return _annotations; }
            // Replacing the list does not mark the model changed; SaveAnnotations works out
            // additions and removals from the annotation ids.
            set { _annotations = value ?? new List<AnnotationModel>(); }
        }

        /// <summary>
        /// The qualifications the item counts towards: id and title.
        /// </summary>
        [NotViewEquatable]
        public Dictionary<Guid, string> QualificationAssignments
        {
            get { return _qualificationAssignments; }
            set { _qualificationAssignments = value ?? new Dictionary<Guid, string>(); }
        }

        /// <summary>
        /// Loads the item row in the model's version (the current one when Version is null), its
        /// organisation-unit rights, excluded target groups and rating categories, catalog
        /// availability and contact. Fields are set without counting as changes.
        /// </summary>
        protected override void LoadDataFromDatabase(AppUser currentUser)
        {
            // Without an id there is nothing to read, so the model keeps its current values.
            if (!Id.HasValue)
            {
                Log.Warn("LoadDataFromDatabase() called when Id is null");
                return;
            }

            Core.DTO.Item item;
            // The connection is opened only for sp_GetItem and disposed before mapping starts.
            using (IDbConnection connection = Database.CreateConnection())
            {
                connection.Open();
                // QueryFirstOrDefault gives null when the procedure returns no row, and any
                // further rows are ignored.
                item = connection.QueryFirstOrDefault<Core.DTO.Item>("sp_GetItem", new { id = Id.Value, version = Version, current_user_id = currentUser.UserId },
                    null, Database.CommandTimeout, CommandType.StoredProcedure);
            }
            if (item == null)
            {
                Log.WarnFormat("Failed to retrieve item for Id '{0}' when calling LoadFromDatabase.", Id.Value);
                return;
            }

            var mapped = ItemMapper.MapDtoToView(item);
            // A mapping failure is logged and stops the load before any field or related list is
            // touched.
            if (mapped.Failure)
            {
                Log.Error(mapped.Error);
                return;
            }
            Reflection.CopyProperties(mapped.Value, this);
            // ModifiedData and the created fields come from the DTO directly rather than from the
            // mapped view.
            ModifiedData = new ModifiedData { Created = item.Created, CreatedBy = item.CreatedBy, Modified = item.Modified, ModifiedBy = item.ModifiedBy };
            Created = item.Created;
            CreatedBy = item.CreatedBy;
            CreatedByUserId = item.CreatedByUserId;

            // Permissions change only on success; a failed read leaves the current
            // organisation-unit permissions in place.
            BOItems.GetAssignedItemOrganisationUnitsPermissions(Id.Value, Version, currentUser.MandantId)
                .OnSuccess(permissions => Authorization.OrganisationUnitsPermissions = permissions);
            // Read for the same Version as the item, whereas the rating-category and catalog reads
            // below take only the id.
            _recertificationExcludedTargetGroups = new BORecertificationExcludedTargetGroups().GetExcludedTargetGroups(Id.Value, Version);
            // A null result becomes an empty list.
            _excludedRatingCategories = BOItems.GetExcludedRatingCategories(Id.Value, currentUser.LanguageId) ?? new List<Guid>();
            // Only the target group ids, the dictionary's keys, are kept.
            _eduCatalogAvailableForTargetGroups = BOItems.GetAvailabilityTargetGroupsForEduCatalog(Id.Value).Keys.ToList();
            _eduCatalogAvailableForOrgUnits = BOItems.GetAvailabilityOrgUnitsForEduCatalog(Id.Value) ?? new List<Guid>();
            // Without a contact id, or when the read fails, the current contact object stays as it
            // was.
            if (item.ContactId.HasValue)
            {
                BOContacts.GetContactInfo(item.ContactId).OnSuccess(contact => _contactInformation = contact);
            }
        }

        /// <summary>
        /// Saves the item rows as a new version: the item, its excluded target groups and its
        /// organisation-unit rights, committed together.
        /// </summary>
        protected override void SaveDataToDatabase(AppUser currentUser)
        {
            if (!Id.HasValue)
            {
                // The id has to exist before the entities are built, since two of them take
                // Id.Value.
                Id = Guid.NewGuid();
            }
            // Null for a model with no loaded original; the entities then receive null as their
            // original values.
            var original = _originalModel as ItemModel;
            // One commit manager is shared, so the versions of all three entities are committed in
            // a single CommitVersion call.
            var commitManager = new VersionCommitManager(new DbVersionData());
            // Entities are saved in this order: item row, then recertification exclusions, then
            // organisation-unit rights.
            var entities = new List<IVersionEntity>
            {
                new ItemVersionEntity(ItemData, commitManager, original, this, currentUser.Mandator.Id, currentUser.UserId),
                new RecertificationExcludedTargetGroupsVersionEntity(new BORecertificationExcludedTargetGroups(), commitManager, Id.Value, original?.RecertificationExcludedTargetGroups, RecertificationExcludedTargetGroups),
                new ItemOUPermissionsVersionEntity(new DbAuthorizationData(), commitManager, Id.Value, original?.Authorization.OrganisationUnitsPermissions, Authorization.OrganisationUnitsPermissions)
            };
            bool changed = false;
            foreach (var entity in entities)
            {
                // Each entity writes its version only if its data differs from the original;
                // result.Value tells whether it wrote.
                var result = entity.SaveVersionIfModified();
                if (result.Failure)
                {
                    // The first failure throws with that entity's table name; entities after it
                    // are not saved and CommitVersion is never reached.
                    throw new Exception(string.Format("Error saving the {0} version of item '{1}': {2}", entity.CommitInfo.TableName, Id, result.Error));
                }
                // One changed entity is enough to commit. Example: only Title edited gives true
                // for the item entity and false for the other two, so changed ends true.
                changed |= result.Value;
            }
            if (changed)
            {
                // The CommitInfo of all three entities is passed, including those that wrote
                // nothing.
                var commitResult = commitManager.CommitVersion(Id.Value, entities.Select(e => e.CommitInfo).ToList());
                if (commitResult.Failure)
                {
                    throw new Exception(commitResult.Error);
                }
            }
        }

        /// <summary>
        /// The rules every item shares: a title, and a tag no other item of the mandator uses.
        /// </summary>
        public virtual IEnumerable<ValidationResult> Validate(ValidationContext validationContext, AppUser currentUser)
        {
            var results = new List<ValidationResult>();
            // IsNullOrEmpty lets a title made only of spaces through.
            if (string.IsNullOrEmpty(Title))
            {
                results.Add(InvalidResult("AdminTool.General.Error.TitleNotEmptyMessage", "AdminTool.General.Caption.Title", currentUser));
            }
            // The uniqueness check runs only for a non-empty tag.
            if (!string.IsNullOrEmpty(Tag) && !BOItems.IsUniqueItemTag(Tag, Id ?? Guid.Empty, currentUser.MandantId))
            {
                results.Add(InvalidResult("AdminTool.General.Message.UniqueTag", "AdminTool.General.Caption.Tag", currentUser));
            }
            // Both errors can be returned together; an empty list means the item passed.
            return results;
        }

        /// <summary>
        /// A validation result with the user's text for messageKey, on the field named by
        /// captionKey.
        /// </summary>
        protected ValidationResult InvalidResult(string messageKey, string captionKey, AppUser currentUser)
        {
            // The member name is the localized caption text, not the property name.
            return new ValidationResult(currentUser.ResourceString(messageKey), new[] { currentUser.ResourceString(captionKey) });
        }

        /// <summary>
        /// Creates, updates or deletes the item's contact against the loaded one; true when it did.
        /// </summary>
        public bool SaveContactInfo(Guid mandatorId)
        {
            // The branches below run in order and the first that matches decides the result.
            var original = _originalModel as ItemModel;
            // Create when a contact is now filled in and there was none before, which includes
            // every item with no loaded original.
            if (!BOContacts.Contact.IsNullOrEmpty(ContactInformation)
                && (original == null || BOContacts.Contact.IsNullOrEmpty(original.ContactInformation)))
            {
                // The new contact's id replaces ContactId on the current contact object.
                ContactId = BOContacts.CreateContact(mandatorId, ContactInformation, Id, null);
                return true;
            }
            // No original and no contact to create: nothing is written.
            if (original == null)
            {
                return false;
            }
            // The loaded contact had an id and the current one is empty, so the loaded contact is
            // deleted physically. Example: loaded contact id X, fields cleared on screen, so X is
            // deleted.
            if (original.ContactId != null && BOContacts.Contact.IsNullOrEmpty(ContactInformation))
            {
                BOContacts.DeleteVeldabexContactPhysical(original.ContactId.Value);
                return true;
            }
            // Otherwise the data of both contacts is compared and, on any difference, written
            // under the current ContactId.
            if (!ContactComparer.DataComparer.Equals(original.ContactInformation, ContactInformation))
            {
                BOContacts.UpdateContact(ContactId.Value, ContactInformation);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the excluded rating categories when they differ from the loaded ones.
        /// </summary>
        protected bool SaveExcludedRatingCategories()
        {
            var original = _originalModel as ItemModel;
            // Without an original the list is always written, even when empty.
            if (original != null && ValueEquality.AreListsEqual(original.ExcludedRatingCategories, ExcludedRatingCategories))
            {
                return false;
            }
            BOItems.SaveExcludedRatingCategories(Id, ExcludedRatingCategories);
            return true;
        }

        /// <summary>
        /// Writes the catalog availability (target groups and organisation units) when it differs
        /// from the loaded one.
        /// </summary>
        protected bool SaveEduCatalogAvailableForTargetGroupsAndOrgUnits()
        {
            var original = _originalModel as ItemModel;
            // Both lists are written together when either differs, or when there is no original.
            if (original != null
                && ValueEquality.AreListsEqual(original.EduCatalogAvailableForTargetGroups, EduCatalogAvailableForTargetGroups)
                && ValueEquality.AreListsEqual(original.EduCatalogAvailableForOrgUnits, EduCatalogAvailableForOrgUnits))
            {
                return false;
            }
            BOItems.SaveAvailabilityForEduCatalog(Id, EduCatalogAvailableForTargetGroups, EduCatalogAvailableForOrgUnits);
            return true;
        }

        /// <summary>
        /// Assigns the item to the qualifications added since the load and removes it from those
        /// taken away; true when anything changed.
        /// </summary>
        protected bool SaveQualificationAssignments(AppUser currentUser)
        {
            // Without an original every current qualification counts as added.
            var original = (_originalModel as ItemModel)?.QualificationAssignments.Keys.ToList() ?? new List<Guid>();
            var current = QualificationAssignments.Keys.ToList();
            // Set differences of the ids. Example: loaded {A, B} and current {B, C} give added {C}
            // and removed {A}; B is left alone.
            var added = current.Except(original).ToList();
            var removed = original.Except(current).ToList();
            // Additions run before removals, one call per qualification.
            added.ForEach(qualificationId => BOQualifications.AssignItem(qualificationId, Id.Value, currentUser.UserId));
            removed.ForEach(qualificationId => BOQualifications.RemoveItem(qualificationId, Id.Value, currentUser.UserId));
            return added.Count > 0 || removed.Count > 0;
        }

        /// <summary>
        /// Brings the users' assignments of the item up to date after its item data changed.
        /// </summary>
        protected bool SaveAssignments(AppUser currentUser)
        {
            using (var dbAccess = new DbAccess())
            {
                // The method returns true only when Execute returns 0 for
                // sp_UpdateItemUserAssignments.
                return dbAccess.Execute("sp_UpdateItemUserAssignments", new List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = Id.Value },
                    new System.Data.SqlClient.SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUser.UserId }
                }) == 0;
            }
        }

        /// <summary>
        /// Loads the item's attached files.
        /// </summary>
        protected void LoadAnnotations(AppUser currentUser)
        {
            // Each row goes through the AnnotationModel DataRow constructor, whose Fill bypasses
            // the setters' change tracking.
            _annotations = BOAnnotations.GetAnnotations(currentUser.Mandator, Id).AsEnumerable()
                .Select(row => new AnnotationModel(row)).ToList();
        }

        /// <summary>
        /// Saves the changed attached files and attaches new ones to the item, detaching those
        /// removed since the load; true when anything was written.
        /// </summary>
        protected bool SaveAnnotations(AppUser currentUser)
        {
            var original = _originalModel as ItemModel;
            // Ids of the loaded annotations, leaving out any without an id; with no original the
            // list is empty, so every current annotation gets attached.
            var originalIds = original?.Annotations.Where(a => a.Id.HasValue).Select(a => a.Id.Value).ToList() ?? new List<Guid>();
            bool saved = false;
            foreach (var annotation in Annotations)
            {
                bool isNew = !annotation.Id.HasValue;
                // New annotations are always saved; existing ones only when their own HasChanged
                // is set.
                if (isNew || annotation.HasChanged)
                {
                    if (isNew)
                    {
                        // The id is set here rather than left to the save, so the attachment check
                        // below can read Id.Value.
                        annotation.Id = Guid.NewGuid();
                    }
                    annotation.Save(currentUser);
                    saved = true;
                }
                // Any annotation whose id was not loaded with the item is attached, whether it is
                // new or an existing one added to the list.
                if (!originalIds.Contains(annotation.Id.Value))
                {
                    BOAnnotations.AssignAnnotationToItem(Id.Value, annotation.Id.Value);
                    saved = true;
                }
            }
            // Loaded ids no longer in the list are detached. Example: loaded {a1, a2} and current
            // {a2 edited, new n}: a2 and n are saved, n is attached and a1 is detached.
            foreach (var removedId in originalIds.Except(Annotations.Where(a => a.Id.HasValue).Select(a => a.Id.Value)))
            {
                BOAnnotations.RemoveAnnotationFromItem(Id.Value, removedId);
                saved = true;
            }
            return saved;
        }

        /// <summary>
        /// Sets the field and counts a change when the new value differs from it.
        /// </summary>
        protected void DetectChangeAndSet<T>(ref T field, T value)
        {
            // EqualityComparer<T>.Default uses the type's Equals: value comparison for strings,
            // numbers, Guids and nullables, reference comparison for lists and other classes that
            // do not override it.
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                ChangeDetected();
            }
        }
    }
}
