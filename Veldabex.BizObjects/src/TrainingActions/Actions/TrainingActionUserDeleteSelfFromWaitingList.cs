/*
 * Removes learners from a training's waiting list in two variants: a learner withdrawing
 * themselves, and an administrator removing selected waiting users. Both check CanExecute, the
 * training id and the organizer id. They then walk the selected users; for each one in waiting
 * status they register a USER_REMOVE_FORM_WAITINGLIST action, remove the direct assignment and
 * send cancel mails. Neither wraps the loop in a transaction, so when a later user fails, users
 * handled earlier keep their changes and mails, and the failure is returned. The learner variant
 * always mails; the admin variant skips all mail, including its ICS cancellation, when
 * SkipNotification is set.
 */
using System;
using System.Linq;
using System.Transactions;
using Veldabex.BizObjects.Mail;
using Veldabex.Core;

namespace Veldabex.BizObjects.TrainingActions.Actions
{
    /// <summary>
    /// Learner-initiated variant. The one-argument constructor creates the default executing-user
    /// lookup and TrainingMailFactory; the five-argument one takes them from the caller.
    /// </summary>
    [System.Serializable]
    public class TrainingActionUserDeleteSelfFromWaitingList : TrainingActionBase
    {
        private readonly IMailSenderFactory<ITrainingActionContext> _trainingActionMailManager;

        public TrainingActionUserDeleteSelfFromWaitingList(TrainingActionContext trainingActionContext)
            : base(trainingActionContext)
        {
            TrainingActionExecutingUser = new ItemBooking.ActionExecutingUser();
            _trainingActionMailManager = new TrainingMailFactory();
        }

        public TrainingActionUserDeleteSelfFromWaitingList(TrainingActionContext trainingActionContext, ItemBooking.IActionExecutingUser trainingActionExecutingUser, ITrainingActionRegistrar trainingActionRegistrar, ItemBooking.IItemBookingActionRegistrar bookingRegistrar, IMailSenderFactory<ITrainingActionContext> trainingActionMailManager)
            : base(trainingActionContext, trainingActionRegistrar, bookingRegistrar)
        {
            TrainingActionExecutingUser = trainingActionExecutingUser;
            _trainingActionMailManager = trainingActionMailManager;
        }

        public override BOTrainingAction.ActionType ActionType => BOTrainingAction.ActionType.USER_DELETE_SELF_FROM_WAITINGLIST;
        /// <summary>
        /// True when learner interaction is enabled for the mandator and exactly one selected user
        /// is both waiting and has the executing user's id. Take(2) stops counting after a second
        /// match, which gives the same answer as a full count compared with 1.
        /// </summary>
        public override bool CanExecute
        {
            get {
                return !TrainingActionExecutingUser.ActionMandator(TrainingActionContext.MandatorId).DisableTrainingsLearnerInteraction &&
                       TrainingActionContext.SelectedUsers.Where(u => u.BookingStatus == BOTraining.BookingStatus.S27_IS_WAITING &&
                                                                      u.UserId == TrainingActionExecutingUser.UserId(TrainingActionContext.ExecutingUserLogon))
                                                          .Take(2)
                                                          .Count() == 1;
            }
        }

