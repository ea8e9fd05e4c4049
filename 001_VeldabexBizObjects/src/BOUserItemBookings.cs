namespace Veldabex.BizObjects
{
    public class BOUserItemBookings
    {
        /// <summary>
        /// The booking actions on an item request.
        /// </summary>
        public enum ActionType
        {
            REQUEST,
            APPROVE,
            DENY,
            REMOVE,
            DIRECT_ASSIGNMENT,
            CURRICULUM_BOOKING,
            CURRICULUM_CANCEL_BOOKING,
            CURRICULUM_RESTART_BOOKING
        }
    }
}
