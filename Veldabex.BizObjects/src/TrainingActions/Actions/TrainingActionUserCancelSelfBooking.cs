/*
 * Cancels a learner's own seat on a training. CanExecute gates the action on mandator settings,
 * deadlines and the status of the selected users, and Execute then carries out the cancel. For
 * Microsoft Teams or hybrid trainings, the learner is first removed from the online meeting,
 * outside the database transaction; a later failure schedules re-adding the removed participants.
 * Inside a TransactionScope the code cancels any virtual-classroom seat, registers the removal,
 * clears the overnight option, logs the user activity, removes the direct assignment and sends the
 * cancel mails with an ICS cancellation. After a committed run the waiting list may be advanced
 * for the freed seat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using log4net;
using Microsoft.Graph;
using Veldabex.BizObjects.Mail;
using Veldabex.Core;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.TrainingActions.Actions
{
    /// <summary>
    /// Training action for a learner cancelling their own booking. The five-argument constructor
    /// takes the executing-user lookup, registrars and mail factory from the caller. The
    /// one-argument constructor creates the default user lookup and a TrainingMailFactory, and
    /// passes only the context to the base.
    /// </summary>
    [Serializable]
    public class TrainingActionUserCancelSelfBooking : TrainingActionBase
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(TrainingActionUserCancelSelfBooking));

        /// <summary>
        /// Hands out mail senders looked up by resource key; Execute fetches three of them before
        /// any cancellation work starts.
        /// </summary>
        private readonly IMailSenderFactory<ITrainingActionContext> _trainingActionMailManager;

        public override BOTrainingAction.ActionType ActionType => BOTrainingAction.ActionType.USER_CANCEL_SELF_BOOKING;

        public TrainingActionUserCancelSelfBooking(TrainingActionContext trainingActionContext)
            : base(trainingActionContext)
        {
            TrainingActionExecutingUser = new ItemBooking.ActionExecutingUser();
            _trainingActionMailManager = new TrainingMailFactory();
        }

        public TrainingActionUserCancelSelfBooking(TrainingActionContext trainingActionContext, ItemBooking.IActionExecutingUser trainingActionExecutingUser, ITrainingActionRegistrar trainingActionRegistrar, ItemBooking.IItemBookingActionRegistrar bookingRegistrar, IMailSenderFactory<ITrainingActionContext> trainingActionMailManager)
            : base(trainingActionContext, trainingActionRegistrar, bookingRegistrar)
        {
            TrainingActionExecutingUser = trainingActionExecutingUser;
            _trainingActionMailManager = trainingActionMailManager;
        }

        /// <summary>
        /// True only when all of these hold: learner interaction is enabled for the mandator,
        /// training data exists, LatestCancellation or StartDate lies in the future, and exactly
        /// one selected user is booked, invited or has acknowledged an invitation. Because the
        /// dates are ORed, a training whose cancellation deadline passed yesterday but which starts
        /// tomorrow still passes. Users in other statuses are ignored, so a selection of one booked
        /// and one waiting user passes here but is rejected by Execute's own count.
        /// </summary>
        public override bool CanExecute
        {
            get
            {
                return !TrainingActionExecutingUser.ActionMandator(TrainingActionContext.MandatorId).DisableTrainingsLearnerInteraction &&
                       (TrainingActionContext.TrainingData != null &&
                       ((TrainingActionContext.TrainingData.LatestCancellation.HasValue && TrainingActionContext.TrainingData.LatestCancellation.Value > DateTime.Now) ||
                        (TrainingActionContext.TrainingData.StartDate.HasValue && TrainingActionContext.TrainingData.StartDate.Value > DateTime.Now))) &&
                       TrainingActionContext.SelectedUsers.Where(u => u.BookingStatus == BOTraining.BookingStatus.S30_BOOKED ||
                                                                      u.BookingStatus == BOTraining.BookingStatus.S50_INVITED ||
                                                                      u.BookingStatus == BOTraining.BookingStatus.S55_INVITATION_ACKNOWLEDGED).Count() == 1;
            }
        }

        public override Result<ItemBooking.ItemBookingActionResult> Execute()
        {
            if (!CanExecute)
            {
                return Result.Fail<ItemBooking.ItemBookingActionResult>("Action is not currently available.");
            }

            // These checks run after CanExecute, which already required TrainingData to be
            // non-null.
            if (TrainingActionContext.ItemId == Guid.Empty)
            {
                return Result.Fail<ItemBooking.ItemBookingActionResult>("Training ID in context was empty.");
            }
            
            if (TrainingActionContext.TrainingData.OrganizerId == null)
            {
                return Result.Fail<ItemBooking.ItemBookingActionResult>("Training Organiser ID in context was null.");
            }

            // Unlike CanExecute, this counts every selected user whatever their status. The null
            // fallback only lets the message report 0 users and an empty id list.
            if (TrainingActionContext.SelectedUsers == null || TrainingActionContext.SelectedUsers.Count != 1)
            {
                var count = TrainingActionContext.SelectedUsers ?? new List<MailRecipient>();

                return Result.Fail<ItemBooking.ItemBookingActionResult>(
                    "Expected only a single user for this action, but instead found {0} users: with Ids ({1})",
                    count.Count,
                    string.Join(", ", count.Select(u => u.UserId)));
            }

            var currentUser = TrainingActionContext.SelectedUsers.Single();
            
            // All three senders are fetched up front, even when SkipNotification is set and no
            // mail is sent.
            var mailCancelCommandForSingleUser = this._trainingActionMailManager.GetMailSender("Learner.Trainings.Main.Command.CANCEL", TrainingActionContext);
            var mailCancelToUser = this._trainingActionMailManager.GetMailSender("Learner.Trainings.Main.User.Command.CANCEL", TrainingActionContext);
            var mailCancelIcsToUser = this._trainingActionMailManager.GetMailSender("Process.Inhalt.Trainings.UserList.CANCEL.ICS.CANCEL", TrainingActionContext);
            var sendingMandator = TrainingActionExecutingUser.ActionMandator(TrainingActionContext.MandatorId);
            // Both start empty, so the re-add steps have nothing to restore for trainings that are
            // neither Teams nor hybrid.
            var attendeesToRemove = new Dictionary<int, MeetingParticipantInfo>();
            var untouchedAttendees = new List<MeetingParticipantInfo>();
            // The meeting change is not part of the database transaction below. From here on,
            // failures undo it by explicitly re-adding participants.
            if (TrainingActionContext.TrainingData.IsMsTeams || TrainingActionContext.TrainingData.IsHybrid)
            {
                var validator = new MsTeams.MsTeamsTrainingValidator();
                // Returns the removed participants keyed by user id. Through the out parameter it
                // also returns the attendees the validator left in place.
                var removeResult = validator.TryRemovingAttendees(sendingMandator.VeldabexSettings.Features.MSTeams,
                    TrainingActionContext.TrainingData.ExternalLink, new[] {currentUser.UserId},
                    out untouchedAttendees);
                if (!removeResult.Success)
                {
                    _log.Error(removeResult.Error ??
                               $"Unknown error when trying to remove recipient userID: {currentUser.UserId} as attendee.");
                    return Result.Fail<ItemBooking.ItemBookingActionResult>(new ItemBooking.ItemBookingActionResult()
                    {
                        Description =
                            sendingMandator.ResourceString(currentUser.LanguageId,
                                "LearnerDesktop.BookTraining.TechnicalError")
                    });
                }
                
                attendeesToRemove = removeResult.Value ?? new Dictionary<int, MeetingParticipantInfo>();
                // The cancel stops if the learner is missing from the removed set, or if their
                // participant entry, matched by UPN or Azure id, is among the untouched attendees.
                // In either case the learner sees the same localized technical-error text as a
                // failed removal.
                if (!attendeesToRemove.ContainsKey(currentUser.UserId) ||
                    untouchedAttendees.Contains(attendeesToRemove[currentUser.UserId],
                        MsTeams.OnlineMeetingComparer.ParticipantUpnAzureIdComparer))
                {
                    return Result.Fail<ItemBooking.ItemBookingActionResult>(new ItemBooking.ItemBookingActionResult()
                    {
                        Description =
                            sendingMandator.ResourceString(currentUser.LanguageId,
                                "LearnerDesktop.BookTraining.TechnicalError")
                    });
                }
            }

            // Both are read after the scope closes: the flag decides waiting-list advancement, and
            // the warning becomes the result's description.
            var allRegistrarActionsCompleted = true;
            var warningAsDescription = string.Empty;

            // Each early return inside leaves the scope without Complete, so disposing it rolls
            // back the database work done so far.
            using (var transactionScope = new TransactionScope())
            {
                try
                {
                    var learnerUser = TrainingActionExecutingUser.ExecutingUser(TrainingActionContext.ExecutingUserLogon);
                    Guid actionId;

                    // A failed virtual-classroom cancel does not stop the action. Its error text
                    // is appended to the warning returned with a successful result.
                    if (TrainingActionContext.TrainingData.IsVirtual)
                    {
                        var result = CancelUserInVitero(learnerUser, sendingMandator);

                        if (result.Failure)
                        {
                            warningAsDescription += result.Error;
                        }
                    }

                    // A Guid.Empty action id is treated as a failed registration.
                    actionId = Registrar.RegisterAction(currentUser.UserId, TrainingActionContext.ExecutingUserId, BOTrainingAction.ActionType.USER_REMOVE_FORM_SEAT, TrainingActionContext.ItemId, false, TrainingActionContext.Reason, TrainingActionContext.Expectations);
                    // A failure to reset the overnight option is only logged and does not change
                    // the outcome.
                    if (!BOTraining.SaveOvernightOption(TrainingActionContext.ItemId, currentUser.UserId, null, null, BOTraining.OvernightOption.NotSpecified))
                    {
                        _log.Error($"Error removing overnight option for training id {TrainingActionContext.ItemId} and user id {currentUser.UserId}");
                    }
                    allRegistrarActionsCompleted = actionId != Guid.Empty;

                    // Add the veldabex user activity log entry
                    if (allRegistrarActionsCompleted && learnerUser != null)
                    {
                        // The activity-log id replaces the registrar id and decides success again.
                        // When learnerUser is null this step is skipped and the registrar result
                        // stands.
                        actionId = learnerUser.LogAction(EnumAction.UserItemBookingCancelActionStart, $"Booking request for item '{TrainingActionContext.ItemId}' by the user {currentUser.UserId} is canceled ",
                                                         (int)EnumReturnMessage.Ok, TrainingActionContext.ItemId, null, currentUser.UserId);
                        allRegistrarActionsCompleted = learnerUser == null || actionId != Guid.Empty;
                    }

                    // Break.
                    if (!allRegistrarActionsCompleted)
                    {
                        ReAddRemovedAttendees(attendeesToRemove, untouchedAttendees);
                        return Result.Fail<ItemBooking.ItemBookingActionResult>("Can not register training action for {0}", TrainingActionContext.TrainingData.Title);
                    }

                    // Reached only with the flag true, so the flag becomes exactly the unregister
                    // result.
                    allRegistrarActionsCompleted &= BookingRegistrar.UnregisterDirectAssignment(currentUser.UserId, TrainingActionContext.ItemId);

                    // Break.
                    if (!allRegistrarActionsCompleted)
                    {
                        ReAddRemovedAttendees(attendeesToRemove, untouchedAttendees);
                        return Result.Fail<ItemBooking.ItemBookingActionResult>("Can not unregister direct assignment for training {0}", TrainingActionContext.TrainingData.Title);
                    }

                    // Email notification should not be sent when removing learners from tenant data removal
                    if (!TrainingActionContext.SkipNotification)
                    {
                        mailCancelCommandForSingleUser.SendEmail(currentUser, null, currentUser.UserId);
                        mailCancelToUser.SendEmail(currentUser, null, currentUser.UserId);

                        // The ICS start falls back to the current time when the training has no
                        // start date. The organizer address is resolved from the training
                        // organizer's organisation unit, with the mandator's default ICS address
                        // and friendly name passed in.
                        var icsAppoint = AppointmentMailsICS.BuildICSItemFromTraining(TrainingActionContext.ItemId,
                            TrainingActionContext.TrainingData.StartDate ?? DateTime.Now, TrainingActionContext.TrainingData.EndDate,
                            TrainingActionContext.TrainingData.Title, TrainingActionContext.TrainingData.TitleForLearners,
                            TrainingActionContext.TrainingData.Location, TrainingActionContext.TrainingData.Description,
                            TrainingActionContext.TrainingData.ExternalLink, TrainingActionContext.TrainingData.IsMsTeams || TrainingActionContext.TrainingData.IsHybrid,
                            AppointmentMailsICS.Method.CANCEL, currentUser.Email, BOOrganisationUnits
                                .GetOUSignatureAndSenderMailAddress(
                                    sendingMandator.Id, TrainingActionContext.TrainingData.OrganizerId,
                                    sendingMandator.MailDefaultOrganizerAddressICS,
                                    sendingMandator.MailDefaultOrganizerICSFriendlyName).OUMailAddress.Address);
                        // Sent as text/calendar with method CANCEL, the content type calendar
                        // clients use for cancellations.
                        mailCancelIcsToUser.SendEmail(currentUser, null, currentUser.UserId, $"text/calendar; method={AppointmentMailsICS.Method.CANCEL}", icsAppoint);
                    }

                    // Commits only after every step above, mail sending included, finished without
                    // throwing.
                    transactionScope.Complete();
                }
                catch (Exception ex)
                {
                    // The scope is disposed uncommitted. Removed meeting participants, minus the
                    // untouched ones, are re-added in a background task that is not awaited, and a
                    // generic failure is returned.
                    _log.Error("Unhandled exception occurred when user attempted booking cancellation", ex);
                    try
                    {
                        var participantsToAdd = attendeesToRemove.Values
                            .Except(untouchedAttendees, MsTeams.OnlineMeetingComparer.ParticipantUpnAzureIdComparer);

                        // Don't wait for the result
                        _ = Task.Run(() => 
                            MsTeams.OnlineMeetingManager.AddMeetingParticipants(sendingMandator.VeldabexSettings.Features.MSTeams,
                                TrainingActionContext.TrainingData.ExternalLink, participantsToAdd));
                       
                    }
                    catch (Exception updateMistake)
                    {
                        _log.Error("MS Teams meeting update failed while trying to re-book user(s)", updateMistake);
                    }

                    return Result.Fail<ItemBooking.ItemBookingActionResult>("Unhandled exception when cancelling user in Veldabex.");
                }
            }

            // Runs after the scope has been disposed, outside the transaction, once the
            // cancellation has been committed.
            if (allRegistrarActionsCompleted && TrainingActionContext.TrainingData.IsWaitingListAutomaticallyAdvanced)
            {
                WaitingListAdvancement.WaitingListAdvancementBooking.ExecuteForNewSeats(TrainingActionContext.ItemId, "user cancel self booking", TrainingActionContext.MandatorId);
            }

            if (!allRegistrarActionsCompleted)
            {
                return Result.Fail<ItemBooking.ItemBookingActionResult>("Failed to execute user item booking cancel action.");
            }

            // A non-empty warning from the virtual-classroom step sets Title to "Warning".
            // Otherwise Title and Description are both empty strings.
            return Result.Ok(new ItemBooking.ItemBookingActionResult
            {
                Title = String.IsNullOrEmpty(warningAsDescription) ? "" : "Warning",
                Description = warningAsDescription
            });
        }

        /// <summary>
        /// Compensates a Teams removal after a later failure. With nothing removed it returns at
        /// once; otherwise it schedules re-adding every removed participant not among the untouched
        /// attendees, compared by UPN or Azure id. The Except query is deferred and runs inside the
        /// unawaited task, so failures there do not reach this catch; the try covers only the work
        /// before scheduling.
        /// </summary>
        private void ReAddRemovedAttendees(Dictionary<int, MeetingParticipantInfo> attendeesToRemove, List<MeetingParticipantInfo> untouchedAttendees)
        {
            if (attendeesToRemove == null || attendeesToRemove.Count == 0)
            {
                return;
            }

            try
            {
                var sendingMandator = TrainingActionExecutingUser.ActionMandator(TrainingActionContext.MandatorId);
                var participantsToAdd = attendeesToRemove.Values
                    .Except(untouchedAttendees ?? new List<MeetingParticipantInfo>(), MsTeams.OnlineMeetingComparer.ParticipantUpnAzureIdComparer);

                // Don't wait for the result
                _ = Task.Run(() =>
                    MsTeams.OnlineMeetingManager.AddMeetingParticipants(sendingMandator.VeldabexSettings.Features.MSTeams,
                        TrainingActionContext.TrainingData.ExternalLink, participantsToAdd));
            }
            catch (Exception updateMistake)
            {
                _log.Error("MS Teams meeting update failed while trying to re-book user(s)", updateMistake);
            }
        }

       
    }

}
