/*
 * Books a set of selected users into a training as an administrator: it checks whether the action
 * is allowed, then registers each user and sends the notification mails. The DenyReason property
 * gathers the deny flags, and Execute runs only when none are set. For MS Teams trainings, and for
 * hybrid trainings with online participation, all users are added to the online meeting before any
 * registration. Users whose registration then fails are removed from the meeting again. For
 * virtual classroom trainings, each user is first booked in Vitero, and the session-code
 * dictionary is shared by the Vitero booking, the registrar and SendNotifications.
 */
using log4net;
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.MsTeams;
using Veldabex.BizObjects.VirtualClassRoom;
using Veldabex.Core;

namespace Veldabex.BizObjects.TrainingActions.Actions
{
    /// <summary>
    /// Admin-side BOOK action; availability comes from DenyReason, and Execute returns a result
    /// that separates full success, partial success with skipped names, and failure.
    /// </summary>
    [Serializable]
    public class TrainingActionAdminBooking : TrainingActionBase
    {
        /// <summary>
        /// Supplies the admin-confirmation, user-confirmation and ICS mail senders, looked up by
        /// resource key in Execute.
        /// </summary>
        private readonly IMailSenderFactory<ITrainingActionContext> _trainingActionMailManager;
        /// <summary>
        /// Keyed by user id; the same instance is passed to the Vitero booking and the registrar
        /// and is read by SendNotifications to log whether a session code exists for a user. It
        /// lives for the whole object, so entries remain between Execute calls on the same
        /// instance.
        /// </summary>
        private Dictionary<int, string> _virtualClassroomSessionCodes;

        private static readonly ILog log = LogManager.GetLogger(typeof(TrainingActionAdminBooking));

        /// <summary>
        /// Inits a default action instance
        /// </summary>
        public TrainingActionAdminBooking(TrainingActionContext trainingActionContext) : base(trainingActionContext)
        {
            // Default wiring: the class creates its own executing-user helper and mail factory
            // instead of receiving them.
            TrainingActionExecutingUser = new ActionExecutingUser();
             _trainingActionMailManager = new Mail.TrainingMailFactory();
            _virtualClassroomSessionCodes = new Dictionary<int, string>();
        }

        /// <summary>
        /// Inits an action instance based on the specified context.
        /// </summary>
        public TrainingActionAdminBooking(TrainingActionContext trainingActionContext, IActionExecutingUser trainingActionExecutingUser, ITrainingActionRegistrar trainingActionRegistrar, IItemBookingActionRegistrar bookingRegistrar, IMailSenderFactory<ITrainingActionContext> trainingActionMailManager) : base(trainingActionContext, trainingActionRegistrar, bookingRegistrar)
        {
            // Injected dependencies, so callers can supply their own user, registrar and mail
            // implementations.
            TrainingActionExecutingUser = trainingActionExecutingUser;
            _trainingActionMailManager = trainingActionMailManager;
            _virtualClassroomSessionCodes = new Dictionary<int, string>();
        }

        /// <summary>
        /// Returns the reason to deny this action. If everything is ok returns DenyReason.Unknown
        /// </summary>
        public override BOTrainingAction.TrainingActionDenyReason DenyReason
        {
            get
            {
                // Each check ORs a flag into the result; CanExecute is true only while the
                // combined value still equals Unknown, so several reasons can be reported at once.
                BOTrainingAction.TrainingActionDenyReason denyReason = BOTrainingAction.TrainingActionDenyReason.Unknown;
                denyReason |= (TrainingActionContext.TrainingData == null ? BOTrainingAction.TrainingActionDenyReason.NO_ITEM : 0);
                denyReason |= (TrainingActionContext.TrainingData != null && TrainingActionContext.TrainingData.IsClosed ? BOTrainingAction.TrainingActionDenyReason.ITEM_IS_CLOSED : 0);
                denyReason |= (TrainingActionContext.TrainingData != null && TrainingActionContext.TrainingData.IsCancelled ? BOTrainingAction.TrainingActionDenyReason.ITEM_IS_CANCELLED : 0);
                denyReason |= !TrainingActionExecutingUser.UserHasFunction(TrainingActionContext.ExecutingUserLogon, Core.Enums.Function.AdminTooLTraining_Bookings) ? BOTrainingAction.TrainingActionDenyReason.ACTION_USER_NOT_ALLOWED : 0;

                // User checks run only when users are selected; with an empty or null selection,
                // no user-related flag can be set.
                if (TrainingActionContext.SelectedUsersTable != null && TrainingActionContext.SelectedUsersTable.Rows.Count > 0)
                {
                    Result<List<TrainingActionUserStatus>> userValidationResult = BOTraining.GetUsersForTrainingForValidation(TrainingActionContext.TrainingId.Value, TrainingActionContext.SelectedUsers.Select(u => u.UserId).ToList(), TrainingActionExecutingUser.ActionMandator(TrainingActionContext.MandatorId).TrainingsMultiMandator);

                    // NO_USER is set when validation fails or when not every selected user has a
                    // booking organisation unit; for example, with 3 users selected and only 2
                    // having one, the counts 2 and 3 differ and the flag is set.
                    denyReason |= userValidationResult.Success && userValidationResult.Value.Where(u => u.BookingOrganisationUnitId.HasValue).Count() == TrainingActionContext.SelectedUsers.Count() ? 0 : BOTrainingAction.TrainingActionDenyReason.NO_USER;

                    // Any user booked?
                    denyReason |= TrainingActionContext.SelectedUsers.Where(u => u.BookingStatus == BOTraining.BookingStatus.S20_BOOKABLE || u.BookingStatus == BOTraining.BookingStatus.S25_EXPIRED || u.BookingStatus == BOTraining.BookingStatus.S27_IS_WAITING).Count() != TrainingActionContext.SelectedUsers.Count() ? BOTrainingAction.TrainingActionDenyReason.USER_IS_BOOKED : 0;
                }

                return denyReason;
            }
        }

