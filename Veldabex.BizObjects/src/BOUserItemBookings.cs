using System;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Bookings of users on items: the booking actions and what a booking check reports back.
    /// </summary>
    public static class BOUserItemBookings
    {
        public enum ActionType
        {
            REQUEST = 1,
            APPROVE = 2,
            DENY = 3,
            REMOVE = 4,
            DIRECT_ASSIGNMENT = 5,
            CURRICULUM_BOOKING = 6,
            CURRICULUM_CANCEL_BOOKING = 7,
            CURRICULUM_RESTART_BOOKING = 8
        }

        /// <summary>
        /// The seats an item has left for a booking request of RequestsCount users.
        /// </summary>
        public class ParticipantsLimitInfo
        {
            public Guid ItemId { get; set; }

            public string ItemTitle { get; set; }

            public int RequestsCount { get; set; }

            public int PlacesLeft { get; set; }

            public int PlacesLeftOnWaitlist { get; set; }

            public bool WaitlistPossible { get; set; }
        }

        /// <summary>
        /// An item whose booking period has expired (a row of sp_CheckTrainingsExpirationPeriods).
        /// </summary>
        public class ExpiredPeriodInfo
        {
            public Guid ItemId { get; set; }
        }
    }
}
