/*
 * Holds the data of a mail about a changed training event: its title, start and end as several
 * preformatted strings and a formatted date range, the mandator logo, the training, organizer,
 * mandator and author ids, and the training object itself. Every value is set once in the
 * constructor, apart from AffectedUserDetails and NotificationUserList, which stay settable.
 */
using System;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// A mail to a participant about a change of a training event (its dates), with the dates
    /// already formatted for the recipient.
    /// </summary>
    public class TrainingNotificationContext : ITrainingNotificationContext
    {
        /// <summary>
        /// Parameter names differ from each other only in case (TrainingID and TrainingId), so
        /// positional callers must keep the order; MandatorID and AuthorUserID feed MandatorId and
        /// AuthorUserId.
        /// </summary>
        public TrainingNotificationContext(string title, string formattedStartDate, string formattedEndDate, string formattedStartDateOnly,
            string formattedEndDateOnly, string formattedStartEndTime, string mandatorLogo, Guid TrainingID, Guid MandatorID, int AuthorUserID,
            int? TrainingModelVersionNumber, Guid TrainingId, Guid? OrganizerId, BOTrainingAction.Training variableTraining, string dateRangeFormatted)
        {
            Title = title;
            FormattedStartDate = formattedStartDate;
            FormattedEndDate = formattedEndDate;
            FormattedStartDateOnly = formattedStartDateOnly;
            FormattedEndDateOnly = formattedEndDateOnly;
            FormattedStartEndTime = formattedStartEndTime;
            MandatorLogo = mandatorLogo;
            MandatorId = MandatorID;
            AuthorUserId = AuthorUserID;
            // TrainingId wins unless it is Guid.Empty, in which case TrainingID is used:
            // TrainingId empty and TrainingID X gives X, two non-empty ids give TrainingId.
            this.TrainingId = TrainingId == Guid.Empty ? TrainingID : TrainingId;
            this.OrganizerId = OrganizerId;
            Training = variableTraining;
            DateRangeFormatted = dateRangeFormatted;
        }

        public string Title { get; }
        public string FormattedStartDate { get; }
        public string FormattedEndDate { get; }
        public string FormattedStartDateOnly { get; }
        public string FormattedEndDateOnly { get; }
        public string FormattedStartEndTime { get; }
        public string DateRangeFormatted { get; }
        public string MandatorLogo { get; }
        public Guid TrainingId { get; }
        public Guid? OrganizerId { get; }
        public int AuthorUserId { get; }
        public BOTrainingAction.Training Training { get; }
        public Guid MandatorId { get; }
        public UserBasicDetails AffectedUserDetails { get; set; }
        public string NotificationUserList { get; set; }
    }
}