        /// <summary>
        /// True if this is a valid action, otherwise false
        /// </summary>
        public override bool CanExecute => DenyReason == BOTrainingAction.TrainingActionDenyReason.Unknown;

        /// <summary>
        /// The type of this action
        /// </summary>
        public override BOTrainingAction.ActionType ActionType => BOTrainingAction.ActionType.BOOK;

        /// <summary>
        /// executes this action and provides a result value
        /// </summary>
        public override Result<ItemBookingActionResult> Execute()
        {
            // Re-evaluates DenyReason, including the user validation query, before any side effect
            // happens.
            if (!CanExecute)
            {
                return Result.Fail<ItemBookingActionResult>("Action is not available currently.");
            }

            if (TrainingActionContext.ItemId == Guid.Empty)
            {
                return Result.Fail<ItemBookingActionResult>("Training ID in context is empty.");
            }

            IMailSender adminConfirmationSender = null;
            IMailSender confirmationSender = null;
            IMailSender icsSender = null;
            // With SkipNotification the senders stay null; this is only possible because
            // SendNotifications is called solely when notifications are not skipped.
            if (!TrainingActionContext.SkipNotification)
            {
                adminConfirmationSender = _trainingActionMailManager.GetMailSender("AdminTool.Inhalt.Trainings.UserList.BOOK.Admin", TrainingActionContext);
                confirmationSender = _trainingActionMailManager.GetMailSender("AdminTool.Inhalt.Trainings.UserList.BOOK", TrainingActionContext);
                icsSender = _trainingActionMailManager.GetMailSender("Process.Inhalt.Trainings.UserList.BOOK.ICS.PUBLISH", TrainingActionContext);
            }
            Mandator sendingMandator = TrainingActionExecutingUser.ActionMandator(TrainingActionContext.MandatorId);
            // These three collections carry the online-meeting outcome from the attendee step,
            // through the booking loop, to the cleanup of skipped users.
            Dictionary<int, MeetingParticipantInfo> successfullyUpdatedAttendees = new Dictionary<int, MeetingParticipantInfo>();
            List<MeetingParticipantInfo> updatedAttendees = new List<MeetingParticipantInfo>();
            HashSet<int> addedUsers = new HashSet<int>();

            string errorMessage;

            // Meeting attendees are added for all selected users before anyone is registered, and
            // a failure here aborts the whole action before any registration.
            if (TrainingActionContext.TrainingData.IsMsTeams || (TrainingActionContext.TrainingData.IsHybrid && TrainingActionContext.HybridParticipation == BOTraining.HybridParticipation.Online))
            {
                MsTeamsTrainingValidator onlineMeetingValidator = new MsTeamsTrainingValidator();
                var attendeesUpdatingResult = onlineMeetingValidator.TryAddingAttendees(sendingMandator.VeldabexSettings.Features.MSTeams, TrainingActionContext.TrainingData.ExternalLink, TrainingActionContext.SelectedUsers.Select(u => u.UserId), out updatedAttendees);
                if (!attendeesUpdatingResult.Success)
                {
                    return Result.Fail(new ItemBookingActionResult() { Description = ExecutingUserResourceLookup("AdminTool.Inhalt.Trainings.UserList.Message.MsTeamsUpdateError") });
                }
                successfullyUpdatedAttendees = attendeesUpdatingResult.Value ?? new Dictionary<int, MeetingParticipantInfo>();
                // addedUsers holds the ids whose participant entry also appears in the
                // updatedAttendees output, matched by UPN and Azure id; only these users are
                // booked in the loop below.
                addedUsers = new HashSet<int>(successfullyUpdatedAttendees.Where(pair => updatedAttendees.Contains(pair.Value, OnlineMeetingComparer.ParticipantUpnAzureIdComparer)).Select(pair => pair.Key));
            }

            // Starts with every selected user; a user is removed only after their transaction
            // completes, so each failure path leaves them listed as skipped.
            List<MailRecipient> skippedRecipients = new List<MailRecipient>(TrainingActionContext.SelectedUsers);

            // Collects distinct Vitero booking errors, separated by "<br>" for display.
            errorMessage = string.Empty;

            foreach (MailRecipient recipient in TrainingActionContext.SelectedUsers)
            {
                if (TrainingActionContext.TrainingData.IsVirtual)
                {
                    // A Vitero failure skips registration for this user, but the error text later
                    // turns the whole result into a failure.
                    Result<ItemBookingActionResult> result = BookUserInVitero(recipient.UserId, sendingMandator, _virtualClassroomSessionCodes, TrainingActionContext.ExecutingUserId);
                    if (result.Failure)
                    {
                        log.Error($"{ViteroHelper.GetViteroBanner(ViteroHelper.BannerType.ERROR)}Error occurred while attempting to book user '{recipient.UserId}' to training '{TrainingActionContext.ItemId}': '{result.Error}'");

                        // Deduplicates messages, so the same error for five users appears only
                        // once.
                        if (!errorMessage.Contains(result.Error))
                        {
                            errorMessage += result.Error + "<br>";
                        }

                        continue;
                    }
                }

                if (TrainingActionContext.TrainingData.IsMsTeams || (TrainingActionContext.TrainingData.IsHybrid && TrainingActionContext.HybridParticipation == BOTraining.HybridParticipation.Online))
                {
                    // Users who were not added to the online meeting are not registered and stay
                    // in skippedRecipients.
                    if (!addedUsers.Contains(recipient.UserId))
                    {
                        continue;
                    }
                }

                try
                {
                    // Registration and notifications share one ambient transaction; leaving the
                    // block by continue or by an exception before Complete disposes the scope
                    // uncommitted, which rolls back the database work.
                    using (TransactionScope scope = new TransactionScope())
                    {
                        // An empty Guid from the registrar is treated as "not registered", so the
                        // user remains skipped.
                        if (Registrar.RegisterAction(recipient.UserId,
                            TrainingActionContext.ExecutingUserId,
                            BOTrainingAction.ActionType.BOOK,
                            TrainingActionContext.ItemId,
                            false,
                            TrainingActionContext.Reason,
                            TrainingActionContext.Expectations,
                            _virtualClassroomSessionCodes,
                            recipient.BookingOrganisationUnit_id,
                            TrainingActionContext.HybridParticipation
                            ) == Guid.Empty)
                        {
                            continue;
                        }

                        if (!TrainingActionContext.SkipNotification)
                        {
                            SendNotifications(adminConfirmationSender,
                                confirmationSender,
                                icsSender,
                                sendingMandator,
                                recipient,
                                TrainingActionContext.ExecutingUserId);
                        }

                        scope.Complete();

                        skippedRecipients.Remove(recipient);
                    }
                }

                catch (Exception ex)
                {
                    log.Error("Unhandled registrar exception occurred when admin attempted training booking", ex);
                }
            }

            // Vitero errors take priority: the method returns here, before skipped users are
            // reported or removed from a meeting.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                return Result.Fail(new ItemBookingActionResult() { Title = ExecutingUserResourceLookup("AdminPage.WarningBoxCaption"), Description = errorMessage });
            }

