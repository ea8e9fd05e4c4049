/*
 * Holds a document item's editable fields for content management, tracks whether any of them
 * changed, and loads and saves them. Each setter calls ChangeDetected only when the new value
 * differs, and HasChanged combines that local flag with the base class's tracking; ResetChanges
 * clears both. LoadDataFromDatabase finds the document by Id or else by FolderName, runs the base
 * load, then writes the found values straight into the backing fields, so loading never raises the
 * local flag. SaveDataToDatabase gives a new document a Guid, saves contact info and the versioned
 * data through a DocumentVersioningCoordinator, then saves related data and writes one log entry
 * if anything was stored.
 */
using System;
using System.IO;
using log4net;
using VeldabexEnums = Veldabex.Core.Enums;
using VeldabexDTO = Veldabex.Core.DTO;
using Veldabex.BizObjects;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Model;
using Veldabex.BizObjects.Versioning;
using WELRODOR.Utils;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    [Serializable]
    public class DocumentModel : ItemModel, IContentVersionedModel
    {
        /// <summary>
        /// Static, so all instances share one logger and it is not part of the serialized state.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(DocumentModel));

        public DocumentModel()
        {
            ItemType = VeldabexEnums.ItemType.Document;
        }

        /// <summary>
        /// Same as the parameterless constructor, except that the version number is handed to the
        /// base constructor.
        /// </summary>
        public DocumentModel(int version)
            : base(version)
        {
            ItemType = VeldabexEnums.ItemType.Document;
        }

        /// <summary>
        /// Raised by every setter in this class when a value really changes; only ResetChanges
        /// clears it.
        /// </summary>
        private bool _hasChangedLocal = false;
        private String _folderName;
        /// <summary>
        /// Href and EmailAddresses start as empty strings, while _folderName starts as null.
        /// </summary>
        private String _href = string.Empty;
        private String _emailAddresses = string.Empty;
        private bool _readConfirmation;
        private bool _sendReadConfirmationMail;
        private int? _weight;
        private DateTime _importedDate;
        private int _importedByUserId;


        protected void ChangeDetected()
        {
            _hasChangedLocal = true;
        }

        /// <summary>
        /// Resets all changes made to the object data since last load from the database.
        /// </summary>
        public override void ResetChanges()
        {
            // Base state is reset first, then the local flag, so HasChanged reads false
            // afterwards.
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
                // True if either the base fields or any field of this class changed, e.g. only
                // Href edited gives false || true = true.
                return base.HasChanged || _hasChangedLocal;
            }
        }

        /// <summary>
        /// Folder name of the Document content.
        /// </summary>
        [NotViewEquatable]
        public string FolderName
        {
            set
            {
                // String != compares values, so assigning an equal string leaves the change flag
                // untouched.
                if (_folderName != value)
                {
                    ChangeDetected();
                    _folderName = value;
                }
            }
            get { return _folderName; }
        }

        /// <summary>
        /// Hyperlink to the Document content.
        /// </summary>
        public string Href
        {
            set
            {
                if (_href != value)
                {
                    ChangeDetected();
                    _href = value;
                }
            }
            get { return _href; }
        }

        /// <summary>
        /// Email recipients of the Document content.
        /// </summary>
        public string EmailAddresses
        {
            set
            {
                if (_emailAddresses != value)
                {
                    ChangeDetected();
                    _emailAddresses = value;
                }
            }
            get { return _emailAddresses; }
        }

        /// <summary>
        /// Gets/Sets a value indicating whether reading confirmation is enabled.
        /// </summary>
        public bool ReadConfirmation
        {
            get { return _readConfirmation; }
            set
            {
                if (_readConfirmation != value)
                {
                    ChangeDetected();
                    _readConfirmation = value;
                }
            }
        }

        /// <summary>
        /// Gets/Sets a value indicating whether the read confirmation should be sent via email.
        /// </summary>
        public bool SendReadConfirmationMail
        {
            get { return _sendReadConfirmationMail; }
            set
            {
                if (_sendReadConfirmationMail != value)
                {
                    ChangeDetected();
                    _sendReadConfirmationMail = value;
                }
            }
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
                // Lifted comparison on int?: null vs null counts as equal, while null vs 0 counts
                // as a change.
                if (_weight != value)
                {
                    ChangeDetected();
                    _weight = value;
                }
            }
        }

        [NotViewEquatable]
        public DateTime ImportedDate
        {
            get
            {
                return _importedDate;
            }
            set
            {
                if (_importedDate != value)
                {
                    ChangeDetected();
                    _importedDate = value;
                }
            }
        }

        [NotViewEquatable]
        public int ImportedByUserId
        {
            get
            {
                return _importedByUserId;
            }
            set
            {
                if (_importedByUserId != value)
                {
                    ChangeDetected();
                    _importedByUserId = value;
                }
            }
        }


        /// <summary>
        /// Loads all item data from database.
        /// </summary>
        /// <param name="currentUser">Current user object.</param>
        protected override void LoadDataFromDatabase(AppUser currentUser)
        {
            // With neither key there is nothing to look up, so the model is left as it is.
            if (!Id.HasValue && string.IsNullOrEmpty(FolderName))
            {
                Log.Error("LoadDataFromDatabase() called when Id and FolderName are null");
                return;
            }

            IDocumentData objIDocumentData = new BODocuments();

            DocumentModel docModel = null;
            // The folder-name lookup passes no version and uses Mandator.Id, unlike the Id lookup
            // below, which uses MandantId and Version.
            if (!Id.HasValue && !string.IsNullOrEmpty(FolderName))
            {
                docModel = (DocumentModel)objIDocumentData.GetDocument(FolderName, currentUser.Mandator.Id, currentUser.UserId);
                // A missing folder match returns quietly, without the error log that the Id path
                // gets.
                if (docModel == null)
                {
                    return;
                }

                // The found Id is adopted so that the base load and any later save work on that
                // document.
                Id = docModel.Id;
            }
            else if (Id.HasValue)
            {
                docModel = (DocumentModel)objIDocumentData.GetDocument(Id.Value, null, currentUser.MandantId, currentUser.UserId, Version);
            }

            // Reached with null only from the Id lookup, because the folder path already returned
            // on null.
            if (docModel == null)
            {
                Log.ErrorFormat("Failed to retrieve Document for Id '{0}' and FolderName '{1}' when calling LoadFromDatabase.", Id, FolderName);
                return;
            }

            // The base load runs only after the lookup succeeded, so Id is set by then.
            base.LoadDataFromDatabase(currentUser);

            // Assigning backing fields instead of properties keeps loading from marking the model
            // as changed.
            _folderName = docModel.FolderName;
            _href = docModel.Href;
            _weight = docModel.Weight;
            _importedDate = docModel.ImportedDate;
            _importedByUserId = docModel.ImportedByUserId;
            _readConfirmation = docModel.ReadConfirmation;
            _emailAddresses = docModel.EmailAddresses;
            _sendReadConfirmationMail = docModel.SendReadConfirmationMail;
        }

        /// <summary>
        /// Saves all item data to database.
        /// </summary>
        /// <param name="currentUser">Current app user.</param>
        protected override void SaveDataToDatabase(AppUser currentUser)
        {
            // Defaults describe an edit and are replaced below when the document is new.
            String oMessage = "Document '{0}' updated.";
            VeldabexEnums.EnumAction action = VeldabexEnums.EnumAction.ActEditDocument;

            if (!Id.HasValue)
            {
                oMessage = "Document '{0}' created.";
                action = VeldabexEnums.EnumAction.ActImportDocument;
                // The Id is assigned before anything is stored, so the versioning save and the log
                // entry both use it.
                Id = Guid.NewGuid();
            }

            if (currentUser == null)
            {
                throw new ArgumentNullException("currentUser");
            }

            // Cast with as, so savedModel is null when the original model is not a DocumentModel.
            var savedModel = _originalModel as DocumentModel;
            bool hasSaved = SaveContactInfo(currentUser.MandantId);
            // The mandant's documents library folder, with forward slashes turned into
            // backslashes, joined with FolderName.
            string materialPath = Path.Combine(BOLibrary.GetMaterialFolderAsUnc(BOLibrary.LibraryType.Documents, currentUser.MandantId)
                .Replace("/", "\\"), FolderName);
            // Only the last path segment of the library folder for Guid.Empty is kept and passed
            // to the coordinator.
            var masterFolder = new DirectoryInfo(BOLibrary.GetMaterialFolderAsUnc(BOLibrary.LibraryType.Documents, Guid.Empty)).Name;

            var versioner = new DocumentVersioningCoordinator(new BODocuments(), ItemData, new BOItemContents(), new BORecertificationExcludedTargetGroups(), new DbAuthorizationData(), new VersionCommitManager(new DbVersionData()), materialPath, masterFolder);
            // The coordinator gets the previous state and this one.
            var saveResult = versioner.SaveVersion(
                savedModel,
                this,
                currentUser.Mandator.Id,
                currentUser.UserId);
            // On failure the error is logged and an exception is thrown, so none of the follow-up
            // saves or the action log run.
            if (saveResult.Failure)
            {
                Log.Error(saveResult.Error);
                throw new Exception("Error saving the version details for DocumentModel");
            }
            else
            {
                // The |= operator does not short-circuit, so every save step below runs even if an
                // earlier one already returned true.
                hasSaved |= saveResult.Value;
                hasSaved |= SaveEduCatalogAvailableForTargetGroupsAndOrgUnits();
                hasSaved |= SaveExcludedRatingCategories();
                // Assignments are saved only when the base tracking reports a change; changes to
                // this class's own fields alone do not trigger them.
                if (base.HasChanged)
                {
                    hasSaved |= SaveAssignments(currentUser);
                }

                // One log entry per save, with the create or edit action and message chosen above,
                // formatted with Title.
                if (hasSaved)
                {
                    // Log action to database log table.
                    AppUser.LogAction(CommonHelper.GetGuid(currentUser.MandantId), currentUser.UserId, action, string.Format(oMessage, Title), 0, Id.Value);
                }
            }
        }

        /// <summary>
        /// Prepares the item content of this document.
        /// </summary>
        /// <param name="mandatorId">Mandator id.</param>
        /// <param name="contentTypeFolder">Content type folder.</param>
        public VeldabexDTO.ItemContent PrepareItemContent(Guid mandatorId, string contentTypeFolder)
        {
            // Both checks throw ApplicationException, e.g. a document with an Id but FolderName ""
            // fails the second check.
            if (!Id.HasValue) throw new ApplicationException("Item content cannot be prepared for a document with no Id.");
            if (String.IsNullOrEmpty(FolderName)) throw new ApplicationException("Item content cannot be prepared for a document with a null or empty folder name.");

            return new VeldabexDTO.ItemContent { ItemId = Id.Value, MandatorId = mandatorId, Name = FolderName, ContentTypeFolder = contentTypeFolder };
        }
    }
}
