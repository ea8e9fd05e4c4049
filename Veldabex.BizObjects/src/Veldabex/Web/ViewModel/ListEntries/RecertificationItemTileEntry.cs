using System;
using Veldabex.Core.Enums;

namespace Veldabex.Web.ViewModel.ListEntries
{
    /// <summary>
    /// One tile of the recertification overview: an item whose certification expires, with how
    /// many assigned users have started and completed it.
    /// </summary>
    public class RecertificationItemTileEntry
    {
        public Guid ItemId { get; set; }

        public int ItemVersion { get; set; }

        public ItemType ItemType { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string OtherOrganisationUnits { get; set; }

        public string MyOrganisationUnit { get; set; }

        public Guid? SingleOrgUnitId { get; set; }

        public int ExpirationState { get; set; }

        public int NumberAssigned { get; set; }

        public int NumberStartedUsers { get; set; }

        public int NumberCompeletedUsers { get; set; }

        /// <summary>The CertificationActionType the tile offers.</summary>
        public int Action { get; set; }

        public string LObjectViewUrl { get; set; }

        public int ItemCreationErrors { get; set; }

        public bool Linked { get; set; }

        public bool IsHidden { get; set; }

        public Guid? LinkedItemId { get; set; }

        public int? LinkedItemVersion { get; set; }

        public string LinkedItemTitle { get; set; }

        public int TraineeId { get; set; }

        public Guid? MandatorId { get; set; }
    }
}
