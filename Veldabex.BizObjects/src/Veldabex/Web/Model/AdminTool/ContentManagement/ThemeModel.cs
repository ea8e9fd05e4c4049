using System;
using Veldabex.BizObjects.Versioning;
using VeldabexEnums = Veldabex.Core.Enums;
using VeldabexDTO = Veldabex.Core.DTO;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// Admin model of a learning program (theme): the item fields, the folder its files lie in
    /// and how it is played.
    /// </summary>
    [Serializable]
    public class ThemeModel : ItemModel, IContentVersionedModel
    {
        private string _folderName;
        private string _playerId;
        private int? _themeWidth;
        private int? _themeHeight;

        public ThemeModel()
        {
            ItemType = VeldabexEnums.ItemType.Theme;
        }

        public ThemeModel(int version)
            : base(version)
        {
            ItemType = VeldabexEnums.ItemType.Theme;
        }

        public string FolderName
        {
            get { return _folderName; }
            set { Track(ref _folderName, value); }
        }

        /// <summary>
        /// The WBT player the theme is played with.
        /// </summary>
        public string PlayerId
        {
            get { return _playerId; }
            set { Track(ref _playerId, value); }
        }

        public int? ThemeWidth
        {
            get { return _themeWidth; }
            set { Track(ref _themeWidth, value); }
        }

        public int? ThemeHeight
        {
            get { return _themeHeight; }
            set { Track(ref _themeHeight, value); }
        }

        /// <summary>The identifier of the course package's manifest the theme was imported from.</summary>
        public string ManifestId { get; set; }

        public string WbtVersion { get; set; }

        public string Author { get; set; }

        /// <summary>The learning time the package's metadata gives, in minutes.</summary>
        public double? LearningDuration { get; set; }

        public string LearningObjective { get; set; }

        public string SaveVersion { get; set; }

        /// <summary>What the import found in the package's manifest.</summary>
        public ThemeManifestInformation ManifestInformation { get; set; }

        /// <summary>
        /// The content row of this theme: its folder below the content type's folder.
        /// </summary>
        public VeldabexDTO.ItemContent PrepareItemContent(Guid mandatorId, string contentTypeFolder)
        {
            if (!Id.HasValue) throw new ApplicationException("Item content cannot be prepared for a theme with no Id.");
            if (String.IsNullOrEmpty(FolderName)) throw new ApplicationException("Item content cannot be prepared for a theme with a null or empty folder name.");

            return new VeldabexDTO.ItemContent { ItemId = Id.Value, MandatorId = mandatorId, Name = FolderName, ContentTypeFolder = contentTypeFolder };
        }

        private void Track<T>(ref T field, T value)
        {
            if (!Equals(field, value))
            {
                field = value;
                ChangeDetected();
            }
        }
    }
}