            if (skippedRecipients.Any())
            {
                if (TrainingActionContext.TrainingData.IsMsTeams || (TrainingActionContext.TrainingData.IsHybrid && TrainingActionContext.HybridParticipation == BOTraining.HybridParticipation.Online))
                {
                    try
                    {
                        // Only users who were both added to the meeting and left unregistered are
                        // removed. For example, if 3 were added and 1 registration failed, only
                        // that 1 participant is passed on.
                        IEnumerable<MeetingParticipantInfo> unregisteredUsers = successfullyUpdatedAttendees.Where(pair => addedUsers.Contains(pair.Key) && skippedRecipients.Exists(r => r.UserId == pair.Key)).Select(pair => pair.Value);
                        // The removal is started on a background task and not awaited, so the
                        // result below does not wait for the meeting update.
                        System.Threading.Tasks.Task.Run(async () => await OnlineMeetingManager.RemoveMeetingParticipants(sendingMandator.VeldabexSettings.Features.MSTeams, TrainingActionContext.TrainingData.ExternalLink, unregisteredUsers));
                    }
                    catch (Exception ex)
                    {
                        log.Error("MS Teams meeting update failed while trying to cancel user(s) whose registration failed.", ex);
                    }
                }
                // Skipped users' full names are joined with commas for both the localized
                // description and the result message.
                var userNames = string.Join(",", skippedRecipients.Select(r => r.GetFullName()));
                var resultValue = new ItemBookingActionResult { Description = ExecutingUserFormattedResourceLookup("AdminTool.Inhalt.Trainings.UserList.Message.ErrorBookingParticipants", new object[] { userNames }) };

                // Fails only when every selected user was skipped; with 4 selected and 1 skipped,
                // the call returns Ok with the skipped name in the message.
                if (skippedRecipients.Count == TrainingActionContext.SelectedUsers.Count)
                {
                    return Result.Fail(resultValue);
                }

                return Result.Ok(resultValue, "The following participants were skipped while booking: " + userNames);
            }
            // Reached only when every selected user was registered.
            return Result.Ok(new ItemBookingActionResult());
        }