        public override Result<ItemBooking.ItemBookingActionResult> Execute()
        {
            if (!CanExecute)
            {
                return Result.Fail<ItemBooking.ItemBookingActionResult>("Action is not currently available.");
            }

            if (TrainingActionContext.ItemId == Guid.Empty)
            {
                return Result.Fail<ItemBooking.ItemBookingActionResult>("Training ID in context was empty.");
            }
            
            // TrainingData must be non-null here; this CanExecute does not test it.
            if (TrainingActionContext.TrainingData.OrganizerId == null)
            {
                return Result.Fail<ItemBooking.ItemBookingActionResult>("Training Organiser ID in context was null.");
            }

            var mailCancelCommandForSingleUser = this._trainingActionMailManager.GetMailSender("Learner.Trainings.Main.Command.CANCEL", TrainingActionContext);
            var mailCancelToUser = this._trainingActionMailManager.GetMailSender("Learner.Trainings.Main.User.Command.CANCEL", TrainingActionContext);
            var sendingMandator = TrainingActionExecutingUser.ActionMandator(TrainingActionContext.MandatorId);
            
            // Only users in waiting status are acted on. Each user's registration and unassignment
            // must succeed before that user's mails go out.
            foreach (var user in TrainingActionContext.SelectedUsers)
            {
                if (user.BookingStatus == BOTraining.BookingStatus.S27_IS_WAITING)
                {
                    var allRegistrarActionsCompleted = true;

                    // A Guid.Empty action id counts as failure. Returning here leaves users
                    // handled in earlier iterations as they are.
                    allRegistrarActionsCompleted &=
                        Registrar.RegisterAction(user.UserId, TrainingActionContext.ExecutingUserId,
                            BOTrainingAction.ActionType.USER_REMOVE_FORM_WAITINGLIST,
                            TrainingActionContext.ItemId, false, TrainingActionContext.Reason,
                            TrainingActionContext.Expectations) != Guid.Empty;

                    if (!allRegistrarActionsCompleted)
                    {
                        return Result.Fail<ItemBooking.ItemBookingActionResult>("Can not register training action for {0}", TrainingActionContext.TrainingData.Title);
                    }

                    // The flag is true at this point, so it becomes exactly the unregister result.
                    allRegistrarActionsCompleted &= BookingRegistrar.UnregisterDirectAssignment(user.UserId, TrainingActionContext.ItemId);

                    // Break.
                    if (!allRegistrarActionsCompleted)
                    {
                        return Result.Fail<ItemBooking.ItemBookingActionResult>("Can not unregister direct assignment for training {0}", TrainingActionContext.TrainingData.Title);
                    }
                    
                    // Sent for each user once both steps succeeded, whatever SkipNotification
                    // says.
                    mailCancelCommandForSingleUser.SendEmail(user, null, user.UserId);
                    mailCancelToUser.SendEmail(user, null, user.UserId);
                }
            }

            // Reached only after every waiting selected user was processed; the result is created
            // with no properties set.
            return Result.Ok(new ItemBooking.ItemBookingActionResult());
        }
    }

    /// <summary>
    /// Administrator variant: same constructors and loop as the learner one. It is gated by a
    /// permission rather than by the executing user's own entry, and its notifications depend on
    /// SkipNotification.
    /// </summary>
    [System.Serializable]
    public class TrainingActionAdminDeleteUserFromWaitingList : TrainingActionBase
    {
        private readonly IMailSenderFactory<ITrainingActionContext> _trainingActionMailManager;

        public TrainingActionAdminDeleteUserFromWaitingList(TrainingActionContext trainingActionContext)
            : base(trainingActionContext)
        {
            TrainingActionExecutingUser = new ItemBooking.ActionExecutingUser();
            _trainingActionMailManager = new TrainingMailFactory();
        }

        public TrainingActionAdminDeleteUserFromWaitingList(TrainingActionContext trainingActionContext, ItemBooking.IActionExecutingUser trainingActionExecutingUser, ITrainingActionRegistrar trainingActionRegistrar, ItemBooking.IItemBookingActionRegistrar bookingRegistrar, IMailSenderFactory<ITrainingActionContext> trainingActionMailManager)
            : base(trainingActionContext, trainingActionRegistrar, bookingRegistrar)
        {
            TrainingActionExecutingUser = trainingActionExecutingUser;
            _trainingActionMailManager = trainingActionMailManager;
        }

        public override BOTrainingAction.ActionType ActionType => BOTrainingAction.ActionType.DELETE_FROM_WAITINGLIST;
        public override bool CanExecute
        {
            get
            {
                // True when the executing user holds WaitingListManagement_Participants_Delete and
                // at least one selected user is waiting. Selected users in other statuses are
                // skipped later by Execute's status check.
                return TrainingActionExecutingUser.UserHasFunction(TrainingActionContext.ExecutingUserLogon, Veldabex.Core.Enums.Function.WaitingListManagement_Participants_Delete) &&
                       TrainingActionContext.SelectedUsers.Any(u => u.BookingStatus == BOTraining.BookingStatus.S27_IS_WAITING);
            }
        }

