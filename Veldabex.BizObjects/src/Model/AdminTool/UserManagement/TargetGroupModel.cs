/*
 * Models a versioned target group with its titles, mail and start-page flags, authorization data
 * and list of managing users. Loading and saving address the group by VersioningId. The integer Id
 * comes from the loaded group or, for a new group, from the versioning coordinator after the save.
 * Saving is skipped when nothing changed; otherwise it writes a new version, logs the action on
 * success and then reconciles the managers with the database. Validation only checks the title for
 * duplicates within the mandator.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using Veldabex.BizObjects.Authorization;
using Veldabex.BizObjects.Comparers;
using Veldabex.BizObjects.Versioning;
using Veldabex.BizObjects.Versioning.TargetGroups;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.Web.Model.AdminTool;

namespace Veldabex.BizObjects.Model.AdminTool.UserManagement
{
    [Serializable]
    public class TargetGroupModel : AbstractModelBase<int>, ITitledModel, IAuthorized
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(TargetGroupModel));

        /// <summary>
        /// VersioningId is the key for loading and saving. The integer Id is the key for managers,
        /// permissions and the duplicate-title check.
        /// </summary>
        private Guid? _versioningId;
        private int? _version;
        private int? _mainVersion;
        private string _title;
        private string _titleForLearners;
        private string _description;

        private bool _shouldSendMailForReQualificationAndReCertificationToUsersInTG;

        private bool _visibleOnStartPage;

        /// <summary>
        /// The Authorized Users in the TargetGroup
        /// </summary>
        private List<int> _authorizedUsersIds = new List<int>();

        private Authorization.Authorization _authorization;

        #region Set/GetFields: Created, CreatedBy, Modified and ModifiedBy

        private DateTime? _created = null;
        private string _createdBy = null;
        private DateTime? _modified = null;
        private string _modifiedBy = null;

        #endregion Set/GetFields: Created, CreatedBy, Modified and ModifiedBy

        public override bool HasChanged
        {
            get => base.HasChanged;
        }

        public Guid? VersioningId
        {
            get => _versioningId;
            set
            {
                if (_versioningId != value)
                {
                    ChangeDetected();
                    _versioningId = value;
                }
            }
        }

        [NotViewEquatable]
        public int? Version
        {
            get => _version;
            set
            {
                if (_version != value)
                {
                    // Changing Version clears _isInitialized instead of calling ChangeDetected, so
                    // selecting another version marks the model as not loaded rather than edited.
                    _isInitialized = false;
                    _version = value;
                }
            }
        }

        [NotViewEquatable]
        public int? MainVersion
        {
            // MainVersion is stored without change tracking. It is set on load and passed to the
            // organisation unit permission query.
            get => _mainVersion;
            set => _mainVersion = value;
        }

        public string Title
        {
            get => _title;
            set
            {
                if (_title != value)
                {
                    ChangeDetected();
                    _title = value;
                }
            }
        }

        [NotViewEquatable()]
        public string ModelTitle
        {
            get { return Title; }
        }

        public string TitleForLearners
        {
            get => _titleForLearners;
            set
            {
                if (_titleForLearners != value)
                {
                    ChangeDetected();
                    _titleForLearners = value;
                }
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                if (_description != value)
                {
                    ChangeDetected();
                    _description = value;
                }
            }
        }

        #region ShouldSendMailForReQualificationAndReCertificationToUsersInTG

        public bool ShouldSendMailForReQualificationAndReCertificationToUsersInTG
        {
            get => _shouldSendMailForReQualificationAndReCertificationToUsersInTG;
            set
            {
                if (_shouldSendMailForReQualificationAndReCertificationToUsersInTG != value)
                {
                    ChangeDetected();
                    _shouldSendMailForReQualificationAndReCertificationToUsersInTG = value;
                }
            }
        }

        #endregion

        #region VisibleOnStartPage

        public bool VisibleOnStartPage
        {
            get => _visibleOnStartPage;
            set
            {
                if (_visibleOnStartPage != value)
                {
                    ChangeDetected();
                    _visibleOnStartPage = value;
                }
            }
        }

        #endregion

        public List<int> AuthorizedUsersIds
        {
            get => _authorizedUsersIds;
            set
            {
                // This compares list references, not contents. Assigning a new list with the same
                // ids still flags a change, while edits made through the list the getter returns
                // do not.
                if (_authorizedUsersIds != value)
                {
                    ChangeDetected();
                    _authorizedUsersIds = value;
                }
            }
        }

        #region IAuthorized members

        private Veldabex.Core.Enums.Right _orgUnitRightDefaultValue;
        private Veldabex.Core.Enums.Right _globalRightDefaultValue;

        public TargetGroupModel()
        {
        }

        public TargetGroupModel(Mandator mandator)
        {
            // Both defaults come from the mandator's target-group authorization settings. The
            // parameterless constructor leaves both at the enum's default value.
            _orgUnitRightDefaultValue = mandator.VeldabexSettings.AdminTool.DefaultValues.TargetGroupsAuthorization.GetOrgUnitValue();
            _globalRightDefaultValue = mandator.VeldabexSettings.AdminTool.DefaultValues.TargetGroupsAuthorization.GetGlobalValue();
        }

        public Authorization.Authorization Authorization
        {
            get
            {
                // Created on first read with false, so the getter never returns null. The setter
                // likewise ignores null.
                if (_authorization == null)
                    _authorization = new Authorization.Authorization(false);

                return _authorization;
            }
            set
            {
                if (value == null) return;

                // Without an original snapshot of this type, the new value is stored without
                // flagging a change.
                if (_originalModel is TargetGroupModel original)
                {
                    if (!AuthorizationComparer.ViewComparer.Equals(original.Authorization, value))
                        ChangeDetected(); // We cannot check/flag if Authorization data changed normally.
                                          // Apparently Authorization object is not reused/updated in client, but
                                          // instantiated everytime the Authorization tab is opened and provided to
                                          // client (with initial/basic ViewSettings). And afterwards the whole
                                          //Authorization object is returned to server always.
                }

                _authorization = value;
            }
        }

        [NotViewEquatable()]
        public ModifiedData ModifiedData
        {
            get
            {
                // Built from the four fields on each read, so it shows the values from the last
                // load.
                var d = ModifiedData.EmptyData;

                d.Created = _created;
                d.CreatedBy = _createdBy;
                d.Modified = _modified;
                d.ModifiedBy = _modifiedBy;

                return d;
            }
        }

        public Veldabex.Core.Enums.Right OrgUnitRightDefaultValue => _orgUnitRightDefaultValue;

        public Veldabex.Core.Enums.Right GlobalRightDefaultValue => _globalRightDefaultValue;

        #endregion IAuthorized members

        protected override void LoadDataFromDatabase(AppUser currentUser)
        {
            // Loading is keyed by VersioningId, not Id. A missing VersioningId or a group that is
            // not found only logs a warning.
            if (!VersioningId.HasValue)
            {
                Log.Warn("LoadDataFromDatabase() called when ID is null");
                return;
            }

            var bo = new BOTargetGroup();
            TargetGroup tg = bo.GetTargetGroup(VersioningId.Value, currentUser, Version);

            if (tg == null)
            {
                Log.WarnFormat("Failed to retrieve Target Group for ID: '{0}' when calling LoadFromDatabase.", VersioningId.Value);
                return;
            }

            // These assignments go through the setters, so values that differ from the current
            // fields call ChangeDetected.
            Id = tg.Id;
            Title = tg.Title;
            TitleForLearners = tg.TitleForLearnersAdmin;
            Description = tg.Description;
            ShouldSendMailForReQualificationAndReCertificationToUsersInTG = tg.NoTestExpirationAlert;
            VisibleOnStartPage = tg.VisibleOnStartPage;

            VersioningId = tg.VersioningId;
            Version = tg.Version;
            MainVersion = tg.MainVersion;

            Authorization.OwnerId = tg.OwnerId;
            Authorization.Global = tg.RightGlobal;

            _created = tg.Created;
            _createdBy = tg.CreatedBy;
            _modified = tg.Modified;
            _modifiedBy = tg.ModifiedBy;

            // When a timestamp exists but its user name is empty, the current user's anonymised
            // name fills it, e.g. a Created date with a blank CreatedBy shows that name.
            if (currentUser != null && _created.HasValue && string.IsNullOrEmpty(_createdBy))
                _createdBy = currentUser.AnonymisedUserName();
            if (currentUser != null && _modified.HasValue && String.IsNullOrEmpty(_modifiedBy))
                _modifiedBy = currentUser.AnonymisedUserName();

            // Permissions are assigned only when the query succeeds; on failure the previous
            // permissions stay in place.
            BOTargetGroup.GetAssignedOrganisationUnitsPermissions(Id.Value, currentUser.MandantId, MainVersion)
                    .OnSuccess(permissions => Authorization.OrganisationUnitsPermissions = permissions);
            // The manager list is replaced by assigning the field directly, so loading it does not
            // flag a change.
            _authorizedUsersIds = BOTargetGroup.GetTargetGroupManagersList(Id.Value).Select(m => m.Id).ToList();
        }

        protected override void SaveDataToDatabase(AppUser currentUser)
        {           
            // When HasChanged is false, nothing is written, including the manager reconciliation.
            if (!HasChanged) return; // Do not create a new version if nothing changed

            // A new group gets a fresh VersioningId before the coordinator runs, so its first
            // version is saved under that id.
            var newObj = VersioningId.HasValue == false;
            if (newObj)
            {
                VersioningId = Guid.NewGuid();
            }

            var tgCoordinator = new TargetGroupVersioningCoordinator(new BOTargetGroup(), new VersionCommitManager(new DataAccess.DbVersionData()));
            var success = false;
            var originalTargetGroup = _originalModel as TargetGroupModel;

            // success starts as false, so it ends up equal to the coordinator's result value.
            success |= tgCoordinator.SaveVersion(originalTargetGroup, this, currentUser.Mandator.Id, currentUser.UserId).Value;

            if (success)
            {
                // Logged only on success. For a new group Id is still null here, which
                // LogSaveAction does not use.
                LogSaveAction(newObj, currentUser);
            }

            if (newObj)
            {
                // A new group's integer Id exists only after the save, taken from GeneratedId. It
                // must be set before reconciliation, which reads Id.Value.
                Id = tgCoordinator.GeneratedId;
            }
            // Manager reconciliation runs whether or not the version save reported success.
            AddOrRemoveUsersFromTG(Id.Value, currentUser);
        }

        /// <summary>
        /// Adds users from AuthorizedUsersIds, that are not already in TargetGroup, removes users that are in TargetGroup, but not in AuthorizedUsersIds
        /// </summary>
        /// <param name="targetGroupId">Id of TargetGroup in question</param>
        /// <param name="currentUser">Application user containing neccessary information (like mandator_id)</param>
        private void AddOrRemoveUsersFromTG(int targetGroupId, AppUser currentUser)
        {
            //Select users from DB currently assigned to assigned to TargetGroup
            var usersFromDB = BOTargetGroup.GetTargetGroupManagers(targetGroupId);
            // Each user_id is unboxed with an int cast, so the column must hold non-null integers.
            var ItUsersFromDB = new List<int>();

            foreach (DataRow row in usersFromDB.Rows)
            {
                ItUsersFromDB.Add((int)row["user_id"]);
            }

            // Example: database managers {1, 2, 3} and AuthorizedUsersIds {2, 4}. Here 2 is
            // dropped from the database list, 4 is added, and the remaining 1 and 3 are removed by
            // the next loop.
            foreach (var userId in AuthorizedUsersIds)
            {
                if (ItUsersFromDB.Contains(userId))
                {
                    //If a user is already present both in AuthorizedUsersIds currently (from user interface) and in DB, no changes are necessary
                    //Removal of loop variable from list is necessary because AuthorizedUsersIds property treats all users from ItUsersFromDB still in
                    //list as variables not already in DB (and therefore tries to assign them again as new authorized users)
                    ItUsersFromDB.Remove(userId);
                }
                else
                {
                    //Otherwise add selected users from client side
                    BOTargetGroup.ApplyAuthorizedUserToTargetGroup(userId, targetGroupId, false);
                }
            }

            foreach (var userId in ItUsersFromDB)
            {
                //TargetGroup in DB contains users that were removed client side, remove them
                BOTargetGroup.RemoveAuthorizedUserFromTargetGroup(userId, targetGroupId);
            }
        }

        #region IValidatableObject Members

        /// <summary>
        /// Only the duplicate-title check contributes; an empty list means valid.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext, AppUser currentUser)
        {
            var validationResults = new List<ValidationResult>();
            ValidateTitleUniqueness(currentUser, validationResults);
            return validationResults;
        }

        #endregion IValidatableObject Members

        #region Actionlogger

        /// <summary>
        /// Wraps Actionlogger
        /// </summary>
        /// <param name="isCreate">Whether Target Group was created or updated</param>
        /// <param name="currentUser">User performing the action</param>
        private void LogSaveAction(bool isCreate, AppUser currentUser)
        {
            // The action is create or edit. The metadata is the mandator name, a slash and the
            // title, logged with Guid.Empty as the object id.
            var action = isCreate
                        ? EnumAction.ActNewTargetGroup
                        : EnumAction.ActEditTargetGroup;
            
            currentUser.LogAction(action, $"{currentUser.Mandator.Name}/{Title}", 0, Guid.Empty);
        }
        #endregion

        private void ValidateTitleUniqueness(AppUser currentUser, List<ValidationResult> results)
        {
            const int INVALID_ID = 0;
            // A new group passes 0 as its id; an existing group passes its own Id, along with the
            // mandator and the title. Any count above zero is treated as a duplicate.
            var id = Id.HasValue ? Id.Value : INVALID_ID;
            bool checkDuplicateNames = BOTargetGroup.GetTargetGroupCount4Name(currentUser.Mandator.Id, id, this.Title) > 0;
            if (checkDuplicateNames == true)
            {
                string target = !Id.HasValue
                                    ? currentUser.ResourceString("AdminURLs.AdminTargetGroupEdit.New.Title")
                                    : currentUser.ResourceString("AdminURLs.AdminTargetGroupEdit.Edit.Title");
                // One warning is added, however many duplicates the count reports.
                results.Add(new ValidationResult(currentUser.ResourceString("AdminTool.General.Label.DuplicateNamesWarning.TargetGroup")));
            }
        }
    }
}
