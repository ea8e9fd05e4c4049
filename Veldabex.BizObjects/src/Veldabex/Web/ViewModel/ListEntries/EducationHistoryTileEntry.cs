using System;
using Veldabex.Core.Enums;

namespace Veldabex.Web.ViewModel.ListEntries
{
    /// <summary>
    /// One tile of a learner's education history: an item the learner has worked on.
    /// </summary>
    public class EducationHistoryTileEntry
    {
        public EducationHistoryTileEntry(Guid id, Guid itemId, ItemType itemType, int? itemVersion, string imageUrl, string title, string description)
        {
            Id = id;
            ItemId = itemId;
            ItemType = itemType;
            ItemVersion = itemVersion;
            ImageUrl = imageUrl;
            Title = title;
            Description = description;
        }

        /// <summary>The history entry's own id.</summary>
        public Guid Id { get; }

        public Guid ItemId { get; }

        public ItemType ItemType { get; }

        public int? ItemVersion { get; }

        public string ImageUrl { get; }

        public string Title { get; }

        public string Description { get; }
    }
}
