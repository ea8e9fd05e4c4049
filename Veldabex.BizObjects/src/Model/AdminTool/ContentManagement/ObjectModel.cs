using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using log4net;
using Veldabex.Web.Model.AdminTool;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// Admin model of one entry of tblObjects (see BOObjects.ObjectType). The edited texts and
    /// the mandator count as changes; version, audit and deletion data do not.
    /// </summary>
    [Serializable]
    public class ObjectModel : AbstractModelBase<Guid>
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ObjectModel));

        private Guid _mandatorId;
        private string _title;
        private string _titleForLearners;
        private string _description;

        public BOObjects.ObjectType Type { get; set; }

        public Guid MandatorId
        {
            get => _mandatorId;
            set => _mandatorId = TrackChange(value, _mandatorId);
        }

        public string Title
        {
            get => _title;
            set => _title = TrackChange(value, _title);
        }

        public string TitleForLearners
        {
            get => _titleForLearners;
            set => _titleForLearners = TrackChange(value, _titleForLearners);
        }

        public string Description
        {
            get => _description;
            set => _description = TrackChange(value, _description);
        }

        [NotViewEquatable]
        public int? Version { get; set; }

        [NotViewEquatable]
        public ModifiedData ModifiedData { get; set; }

        [NotViewEquatable]
        public string DeletedBy { get; set; }

        [NotViewEquatable]
        public int? DeletedByUserId { get; set; }

        [NotViewEquatable]
        public DateTime? DeletedDate { get; set; }

        /// <summary>
        /// Loads the object in the model's version, the current one when Version is null. A
        /// missing Id or row is logged and leaves the values untouched.
        /// </summary>
        protected override void LoadDataFromDatabase(AppUser currentUser)
        {
            if (!Id.HasValue)
            {
                log.Warn("LoadDataFromDatabase() called when Id is null");
                return;
            }

            var row = BOObjects.GetObject(Id.Value, Version);
            if (row == null)
            {
                log.WarnFormat("Failed to retrieve object '{0}' when calling LoadFromDatabase.", Id.Value);
                return;
            }

            BOObjects.MapRowToObject(row, this);
        }

        /// <summary>
        /// Saves the object as its Type for the user's mandator; a new object gets its Id here,
        /// and the saved version replaces Version.
        /// </summary>
        protected override void SaveDataToDatabase(AppUser currentUser)
        {
            int version;
            Guid? id = Id;

            BOObjects.ChangeObject(Type, ref id, currentUser.MandantId, Title, TitleForLearners, Description, currentUser, out version);
            Id = id;
            Version = version;
        }
    
        /// <summary>
        /// The title must not be empty.
        /// </summary>
        public virtual List<ValidationResult> Validate(ValidationContext validationContext, Mandator mandator)
        {
            var results = new List<ValidationResult>();
            if (string.IsNullOrEmpty(Title))
            {
                results.Add(new ValidationResult(mandator.ResourceString("AdminTool.General.Error.TitleNotEmptyMessage"), new[] { mandator.ResourceString("AdminTool.General.Caption.Title") }));
            }
            return results;
        }
    }
}
