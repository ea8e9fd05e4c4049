/*
 * Books the one bookable selected learner onto a training in several steps. The learner is first
 * added as an MS Teams attendee where the meeting is online, then booked in the virtual classroom.
 * The booking and its mails are recorded inside one transaction. Any later failure removes the
 * attendee again and returns a failure text in the learner's language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using log4net;
using Microsoft.Graph;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.MsTeams;
using Veldabex.BizObjects.VirtualClassRoom;
using Veldabex.Core;

namespace Veldabex.BizObjects.TrainingActions.Actions
{
    /// <summary>
    /// A learner books themself onto a free seat of a training event.
    /// </summary>
    [Serializable]
    public class TrainingActionUserSelfBooking : TrainingActionBase
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(TrainingActionUserSelfBooking));

        private readonly IMailSenderFactory<ITrainingActionContext> _trainingActionMailManager;
        /// <summary>
        /// This one dictionary is passed first to BookUserInVitero and then to RegisterAction, so
        /// both calls see the same entries.
        /// </summary>
        private readonly Dictionary<int, string> _virtualClassroomSessionCodes = new Dictionary<int, string>();

        public override BOTrainingAction.ActionType ActionType => BOTrainingAction.ActionType.USER_SELF_BOOKING;

        /// <summary>
        /// Uses the default executing-user source and the training mail factory. The other
        /// constructor takes these from the caller.
        /// </summary>
        public TrainingActionUserSelfBooking(TrainingActionContext trainingActionContext)
            : base(trainingActionContext)
        {
            TrainingActionExecutingUser = new ActionExecutingUser();
            _trainingActionMailManager = new TrainingMailFactory();
        }

        public TrainingActionUserSelfBooking(TrainingActionContext trainingActionContext, IActionExecutingUser trainingActionExecutingUser, ITrainingActionRegistrar trainingActionRegistrar, IItemBookingActionRegistrar bookingRegistrar, IMailSenderFactory<ITrainingActionContext> trainingActionMailManager)
            : base(trainingActionContext, trainingActionRegistrar, bookingRegistrar)
        {
            TrainingActionExecutingUser = trainingActionExecutingUser;
            _trainingActionMailManager = trainingActionMailManager;
        }

        /// <summary>
        /// The training is open and exactly one selected user is bookable (S20_BOOKABLE: not booked,
        /// and the training has a free seat for them).
        /// </summary>
        public override bool CanExecute =>
            TrainingActionContext.TrainingData != null &&
            !TrainingActionContext.TrainingData.IsClosed &&
            !TrainingActionContext.TrainingData.IsCancelled &&
            TrainingActionContext.SelectedUsers.Count(u => u.BookingStatus == BOTraining.BookingStatus.S20_BOOKABLE) == 1;

        /// <summary>
        /// Returns a failure result for each problem and never throws. Exceptions after the Teams
        /// step are logged and reported as a technical error.
        /// </summary>
        public override Result<ItemBookingActionResult> Execute()
        {
            if (!CanExecute)
            {
                // The guards run in order, so an unavailable action is reported before missing
                // ids.
                return Result.Fail<ItemBookingActionResult>("Action is not currently available.");
            }

            if (TrainingActionContext.ItemId == Guid.Empty)
            {
                return Result.Fail<ItemBookingActionResult>("Training ID in context was empty.");
            }

            if (!TrainingActionContext.TrainingData.OrganizerId.HasValue)
            {
                return Result.Fail<ItemBookingActionResult>("Training Organiser ID in context was null.");
            }

            var data = TrainingActionContext.TrainingData;
            // Single cannot fail here, because CanExecute has just required exactly one
            // S20_BOOKABLE user.
            var recipient = TrainingActionContext.SelectedUsers.Single(u => u.BookingStatus == BOTraining.BookingStatus.S20_BOOKABLE);
            var sendingMandator = TrainingActionExecutingUser.ActionMandator(TrainingActionContext.MandatorId);
            // Builds the generic failure result, with its text taken from the mandator's resources
            // in the recipient's language.
            Result<ItemBookingActionResult> TechnicalError() => Result.Fail(new ItemBookingActionResult
            {
                Description = sendingMandator.ResourceString(recipient.LanguageId, "LearnerDesktop.BookTraining.TechnicalError")
            });

            // The learner becomes an attendee of the online meeting before the booking is stored,
            // and is taken out again when the booking fails.
            MeetingParticipantInfo addedAttendee = null;
            // A hybrid training needs the Teams step only for online participation; a pure Teams
            // training always needs it.
            if (data.IsMsTeams || (data.IsHybrid && TrainingActionContext.HybridParticipation == BOTraining.HybridParticipation.Online))
            {
                var addResult = new MsTeamsTrainingValidator().TryAddingAttendees(sendingMandator.VeldabexSettings.Features.MSTeams,
                    data.ExternalLink, new[] { recipient.UserId }, out var updatedAttendees);
                // The add counts as done only if it reports success, returns a participant for
                // this user, and that participant is in the meeting's updated attendee list
                // (compared by UPN and Azure id).
                if (!addResult.Success || addResult.Value == null || !addResult.Value.ContainsKey(recipient.UserId) ||
                    !updatedAttendees.Contains(addResult.Value[recipient.UserId], OnlineMeetingComparer.ParticipantUpnAzureIdComparer))
                {
                    _log.Error(addResult.Error ?? $"User {recipient.UserId} could not be added as attendee of training {TrainingActionContext.ItemId}.");
                    return TechnicalError();
                }

                // Kept so a failed booking can remove exactly this participant.
                addedAttendee = addResult.Value[recipient.UserId];
            }

            var booked = false;
            Result<ItemBookingActionResult> viteroFailure = null;
            try
            {
                var viteroResult = BookUserInVitero(recipient.UserId, sendingMandator, _virtualClassroomSessionCodes);
                if (viteroResult.Failure)
                {
                    // A virtual classroom failure is not returned at once, so the attendee
                    // clean-up below still runs; its error text becomes the result.
                    viteroFailure = Result.Fail(new ItemBookingActionResult { Description = viteroResult.Error });
                }
                else
                {
                    // The registration and the notification sending share one ambient transaction.
                    // If a mail throws, Complete is skipped and disposing the scope rolls the
                    // registration back.
                    using (var transactionScope = new TransactionScope())
                    {
                        // Guid.Empty means nothing was recorded, so booked stays false and the
                        // scope is left uncompleted.
                        if (Registrar.RegisterAction(recipient.UserId, TrainingActionContext.ExecutingUserId, ActionType, TrainingActionContext.ItemId, false,
                                TrainingActionContext.Reason, TrainingActionContext.Expectations, _virtualClassroomSessionCodes,
                                recipient.BookingOrganisationUnit_id, TrainingActionContext.HybridParticipation) != Guid.Empty)
                        {
                            if (!TrainingActionContext.SkipNotification)
                            {
                                SendNotifications(sendingMandator, recipient);
                            }

                            // Complete comes only after notifications, so the registration commits
                            // only when they did not throw.
                            transactionScope.Complete();
                            booked = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception leaves booked false, so the caller gets the technical error
                // result.
                _log.Error("Unhandled exception occurred when user attempted training self booking", ex);
            }

            if (!booked)
            {
                if (addedAttendee != null)
                {
                    // The removal runs on a background task. Execute does not wait for it, and its
                    // outcome is not checked.
                    _ = Task.Run(() => OnlineMeetingManager.RemoveMeetingParticipants(sendingMandator.VeldabexSettings.Features.MSTeams,
                        data.ExternalLink, new[] { addedAttendee }));
                }

                // The virtual classroom error wins over the generic technical error text.
                return viteroFailure ?? TechnicalError();
            }

            return Result.Ok(new ItemBookingActionResult());
        }

        /// <summary>
        /// Sends two booking mails, then a calendar invitation built from the training data.
        /// </summary>
        private void SendNotifications(Mandator sendingMandator, MailRecipient recipient)
        {
            var data = TrainingActionContext.TrainingData;
            _trainingActionMailManager.GetMailSender("Learner.Trainings.Main.Command.BOOK", TrainingActionContext).SendEmail(recipient, null, recipient.UserId);
            _trainingActionMailManager.GetMailSender("Learner.Trainings.Main.User.Command.BOOK", TrainingActionContext).SendEmail(recipient, null, recipient.UserId);

            // The virtual classroom link is built only for virtual trainings; otherwise the
            // invitation gets null.
            var virtualSessionLink = data.IsVirtual
                ? ViteroHelper.GetVirtualSessionLink(sendingMandator, TrainingActionExecutingUser.ExecutingUser(TrainingActionContext.ExecutingUserLogon), recipient.UserId, TrainingActionContext.ItemId, false)
                : null;
            // StartDate.Value throws when the training has no start date. Execute's catch then
            // turns this into a rolled-back booking and a technical error.
            var icsItem = AppointmentMailsICS.BuildICSItemFromTraining(TrainingActionContext.ItemId, data.StartDate.Value, data.EndDate,
                data.Title, data.TitleForLearners, data.Location, data.Description, data.ExternalLink, data.IsMsTeams || data.IsHybrid,
                AppointmentMailsICS.Method.PUBLISH, recipient.Email, data.GetOrganizerICSMail(sendingMandator).Address,
                virtualSessionLink, sendingMandator.TrainingNotificationsEmailICSReminderHoursBeforeStart);
            // The calendar item is sent as text/calendar with method PUBLISH, the same method the
            // item was built with.
            _trainingActionMailManager.GetMailSender("Process.Inhalt.Trainings.UserList.BOOK.ICS.PUBLISH", TrainingActionContext)
                .SendEmail(recipient, null, recipient.UserId, $"text/calendar; method={AppointmentMailsICS.Method.PUBLISH}", icsItem);
        }
    }
}
