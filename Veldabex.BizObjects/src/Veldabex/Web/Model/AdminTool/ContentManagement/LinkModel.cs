/*
 * Adds a category and an address to the item fields, and both constructors mark the item as a
 * link. Each setter stores a new value and calls ChangeDetected only when it differs from the
 * current one, so assigning the same value again records no change.
 */
using System;
using VeldabexEnums = Veldabex.Core.Enums;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// Admin model of a link: the item fields and the address it opens, filed under a category.
    /// </summary>
    [Serializable]
    public class LinkModel : ItemModel
    {
        private Guid? _categoryId;
        private string _url;

        public LinkModel()
        {
            ItemType = VeldabexEnums.ItemType.Link;
        }

        public LinkModel(int version)
            : base(version)
        {
            ItemType = VeldabexEnums.ItemType.Link;
        }

        public Guid? CategoryId
        {
            get { return _categoryId; }
            set
            {
                if (_categoryId != value)
                {
                    _categoryId = value;
                    ChangeDetected();
                }
            }
        }

        public string Url
        {
            get { return _url; }
            set
            {
                // String != compares contents, so an equal address built elsewhere records no
                // change.
                if (_url != value)
                {
                    _url = value;
                    ChangeDetected();
                }
            }
        }
    }
}
