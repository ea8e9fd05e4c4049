/*
 * Reads one assigned item from a dynamic row into read-only properties, converting each column
 * through CommonHelper.
 */
using System;
using Veldabex.Core.Enums;
using WELRODOR.Utils;

namespace Veldabex.Web.ViewModel.ListEntries
{
    /// <summary>
    /// One item assigned to the learner, as a row of sp_TileAssignedItems holds it.
    /// </summary>
    public class AssignmentEntry
    {
        public AssignmentEntry(dynamic row)
        {
            // Casting the dynamic columns to object lets the helper calls bind statically instead
            // of at runtime.
            ItemId = CommonHelper.GetGuid((object)row.id);
            // A null itemType_id gives ItemType.Unknown; otherwise GetInt, called with 0 as its
            // second argument, is cast to ItemType.
            ItemType = row.itemType_id != null ? (ItemType)CommonHelper.GetInt((object)row.itemType_id, 0) : ItemType.Unknown;
            // Title and description are cast straight to string, so these columns must hold
            // strings or null.
            Title = (string)row.titleForLearner;
            Description = (string)row.info;
            ImageFileId = CommonHelper.GetGuidNullable((object)row.image_file_id);
            StartDate = CommonHelper.GetDate((object)row.startDate);
            EndDate = CommonHelper.GetDate((object)row.endDate);
        }

        public Guid ItemId { get; }

        public ItemType ItemType { get; }

        public string Title { get; }

        public string Description { get; }

        public Guid? ImageFileId { get; }

        public DateTime? StartDate { get; }

        public DateTime? EndDate { get; }
    }
}
