/*
 * Declares what a mail about a changed training event reads on top of the coordinated-mail
 * context: the event's title and dates as ready-formatted strings, the ids of the training,
 * organizer and author, and the training object itself.
 */
using System;

namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// What the mails about a changed training event are filled from.
    /// </summary>
    public interface ITrainingNotificationContext : ICoordinatedMailContext
    {
        string Title { get; }
        string FormattedStartDate { get; }
        string FormattedEndDate { get; }
        string FormattedStartDateOnly { get; }
        string FormattedEndDateOnly { get; }
        string FormattedStartEndTime { get; }
        string DateRangeFormatted { get; }
        string MandatorLogo { get; }
        Guid TrainingId { get; }
        Guid? OrganizerId { get; }
        int AuthorUserId { get; }
        BOTrainingAction.Training Training { get; }
    }
}
