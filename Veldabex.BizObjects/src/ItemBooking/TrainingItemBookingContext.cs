/*
 * Builds a user's booking context on a training event and adds the training's own data for
 * training actions and mails. The mandator is the given one or, when that is null, the executing
 * user's. The executing user's id and logon fill the base context. When no training data is
 * passed, it is read from the training's basic row using the chosen mandator and the training id.
 */
using System;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.Core.DTO;
using Veldabex.Core.Interfaces;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.ItemBooking
{
    /// <summary>
    /// Booking context of a user on a training event: the booking request together with the
    /// training's data that its actions and mails need.
    /// </summary>
    public class TrainingItemBookingContext : ItemBookingContext, ITrainingActionContext
    {
        /// <param name="mandator">The mandator the booking is made in; null for the executing user's.</param>
        public TrainingItemBookingContext(int userId, int userLanguageId, Guid itemId, BookingState state, IAppUser executingUser,
            string reason, string expectations, BOTraining.OvernightOption overnightOption, TrainingActionContextData trainingData,
            MailRecipient trainingMailRecipient, Guid? organisationUnitId, Mandator mandator, BOTraining.HybridParticipation? hybridParticipation,
            Guid trainingId, Guid? eventOrganizerId = null, int? alternateManagerId = null)
            : base(userId, userLanguageId, itemId, state, mandator != null ? mandator.Id : executingUser.MandantId, executingUser.UserId,
                executingUser.LogonName, reason, alternateManagerId)
        {
            // The base constructor has no expectations parameter, so the value is set here after
            // the base call.
            Expectations = expectations;
            OvernightOption = overnightOption;
            // MandatorId is read after the base constructor has set it, so the lookup uses the
            // chosen mandator. TrainingData can still end up null when no data is passed and no
            // training row is found.
            TrainingData = trainingData ?? TrainingDataOf(MandatorId, trainingId);
            // A null trainingMailRecipient leaves MailRecipient null, and the request action then
            // sends no mail.
            MailRecipient = trainingMailRecipient;
            OrganisationUnitId = organisationUnitId;
            HybridParticipation = hybridParticipation;
            TrainingId = trainingId;
            EventOrganizerId = eventOrganizerId;
        }

        /// <summary>
        /// The training's data read from its id, for a context given none; null for no such training.
        /// </summary>
        private static TrainingActionContextData TrainingDataOf(Guid mandatorId, Guid trainingId)
        {
            // An empty training id skips the database read and yields null, just like an unknown
            // training.
            var row = trainingId == Guid.Empty ? null : BOTraining.GetTrainingBasic(mandatorId, trainingId);
            if (row == null)
                return null;
            // Text columns become null when their value is not a string, and the flags are read
            // with false as the fallback.
            return new TrainingActionContextData
            {
                Title = row["title"] as string,
                TitleForLearners = row["titleForLearners"] as string,
                StartDate = CommonHelper.GetDate(row["startDate"]),
                EndDate = CommonHelper.GetDate(row["endDate"]),
                LatestCancellation = CommonHelper.GetDate(row["latestCancellation"]),
                BufferBefore = CommonHelper.GetInt(row["bufferBefore"]),
                BufferAfter = CommonHelper.GetInt(row["bufferAfter"]),
                Location = row["location"] as string,
                TrainingTitleId = CommonHelper.GetGuid(row["trainingTitle_id"]),
                OrganizerId = CommonHelper.GetGuidNullable(row["organizer_id"]),
                IsClosed = CommonHelper.GetBool(row["isClosed"], false),
                IsCancelled = CommonHelper.GetBool(row["isCancelled"], false),
                IsMicroTraining = CommonHelper.GetBool(row["isMicroTraining"], false),
                IsMsTeams = CommonHelper.GetBool(row["isMsTeams"], false),
                IsHybrid = CommonHelper.GetBool(row["isHybrid"], false),
                IsVirtual = CommonHelper.GetBool(row["isVirtual"], false),
                ExternalLink = row["externalLink"] as string,
                IsWaitingListAutomaticallyAdvanced = CommonHelper.GetBool(row["isWaitingListAutomaticallyAdvanced"], false)
            };
        }

        public BOTraining.OvernightOption OvernightOption { get; set; }

        public TrainingActionContextData TrainingData { get; set; }

        /// <summary>
        /// The organisation unit that books the user.
        /// </summary>
        public Guid? OrganisationUnitId { get; set; }

        public BOTraining.HybridParticipation? HybridParticipation { get; set; }

        /// <summary>
        /// Set only by the constructor, like EventOrganizerId.
        /// </summary>
        public Guid TrainingId { get; private set; }

        public Guid? EventOrganizerId { get; private set; }

        /// <summary>
        /// UrlRoot, AffectedUserDetails and NotificationUserList are not set by the constructor and
        /// stay null until a caller assigns them.
        /// </summary>
        public string UrlRoot { get; set; }

        public UserBasicDetails AffectedUserDetails { get; set; }

        public string NotificationUserList { get; set; }
    }
}
