using System;
using Veldabex.Core.Enums;

namespace Veldabex.Web.ViewModel.ListEntries
{
    /// <summary>
    /// One tile of the learner's favourite items.
    /// </summary>
    public class FavoriteItemTileEntry
    {
        public Guid ItemId { get; set; }

        public int ItemVersion { get; set; }

        public ItemType ItemType { get; set; }

        /// <summary>The item type's name in the learner's language.</summary>
        public string ItemTypeTitle { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        /// <summary>The learner's progress on the item.</summary>
        public ProgressState Status { get; set; }

        public string DetailsUrl { get; set; }

        public string LObjectViewUrl { get; set; }
    }
}