        /// <summary>
        /// Sends the admin confirmation, then the user confirmation, then a calendar invitation,
        /// all for one recipient inside the caller's transaction scope. The ICS item uses the
        /// training's dates and texts, the organiser address resolved from the training's
        /// organisation unit with the mandator defaults, and, for virtual trainings only, a session
        /// link. StartDate must have a value, because .Value is read. The online flag is set for
        /// any Teams or hybrid training, whatever the participation mode; the mail's content type
        /// names the same PUBLISH method that the ICS item is built with.
        /// </summary>
        private void SendNotifications(IMailSender adminConfirmationSender, IMailSender confirmationMailSender, IMailSender icsMailSender, Mandator sendingMandator, MailRecipient recipient, int executingUserId)
        {
            adminConfirmationSender.SendEmail(recipient, null, recipient.UserId);

            if (TrainingActionContext.TrainingData.IsVirtual)
            {
                bool hasSessionCode = _virtualClassroomSessionCodes.ContainsKey(recipient.UserId);
                log.Info($"{ViteroHelper.GetViteroBanner(ViteroHelper.BannerType.INFO)}Sending confirmation e-mail for user '{recipient.UserId}' booked in training '{TrainingActionContext.ItemId}' {(hasSessionCode ? "with session code" : "without session code")}");
            }

            confirmationMailSender.SendEmail(recipient, null, recipient.UserId);

            string virtualClassroomSessionId = TrainingActionContext.TrainingData.IsVirtual ? ViteroHelper.GetVirtualSessionLink(sendingMandator, AppUser.Get(executingUserId), recipient.UserId, TrainingActionContext.ItemId, false) : null;

            string icsItem = AppointmentMailsICS.BuildICSItemFromTraining(TrainingActionContext.ItemId,
                            TrainingActionContext.TrainingData.StartDate.Value,
                            TrainingActionContext.TrainingData.EndDate,
                            TrainingActionContext.TrainingData.Title,
                            TrainingActionContext.TrainingData.TitleForLearners,
                            TrainingActionContext.TrainingData.Location,
                            TrainingActionContext.TrainingData.Description,
                            TrainingActionContext.TrainingData.ExternalLink,
                            TrainingActionContext.TrainingData.IsMsTeams || TrainingActionContext.TrainingData.IsHybrid,
                            AppointmentMailsICS.Method.PUBLISH,
                            recipient.Email,
                            BOOrganisationUnits.GetOUSignatureAndSenderMailAddress(sendingMandator.Id, TrainingActionContext.TrainingData.OrganizerId, sendingMandator.MailDefaultOrganizerAddressICS, sendingMandator.MailDefaultOrganizerICSFriendlyName).OUMailAddress.Address,
                            virtualClassroomSessionId,
                            sendingMandator.TrainingNotificationsEmailICSReminderHoursBeforeStart);

            if (TrainingActionContext.TrainingData.IsVirtual)
            {
                log.Info($"{ViteroHelper.GetViteroBanner(ViteroHelper.BannerType.INFO)}VirtualTrainingLink for Veldabex user ID '{recipient.UserId}' for ICS message generated");
                log.Info($"{ViteroHelper.GetViteroBanner(ViteroHelper.BannerType.INFO)}ICS message for Veldabex user ID '{recipient.UserId}' generated");
            }

            icsMailSender.SendEmail(recipient, null, recipient.UserId, contentType: string.Format("text/calendar; method={0}", AppointmentMailsICS.Method.PUBLISH), attachment: icsItem);
        }
    }
}
