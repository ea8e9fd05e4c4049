/*
 * Holds a video's folder and file name on top of the shared item model, and both constructors set
 * the item type to Video. Each setter stores a new value and calls ChangeDetected only when the
 * value differs by string comparison, so assigning the same name again reports no change.
 */
using System;
using VeldabexEnums = Veldabex.Core.Enums;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// Admin model of a video: the item fields and the file it plays, in its folder.
    /// </summary>
    [Serializable]
    public class VideoModel : ItemModel
    {
        private string _folderName;
        private string _fileName;

        public VideoModel()
        {
            ItemType = VeldabexEnums.ItemType.Video;
        }

        public VideoModel(int version)
            : base(version)
        {
            ItemType = VeldabexEnums.ItemType.Video;
        }

        public string FolderName
        {
            get { return _folderName; }
            set
            {
                // Comparison is by string value, so setting an equal string, or null over null,
                // skips ChangeDetected.
                if (_folderName != value)
                {
                    _folderName = value;
                    ChangeDetected();
                }
            }
        }

        public string FileName
        {
            get { return _fileName; }
            set
            {
                if (_fileName != value)
                {
                    _fileName = value;
                    ChangeDetected();
                }
            }
        }
    }
}
