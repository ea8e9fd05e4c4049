/*
 * Holds an editable rating category for the admin tool: its base record, its titles, learner
 * titles and descriptions per language, the item types it applies to, and audit fields.
 * LoadDataFromDatabase fills the model through BORating. It maps the non-localized record first so
 * the three resource ids are known, then reads each resource set and the item types.
 * SaveDataToDatabase inserts when Id is null; otherwise it updates only if the view comparer finds
 * a difference from _originalModel, and it logs the action after a successful write. Validate
 * requires at least one non-empty title.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Veldabex.BizObjects.Comparers;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Mapper.DTO;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.Web.Model.AdminTool;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    [Serializable()]
    public class RatingCategoryModel : AbstractModelBase<Guid>
    {
        #region private Dictionaries

        /// <summary>
        /// Keyed by the resource's Language_id. The getter-only properties below expose these
        /// collections, so callers can change their contents but cannot replace the instances.
        /// </summary>
        private readonly Dictionary<int, string> _localizedTitles = new Dictionary<int, string>();
        private readonly Dictionary<int, string> _localizedTitlesForLearners = new Dictionary<int, string>();
        private readonly Dictionary<int, string> _localizedDescriptions = new Dictionary<int, string>();
        private readonly List<ItemType> _itemTypes = new List<ItemType>();
        #endregion

        #region Model-Properties
        [NotViewEquatable]
        public Guid MandatorId { get; set; }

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

        public List<ItemType> ItemTypes
        {
            get { return _itemTypes; }
        }

        public bool IsCommentPossible { get; set; }
        #endregion

        #region Sortable-Tree-Trait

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
        /// <summary>
        /// Built fresh on each read from ModifiedData.EmptyData plus the created and modified
        /// fields. The deletion fields and the user ids are not carried over.
        /// </summary>
        [NotViewEquatable]
        public ModifiedData ModifiedData
        {
            get
            {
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
            // Everything below depends on Id.Value, so a model without a stored key cannot be
            // loaded.
            if (Id == null || Id.Value == Guid.Empty)
                throw new System.InvalidOperationException("Can't call LoadDataFromDatabase when Id is null or Guid.Empty.");
            #region Initialize-Localized-Properties
            var bo = new BORating();
            var result = bo.GetRatingCategoryNonLocalized(Id.Value);
            // If the read or the mapping fails, the method returns early. None of the localized
            // texts or item types are loaded in that case.
            if (result.Failure)
                return;

            if (RatingCategoryMapper.MapDtoToView(result.Value, this).Failure)
                return;

            // Must run after the mapping, because the mapping supplies LocalizedTitleId.
            // Dictionary.Add throws if a language id is already present, so the dictionaries have
            // to be empty when loading starts.
            bo.GetResources(LocalizedTitleId)
                 .OnSuccess(resources =>
                 {
                     resources.ForEach(resource =>
                     {
                         LocalizedTitles.Add(resource.Language_id, resource.Text);
                     });

                 });

            bo.GetResources(LocalizedTitleForLearnersId)
                .OnSuccess(resources =>
                {
                    resources.ForEach(resource =>
                    {
                        LocalizedTitlesForLearners.Add(resource.Language_id, resource.Text);
                    });

                });


            bo.GetResources(LocalizedDescriptionId)
                .OnSuccess(resources =>
                {
                    resources.ForEach(resource =>
                    {
                        LocalizedDescriptions.Add(resource.Language_id, resource.Text);
                    });

                });

            // If the lookup fails, _itemTypes is left as it was.
            bo.GetItemTypes(Id.Value)
                .OnSuccess(itemTypes => _itemTypes.AddRange(itemTypes));
            #endregion
        }

        public override void Save(AppUser currentUser)
        {
            SaveDataToDatabase(currentUser);
        }

        protected override void SaveDataToDatabase(AppUser currentUser)
        {
            IRatingData ratingData = new BORating();
            // Used only in the log text. It takes the first non-empty title the dictionary yields:
            // {1: "", 2: "Clarity"} gives "Clarity", while no titles or only empty ones give an
            // empty string.
            var logTitle = LocalizedTitles.Any(t => !string.IsNullOrEmpty(t.Value))
                ? LocalizedTitles.First(t => !string.IsNullOrEmpty(t.Value)).Value
                : string.Empty;
            var originalModel = this._originalModel as RatingCategoryModel;


            // A null Id marks a new category. New also receives the mandator's multi-mandator flag
            // and the configured default for excluding new categories from related items. The
            // returned id is stored before logging, so the log entry carries it.
            if (Id == null) 
                ratingData.New(this, currentUser.UserId, currentUser.Mandator.TrainingsMultiMandator, currentUser.VeldabexSettings.AdminTool.DefaultValues.RatingCategory.ExcludeNewRatingCategoryFromRelatedItems).OnSuccess(id => { Id = id; })
                    .OnSuccess(() => currentUser.LogAction(EnumAction.ActNewRatingCategory, $"Rating Category title = '{logTitle}'", objPK: Id));
            else
            {

                // If the comparer finds no difference from the snapshot in _originalModel, nothing
                // is written or logged. After an update, the returned DTO is mapped back onto this
                // model before the log entry is written.
                if (!RatingCategoryComparer.ViewComparer.Equals(originalModel, this ))
                    ratingData.Update(this, currentUser.UserId)
                        .OnSuccess(msg => RatingCategoryMapper.MapDtoToView(msg, this))
                        .OnSuccess(() => currentUser.LogAction(EnumAction.ActEditRatingCategory, $"Rating Category title = '{logTitle}'", objPK: Id));
            }

        }

        public List<ValidationResult> Validate(ValidationContext validationContext, Mandator mandator)
        {
            var results = new List<ValidationResult>();

            // Fails when there are no titles or every title is null or empty, for example {1: "",
            // 3: null}. The error is attached to the title caption as its member name.
            if (LocalizedTitles.Count == 0 || LocalizedTitles.Values.All(string.IsNullOrEmpty))
            {
                results.Add(new ValidationResult(mandator.ResourceString("AdminTool.General.Error.TitleNotEmptyMessage"), new[] { mandator.ResourceString("AdminTool.General.Caption.Title") }));
            }

            return results;
        }

        #endregion
    }
}
