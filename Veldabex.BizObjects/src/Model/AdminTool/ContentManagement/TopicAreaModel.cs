/*
 * Holds an editable topic area for the admin tool: its base record, image id, titles, learner
 * titles and descriptions per language, a contact, a tag, and lists of assigned items and
 * curriculum offers. LoadDataFromDatabase maps the non-localized record first so the resource and
 * contact ids are known. It then reads the localized texts, the contact and both assignment lists
 * through BOTopicArea. SaveDataToDatabase inserts the record, or updates it when the view comparer
 * sees a change from _originalModel, then saves the contact and logs. After that it always writes
 * the item assignments, and writes curriculum offers only when flagged. Validate checks for a
 * title and a unique tag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using BOContacts = Veldabex.BizObjects.BOContacts;
using Veldabex.BizObjects.Comparers;
using Veldabex.BizObjects.Mapper.DTO;
using Veldabex.Web.Model.AdminTool;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    [Serializable()]
    public class TopicAreaModel : AbstractModelBase<Guid>, IImagedModel, IModelWithContact
    {
        #region private Dictionaries

        /// <summary>
        /// Keyed by the resource's Language_id. The getter-only properties expose these
        /// collections, so only their contents change, never the instances.
        /// </summary>
        private readonly Dictionary<int, string> _localizedTitles = new Dictionary<int, string>();
        private readonly Dictionary<int, string> _localizedTitlesForLearners = new Dictionary<int, string>();
        private readonly Dictionary<int, string> _localizedDescriptions = new Dictionary<int, string>();
        /// <summary>
        /// Not readonly, because LoadDataFromDatabase replaces both lists with fresh ones from
        /// BOTopicArea.
        /// </summary>
        private List<KeyValuePair<Guid, int>> _itemsAssigned = new List<KeyValuePair<Guid, int>>();
        private List<KeyValuePair<Guid, int>> _curriculumEduOffersAssigned = new List<KeyValuePair<Guid, int>>();
        #endregion

        /// <summary>
        /// Starts as an empty Contact rather than null, so ContactId can be read and set before any
        /// contact is loaded.
        /// </summary>
        private BOContacts.Contact _contactInformation = new BOContacts.Contact();

        #region Model-Properties
        [NotViewEquatable]
        public Guid MandatorId { get; set; }


        public Guid? ImageFileId { get; set; }

        public Guid? LocalizedTitleId { get; set; }

        public Dictionary<int, string> LocalizedTitles
        {
            get { return _localizedTitles; }
        }

        public Guid? LocalizedTitleForLearnersId { get; set; }

        public Dictionary<int, string> LocalizedTitlesForLearners
        {
            get { return _localizedTitlesForLearners; }
        }

        public Guid? LocalizedDescriptionId { get; set; }

        public Dictionary<int, string> LocalizedDescriptions
        {
            get { return _localizedDescriptions; }
        }

        /// <summary>
        /// Reads and writes the Id of the current contact object. Assigning ContactInformation or
        /// loading a contact therefore also changes ContactId.
        /// </summary>
        public Guid? ContactId
        {
            get { return _contactInformation.Id; }
            set { _contactInformation.Id = value; }
        }
        public BOContacts.Contact ContactInformation
        {
            get { return _contactInformation; }
            set { _contactInformation = value; }
        }

        public string Tag { get; set; }
        #endregion

        #region Sortable-Tree-Trait

        public bool IsLinkGenerated { get; set; }

        /// <summary>
        /// Set by the caller. SaveDataToDatabase rewrites curriculum offer assignments only when
        /// this is true, and nothing here resets it.
        /// </summary>
        [NotViewEquatable]
        public bool IsAssignedCurriculumEduOffersChanged { get; set; }

        public int SortOrder { get; set; }

        #endregion


        [NotViewEquatable]
        public DateTime? Created { get; set; }

        [NotViewEquatable]
        public string CreatedBy { get; set; }

        [NotViewEquatable]
        public int? CreatedByUserId { get; set; }

        #region ModifiedData-Trait
        [NotViewEquatable]
        public DateTime? Modified { get; set; }

        [NotViewEquatable]
        public string ModifiedBy { get; set; }

        [NotViewEquatable]
        public int? ModifiedByUserId { get; set; }
        #endregion

        #region DeleteData-Trait
        [NotViewEquatable]
        public DateTime? Deleted { get; set; }

        [NotViewEquatable]
        public string DeletedBy { get; set; }

        [NotViewEquatable]
        public int? DeletedByUserId { get; set; }
        #endregion

        #region other stuff
        public List<KeyValuePair<Guid, int>> ItemsAssigned
        {
            get { return _itemsAssigned; }
        }
        public List<KeyValuePair<Guid, int>> CurriculumEduOffersAssigned
        {
            get { return _curriculumEduOffersAssigned; }
        }



        [NotViewEquatable]
        public ModifiedData ModifiedData
        {
            get
            {
                // Built fresh on each read from EmptyData plus the created and modified fields
                // only. The deletion fields and user ids are left out.
                ModifiedData modifiedData = ModifiedData.EmptyData;

                modifiedData.Created = this.Created;
                modifiedData.CreatedBy = this.CreatedBy;
                modifiedData.Modified = Modified;
                modifiedData.ModifiedBy = ModifiedBy;

                return modifiedData;
            }
        }
        #endregion

        #region Overriden Model-Functions
        protected override void LoadDataFromDatabase(AppUser currentUser)
        {
            // Everything below uses Id.Value, so a model without a stored key cannot be loaded.
            if (Id == null || Id.Value == Guid.Empty)
                throw new System.InvalidOperationException("Can't call LoadDataFromDatabase when Id is null or Guid.Empty.");
            #region Initialize-Localized-Properties
            var topicAreaData = new BOTopicArea();
            var result = topicAreaData.GetTopicAreaNonLocalized(Id.Value);
            // If the read or the mapping fails, the method returns early. The texts, the contact
            // and both assignment lists then stay as they were.
            if (result.Failure)
                return;

            if (TopicAreaMapper.MapDtoToView(result.Value, this).Failure)
                return;

            // Must run after the mapping, which supplies the resource ids. Dictionary.Add throws
            // on a language id that is already present, so the dictionaries must be empty before
            // loading.
            topicAreaData.GetResources(LocalizedTitleId)
                 .OnSuccess(resources =>
                 {
                     resources.ForEach(resource =>
                     {
                         LocalizedTitles.Add(resource.Language_id, resource.Text);
                     });

                 });

            topicAreaData.GetResources(LocalizedTitleForLearnersId)
                .OnSuccess(resources =>
                {
                    resources.ForEach(resource =>
                    {
                        LocalizedTitlesForLearners.Add(resource.Language_id, resource.Text);
                    });

                });


            topicAreaData.GetResources(LocalizedDescriptionId)
                .OnSuccess(resources =>
                {
                    resources.ForEach(resource =>
                    {
                        LocalizedDescriptions.Add(resource.Language_id, resource.Text);
                    });

                });
            // Runs only when the mapped record names a contact. On success, the loaded contact
            // replaces _contactInformation, and ContactId then follows that object's Id.
            if (ContactId != null)
                topicAreaData.GetContactInfo(ContactId)
                    .OnSuccess(contactInfo => { _contactInformation = contactInfo; });

            #endregion
            // Both lists are read for the current user's mandant and replace whatever the model
            // held before.
            this._itemsAssigned = BOTopicArea.GetTopicAreaItems(Id.Value, currentUser.MandantId);

            this._curriculumEduOffersAssigned = BOTopicArea.GetTopicAreaCurriculumEduOffers(Id.Value, currentUser.MandantId);
        }

        public override void Save(AppUser currentUser)
        {
            SaveDataToDatabase(currentUser);
        }

        protected override void SaveDataToDatabase(AppUser currentUser)
        {
            var topicAreaData = new BOTopicArea();
            // Used only in the log text. It takes the first non-empty title the dictionary yields:
            // {1: "", 2: "Science"} gives "Science", while no titles or only empty ones give an
            // empty string.
            var logTitle = LocalizedTitles.Any(t => !string.IsNullOrEmpty(t.Value))
                ? LocalizedTitles.First(t => !string.IsNullOrEmpty(t.Value)).Value
                : string.Empty;
            // New stores the returned id in Id before SaveContactInfo runs, so the new contact is
            // created with the new record's id.
            if (Id == null)
                topicAreaData.New(this, currentUser.UserId, currentUser.Mandator.TrainingsMultiMandator).OnSuccess(id => { Id = id; })
                    .OnSuccess(() => SaveContactInfo(currentUser.MandantId))
                    .OnSuccess(() => currentUser.LogAction(EnumAction.ActNewTopicArea, $"Topic area title = '{logTitle}'", objPK: Id));
            else
            {
                // If the view is unchanged, the update, the contact save and the log entry are all
                // skipped. The assignment writes below still run.
                if (!TopicAreaComparer.ViewComparer.Equals(_originalModel as TopicAreaModel, this))
                    topicAreaData.Update(this, currentUser.UserId)
                        .OnSuccess(dto => TopicAreaMapper.MapDtoToView(dto, this))
                        .OnSuccess(() => SaveContactInfo(currentUser.MandantId))
                        .OnSuccess(() => currentUser.LogAction(EnumAction.ActEditTopicArea, $"Topic area title = '{logTitle}'", objPK: Id));
            }
            // Runs on both paths, including when no view change was found. It needs Id to have a
            // value, which on the insert path is the id returned by New.
            BOTopicArea.AssignItemsToTopicArea(Id.Value, ItemsAssigned, currentUser.MandantId);

            if (IsAssignedCurriculumEduOffersChanged)
                BOTopicArea.AssignCurriculumEduOffersToTopicArea(Id.Value, CurriculumEduOffersAssigned, currentUser.MandantId);
        }

        public List<ValidationResult> Validate(ValidationContext validationContext, Mandator mandator)
        {
            var results = new List<ValidationResult>();

            if (LocalizedTitles.Count == 0 || LocalizedTitles.Values.All(string.IsNullOrEmpty))
            {
                results.Add(new ValidationResult(mandator.ResourceString("AdminTool.General.Error.TitleNotEmptyMessage"), new[] { mandator.ResourceString("AdminTool.General.Caption.Title") }));
            }

            #region Taggröße Validation
            // A null or empty tag skips the uniqueness check. A model without an Id passes
            // Guid.Empty. A failed check adds the generic error-page message under Tag, while a
            // false result adds the unique-tag message.
            if (!string.IsNullOrEmpty(Tag))
            {
                var bo = new BOTopicArea();
                Result<bool> result = bo.IsTagUnique(Id ?? Guid.Empty, Tag);


                if (result.Failure)
                {
                    results.Add(new ValidationResult(mandator.ResourceString("ErrorPageIntro"), new[] { mandator.ResourceString("AdminTool.General.Caption.Tag") }));
                }
                else if (result.Value == false)
                {
                    results.Add(new ValidationResult(mandator.ResourceString("AdminTool.General.Message.UniqueTag"), new[] { mandator.ResourceString("AdminTool.General.Caption.Tag") }));
                }
            }
            #endregion

            return results;
        }

        /// <summary>
        /// Reads a contact through a new BOTopicArea and leaves this model unchanged.
        /// </summary>
        public Result<BOContacts.Contact> GetContactInfo(Guid? contactId)
        {
            var topicAreaData = new BOTopicArea();
            return topicAreaData.GetContactInfo(contactId);
        }

        /// <summary>
        /// Returns true when a contact was created, deleted or updated. If the current contact is
        /// filled and the original is missing or empty, it creates the contact linked to Id and
        /// returns at once. Otherwise, given an original: if the original had a ContactId and the
        /// current contact is empty, it deletes; if not, and DataComparer finds differences, it
        /// updates. For example, an original with contact X and an emptied current contact deletes
        /// X and returns true. With no original and an empty current contact, nothing happens and
        /// it returns false.
        /// </summary>
        public bool SaveContactInfo(Guid mandatorId)
        {
            TopicAreaModel topicAreaOriginal = _originalModel as TopicAreaModel;

            bool hasChanged = false;

            //neuer Kontakt hinzugefügt
            if (!BOContacts.Contact.IsNullOrEmpty(ContactInformation))
            {
                if ((topicAreaOriginal == null) || (BOContacts.Contact.IsNullOrEmpty(topicAreaOriginal.ContactInformation)))
                {
                    BOContacts.CreateContact(mandatorId, ContactInformation, null, Id);
                    hasChanged = true;
                    return hasChanged;
                }
            }
            //Update/Delete vorhandener Kontakt
            if (topicAreaOriginal != null)
            {
                //Delete, da kontakt geleert wurde
                if ((topicAreaOriginal.ContactId != null) && (BOContacts.Contact.IsNullOrEmpty(ContactInformation)))
                {
                    // Deletes by the original's ContactId, since the current contact has been
                    // emptied.
                    BOContacts.DeleteVeldabexContactPhysical(topicAreaOriginal.ContactId.Value);
                    hasChanged = true;
                }
                //Update, da kontakt geändert wurde
                else if (!ContactComparer.DataComparer.Equals(topicAreaOriginal.ContactInformation, ContactInformation))
                {
                    // Uses the current ContactId, which is ContactInformation.Id.
                    BOContacts.UpdateContact(ContactId.Value, ContactInformation);
                    hasChanged = true;
                }
            }
            return hasChanged;
        }

        #endregion
    }
}
