/*
 * Lets a user put themselves on a training's waiting list. CanExecute requires an open, not
 * cancelled training with waitlist capacity and free waitlist seats, and exactly one selected user
 * whose booking status is S68_HAS_WAITLIST. Execute rechecks that and also checks the training and
 * organizer IDs. Then, for each selected user, it registers the waitlist action and sends one mail
 * meant for the organizer and one for the user.
 */
using log4net;
using System;
using System.Data;
using System.Linq;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.Core;
using WELRODOR.Utils;
using static Veldabex.BizObjects.BOTraining;
using static Veldabex.BizObjects.BOTrainingAction;

namespace Veldabex.BizObjects.TrainingActions.Actions
{
    [Serializable]
    public class TrainingActionUserPutSelfOnWaitlist : TrainingActionBase
    {
        private readonly IMailSenderFactory<ITrainingActionContext> _trainingActionMailManager;

        public TrainingActionUserPutSelfOnWaitlist(TrainingActionContext trainingActionContext) : base(trainingActionContext)
        {
            TrainingActionExecutingUser = new ActionExecutingUser();
            _trainingActionMailManager = new TrainingMailFactory();
        }

        /// <summary>
        /// Lets every collaborator be supplied instead of the defaults, including the
        /// executing-user helper and the mail factory.
        /// </summary>
        public TrainingActionUserPutSelfOnWaitlist(TrainingActionContext trainingActionContext, IActionExecutingUser trainingActionExecutingUser, ITrainingActionRegistrar trainingActionRegistrar, IItemBookingActionRegistrar bookingRegistrar, IMailSenderFactory<ITrainingActionContext> trainingActionMailManager) : base(trainingActionContext, trainingActionRegistrar, bookingRegistrar)
        {
            TrainingActionExecutingUser = trainingActionExecutingUser;
            _trainingActionMailManager = trainingActionMailManager;
        }

        /// <summary>
        /// For example, a training with MaxWaitList 5 and 2 free waitlist seats passes the first
        /// part. A selection with two S68_HAS_WAITLIST users, or none, fails the second part.
        /// </summary>
        public override bool CanExecute =>
            (TrainingActionContext.TrainingData != null
            && !TrainingActionContext.TrainingData.IsClosed
            && !TrainingActionContext.TrainingData.IsCancelled
            && TrainingActionContext.TrainingData.MaxWaitList > 0
            && TrainingActionContext.TrainingData.TrainingFreeWaitlistSeats > 0) &
            (TrainingActionContext.SelectedUsers.Where(u => u.BookingStatus==BookingStatus.S68_HAS_WAITLIST).Count()==1)
            ;

        public override ActionType ActionType => ActionType.USER_PUT_SELF_TO_WAITINGLIST;

        public override Result<ItemBookingActionResult> Execute()
        {
            // Validation failures return plain English messages rather than resource strings.
            if (!CanExecute)
            {
                return Result.Fail<ItemBookingActionResult>("Action is not available currently.");
            }

            if (TrainingActionContext.ItemId==Guid.Empty)
            {
                return Result.Fail<ItemBookingActionResult>("Training ID in context was empty.");
            }

            if (!TrainingActionContext.TrainingData.OrganizerId.HasValue)
            {
                return Result.Fail<ItemBookingActionResult>("Training Organiser ID in context was null.");
            }

            IMailSender mailToTrainingOrganniser = _trainingActionMailManager.GetMailSender("Learner.Trainings.Main.Command.WAIT", TrainingActionContext);

            IMailSender mailToUser = _trainingActionMailManager.GetMailSender("Learner.Trainings.Main.User.Command.WAIT", TrainingActionContext);

            // The mandator is set once before the loop and applies to all recipients.
            TrainingActionExecutingUser.ActionMandator(TrainingActionContext.MandatorId);

            foreach (MailRecipient recipient in TrainingActionContext.SelectedUsers)
            {
                // The no-credit-points flag is passed as false and no session codes are given; the
                // context's hybrid participation value is passed through.
                var actionId = Registrar.RegisterAction(recipient.UserId, TrainingActionContext.ExecutingUserId,
                    ActionType.USER_PUT_SELF_TO_WAITINGLIST, TrainingActionContext.ItemId, false,
                    TrainingActionContext.Reason, TrainingActionContext.Expectations, null, null, TrainingActionContext.HybridParticipation);

                // An empty Guid means registration failed. The method stops at that user, so
                // earlier users stay registered and have already been mailed.
                if (actionId == Guid.Empty)
                {
                    return Result.Fail<ItemBookingActionResult>("Waitlist action could not be registered.");
                }

                mailToTrainingOrganniser.SendEmail(recipient, null, recipient.UserId);
                mailToUser.SendEmail(recipient, null, recipient.UserId);
            }

            return Result.Ok(new ItemBookingActionResult());
        }
    }
}
