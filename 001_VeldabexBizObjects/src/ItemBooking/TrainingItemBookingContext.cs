using System;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.Core.DTO;
using Veldabex.Core.Interfaces;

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
            Expectations = expectations;
            OvernightOption = overnightOption;
            TrainingData = trainingData;
            MailRecipient = trainingMailRecipient;
            OrganisationUnitId = organisationUnitId;
            HybridParticipation = hybridParticipation;
            TrainingId = trainingId;
            EventOrganizerId = eventOrganizerId;
        }

        public BOTraining.OvernightOption OvernightOption { get; set; }

        public TrainingActionContextData TrainingData { get; set; }

        /// <summary>
        /// The organisation unit that books the user.
        /// </summary>
        public Guid? OrganisationUnitId { get; set; }

        public BOTraining.HybridParticipation? HybridParticipation { get; set; }

        public Guid TrainingId { get; private set; }

        public Guid? EventOrganizerId { get; private set; }

        public string UrlRoot { get; set; }

        public UserBasicDetails AffectedUserDetails { get; set; }

        public string NotificationUserList { get; set; }
    }
}