        public override Result<ItemBooking.ItemBookingActionResult> Execute()
        {
            if (!CanExecute)
            {
                return Result.Fail<ItemBooking.ItemBookingActionResult>("Action is not currently available.");
            }

            if (TrainingActionContext.ItemId == Guid.Empty)
            {
                return Result.Fail<ItemBooking.ItemBookingActionResult>("Training ID in context was empty.");
            }

            if (TrainingActionContext.TrainingData.OrganizerId == null)
            {
                return Result.Fail<ItemBooking.ItemBookingActionResult>("Training Organiser ID in context was null.");
            }

            // Notifications.
            IMailSender mailCancelToAdmin = null;
            // The senders and mandator stay null when notifications are skipped. Every use below
            // sits behind the same SkipNotification test.
            IMailSender mailCancelCommandToAdmin = null;
            IMailSender mailCancelToUser = null;
            Mandator sendingMadator = null;

            if (!TrainingActionContext.SkipNotification)
            {
                mailCancelCommandToAdmin = _trainingActionMailManager.GetMailSender("AdminTool.Inhalt.Trainings.UserList.CANCEL", TrainingActionContext);
                mailCancelToUser = _trainingActionMailManager.GetMailSender("Process.Inhalt.Trainings.UserList.CANCEL.ICS.CANCEL", TrainingActionContext);
                mailCancelToAdmin = _trainingActionMailManager.GetMailSender("AdminTool.Inhalt.Trainings.UserList.CANCEL.Admin", TrainingActionContext);
                // Used only to resolve the organizer address for the ICS cancellation.
                sendingMadator = TrainingActionExecutingUser.ActionMandator(TrainingActionContext.MandatorId);
            }

            foreach (var user in TrainingActionContext.SelectedUsers)
            {
                if (user.BookingStatus == BOTraining.BookingStatus.S27_IS_WAITING)
                {
                    var allRegistrarActionsCompleted = true;

                    // Records the same removal action type as the learner variant, with the
                    // administrator as the executing user.
                    allRegistrarActionsCompleted &=
                        Registrar.RegisterAction(user.UserId, TrainingActionContext.ExecutingUserId,
                            BOTrainingAction.ActionType.USER_REMOVE_FORM_WAITINGLIST,
                            TrainingActionContext.ItemId, false, TrainingActionContext.Reason,
                            TrainingActionContext.Expectations) != Guid.Empty;

                    if (!allRegistrarActionsCompleted)
                    {
                        return Result.Fail<ItemBooking.ItemBookingActionResult>("Can not register training action for {0}", TrainingActionContext.TrainingData.Title);
                    }

                    allRegistrarActionsCompleted &= BookingRegistrar.UnregisterDirectAssignment(user.UserId, TrainingActionContext.ItemId);

                    // Break.
                    if (!allRegistrarActionsCompleted)
                    {
                        return Result.Fail<ItemBooking.ItemBookingActionResult>("Can not unregister direct assignment for training {0}", TrainingActionContext.TrainingData.Title);
                    }

                    if (!TrainingActionContext.SkipNotification)
                    {
                        // Three mails per user: the admin command mail, an ICS calendar
                        // cancellation addressed to the user, and an admin notification.
                        mailCancelCommandToAdmin.SendEmail(user, null, user.UserId);

                        // The ICS start falls back to the current time when the training has no
                        // start date. The organizer address comes from the training organizer's
                        // organisation unit, with the mandator's default ICS address and name
                        // passed in.
                        var icsAppointmentText = AppointmentMailsICS.BuildICSItemFromTraining(TrainingActionContext.ItemId,
                            TrainingActionContext.TrainingData.StartDate ?? DateTime.Now,  TrainingActionContext.TrainingData.EndDate,
                            TrainingActionContext.TrainingData.Title,  TrainingActionContext.TrainingData.TitleForLearners, TrainingActionContext.TrainingData.Location,
                            TrainingActionContext.TrainingData.Description,  TrainingActionContext.TrainingData.ExternalLink, TrainingActionContext.TrainingData.IsMsTeams || TrainingActionContext.TrainingData.IsHybrid,
                            AppointmentMailsICS.Method.CANCEL, user.Email, BOOrganisationUnits
                                .GetOUSignatureAndSenderMailAddress(
                                    sendingMadator.Id,  TrainingActionContext.TrainingData.OrganizerId,
                                    sendingMadator.MailDefaultOrganizerAddressICS,
                                    sendingMadator.MailDefaultOrganizerICSFriendlyName).OUMailAddress.Address);

                        // Sent as text/calendar with method CANCEL so the user's calendar can drop
                        // the appointment.
                        mailCancelToUser.SendEmail(user, null, user.UserId, $"text/calendar; method={AppointmentMailsICS.Method.CANCEL}", icsAppointmentText);
                        mailCancelToAdmin.SendEmail(user, null, user.UserId);
                    }
                }
            }

            // Reached only after every waiting selected user was processed, which CanExecute
            // guarantees is at least one.
            return Result.Ok(new ItemBooking.ItemBookingActionResult());
        }
    }
}
