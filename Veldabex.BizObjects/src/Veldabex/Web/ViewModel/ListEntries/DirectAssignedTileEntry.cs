/*
 * Carries one directly assigned item as a tile; the constructor fills every property once, and all
 * of them stay settable.
 */
using System;
using Veldabex.Core.Enums;

namespace Veldabex.Web.ViewModel.ListEntries
{
    /// <summary>
    /// One tile of the items assigned to the learner directly.
    /// </summary>
    public class DirectAssignedTileEntry
    {
        public DirectAssignedTileEntry(Guid itemId, ItemType itemType, string imageUrl, string title, string description,
            string infoUrl, DateTime? startDate, DateTime? endDate, Func<string, string> resourceString)
        {
            ItemId = itemId;
            ItemType = itemType;
            // The display name comes from the resource key "type" plus the enum name, so
            // ItemType.Video looks up "typeVideo"; a value with no enum name gives its number,
            // such as "type7".
            ItemTypeTitle = resourceString("type" + itemType.ToString().Trim());
            ImageUrl = imageUrl;
            Title = title;
            Description = description;
            // The infoUrl parameter is stored as DetailsUrl.
            DetailsUrl = infoUrl;
            StartDate = startDate;
            EndDate = endDate;
        }

        public Guid ItemId { get; set; }

        public ItemType ItemType { get; set; }

        /// <summary>The item type's name in the learner's language.</summary>
        public string ItemTypeTitle { get; set; }

        public string ImageUrl { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string DetailsUrl { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }
    }
}
