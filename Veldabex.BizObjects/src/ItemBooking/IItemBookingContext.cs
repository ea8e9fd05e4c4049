using System;
using Veldabex.BizObjects.Mail;

namespace Veldabex.BizObjects.ItemBooking
{
    /// <summary>
    /// The user, item and state a booking action works on, and who executes it.
    /// </summary>
    public interface IItemBookingContext
    {
        int UserId { get; }
        int MailLanguageId { get; }
        Guid ItemId { get; }
        BookingState State { get; }
        Guid MandatorId { get; }
        int ExecutingUserId { get; }
        string ExecutingUserLogon { get; }
        string Reason { get; }
        string Expectations { get; }
        int? AlternateManagerId { get; }
        MailRecipient MailRecipient { get; }
    }
}
