/*
 * Loads, edits and saves one attached file's row through BOAnnotations. Fill copies a DataRow into
 * the backing fields and serves both the DataRow constructor and LoadDataFromDatabase, while the
 * setters route edits through the base change tracking. SaveDataToDatabase writes all fields in
 * one call, creating the id first when the annotation is new. FileHasChanged is set only by the
 * FileId setter and cleared by ResetChanges.
 */
using System;
using System.Data;
using log4net;
using Veldabex.BizObjects;
using WELRODOR.Utils;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// A file attached to an item (agenda, presentation ...). FileHasChanged tells whether another
    /// file was chosen since the load.
    /// </summary>
    [Serializable]
    public class AnnotationModel : AbstractModelBase<Guid>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AnnotationModel));

        private string _title;
        private string _description;
        private Guid? _fileId;
        private BOAnnotations.AnnotationType _annotationType;

        public AnnotationModel()
        {
        }

        public AnnotationModel(DataRow row)
        {
            Fill(row);
        }

        public string Title
        {
            get { return _title; }
            set { _title = TrackChange(value, _title); }
        }

        public string Description
        {
            get { return _description; }
            set { _description = TrackChange(value, _description); }
        }

        public Guid? FileId
        {
            get { return _fileId; }
            set
            {
                // Only a different id counts: setting the same file id again leaves FileHasChanged
                // and the change state untouched.
                if (_fileId != value)
                {
                    _fileId = value;
                    FileHasChanged = true;
                    ChangeDetected();
                }
            }
        }

        public string FileName { get; set; }

        public BOAnnotations.AnnotationType AnnotationType
        {
            get { return _annotationType; }
            set
            {
                if (_annotationType != value)
                {
                    _annotationType = value;
                    ChangeDetected();
                }
            }
        }

        /// <summary>
        /// The file's node in the virtual classroom it was uploaded to.
        /// </summary>
        public int? NodeId { get; set; }

        public bool FileHasChanged { get; private set; }

        public override void ResetChanges()
        {
            base.ResetChanges();
            // Cleared after the base reset, so a saved or reloaded model no longer reports a new
            // file.
            FileHasChanged = false;
        }

        protected override void LoadDataFromDatabase(AppUser currentUser)
        {
            if (!Id.HasValue)
            {
                Log.Warn("LoadDataFromDatabase() called when Id is null");
                return;
            }
            DataRow row = BOAnnotations.GetAnnotation(Id.Value);
            // A missing row is logged and leaves the model's current values in place.
            if (row == null)
            {
                Log.WarnFormat("Failed to retrieve annotation '{0}' when calling LoadFromDatabase.", Id.Value);
                return;
            }
            Fill(row);
        }

        protected override void SaveDataToDatabase(AppUser currentUser)
        {
            if (!Id.HasValue)
            {
                // A new annotation gets its id here, so the save call always receives a value.
                Id = Guid.NewGuid();
            }
            BOAnnotations.SaveAnnotation(currentUser.UserId, currentUser.MandantId, Id.Value, Title, Description, FileId, AnnotationType, NodeId);
        }

        /// <summary>
        /// Writes the backing fields directly, so a load does not trip the setters' change tracking
        /// or FileHasChanged.
        /// </summary>
        private void Fill(DataRow row)
        {
            Id = CommonHelper.GetGuid(row["id"]);
            _title = row["title"] as string;
            _description = row["description"] as string;
            _fileId = CommonHelper.GetGuidNullable(row["file_id"]);
            FileName = row["fileName"] as string;
            _annotationType = (BOAnnotations.AnnotationType)CommonHelper.GetInt(row["annotationType_id"], 0);
            NodeId = CommonHelper.GetInt(row["node_id"]);
        }
    }
}
