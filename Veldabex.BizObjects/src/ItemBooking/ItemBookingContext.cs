/*
 * Holds one user's booking of one item for a booking action. The user, item, state, mandator and
 * executing user are fixed at construction. The reason, expectations, alternate manager and mail
 * recipient can still be set afterwards.
 */
using System;
using Veldabex.BizObjects.Mail;

namespace Veldabex.BizObjects.ItemBooking
{
    /// <summary>
    /// Booking context of one user and item.
    /// </summary>
    public class ItemBookingContext : IItemBookingContext
    {
        public ItemBookingContext(int userId, int mailLanguageId, Guid itemId, BookingState state, Guid mandatorId,
            int executingUserId, string executingUserLogon, string reason = "", int? alternateManagerId = null)
        {
            UserId = userId;
            MailLanguageId = mailLanguageId;
            ItemId = itemId;
            State = state;
            MandatorId = mandatorId;
            ExecutingUserId = executingUserId;
            ExecutingUserLogon = executingUserLogon;
            // Reason defaults to an empty string, which Register sends as a value rather than
            // DBNull. Expectations is not set here and stays null.
            Reason = reason;
            AlternateManagerId = alternateManagerId;
        }

        public int UserId { get; private set; }
        public int MailLanguageId { get; private set; }
        public Guid ItemId { get; private set; }
        public BookingState State { get; private set; }
        public Guid MandatorId { get; protected set; }
        public int ExecutingUserId { get; protected set; }
        public string ExecutingUserLogon { get; protected set; }
        public string Reason { get; set; }
        public string Expectations { get; set; }
        public int? AlternateManagerId { get; set; }

        /// <summary>
        /// Stays null unless it is set, and a null recipient makes the request action send no mail.
        /// </summary>
        public MailRecipient MailRecipient { get; set; }
    }
}
