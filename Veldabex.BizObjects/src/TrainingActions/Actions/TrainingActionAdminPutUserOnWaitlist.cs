/*
 * Moves each selected learner onto a training's waiting list on an administrator's behalf.
 * DenyReason combines deny flags from the training's state, the executing user's rights and the
 * selected rows, and CanExecute passes only when no flag was added. Execute registers a WAIT
 * action for each selected user and, unless notifications are skipped, sends both the
 * administrator mail and the learner mail for that user. The executing-user object set in the
 * constructor must exist before DenyReason or Execute run, because both call it.
 */
using System;
using System.Data;
using System.Linq;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.Core;
using WELRODOR.Utils;
using log4net;
using static Veldabex.BizObjects.BOTraining;
using static Veldabex.BizObjects.BOTrainingAction;

namespace Veldabex.BizObjects.TrainingActions.Actions
{
    /// <summary>
    /// An administrator moves selected learners onto the waiting list.
    /// </summary>
    [Serializable]
    public class TrainingActionAdminPutUserOnWaitlist : TrainingActionBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(TrainingActionAdminPutUserOnWaitlist));

        /// <summary>
        /// The same WAIT type is passed to the registration in Execute.
        /// </summary>
        public override ActionType ActionType => ActionType.WAIT;

        /// <summary>
        /// The selected-rows check runs only for a non-empty table. Fewer free waitlist seats than
        /// rows adds NoFreeWaitListSeat: for example, 2 free seats with 3 rows. Any row whose
        /// statusCode is not S68_HAS_WAITLIST adds WrongBookingStatus. A missing or empty table
        /// adds nothing.
        /// </summary>
        public override TrainingActionDenyReason DenyReason
        {
            get
            {
                // Flags are OR-ed together; the result stays Unknown only when no check adds a
                // flag, and CanExecute relies on exactly that. E.g. a closed training with no free
                // waitlist seat gives Closed | NoFreeWaitListSeat.
                TrainingActionDenyReason reason =
                    TrainingActionDenyReason.Unknown 
                    | (TrainingActionContext.TrainingData != null ? TrainingActionDenyReason.None : TrainingActionDenyReason.Unknown) 
                    | ((TrainingActionContext.TrainingData != null && TrainingActionContext.TrainingData.IsClosed) ? TrainingActionDenyReason.Closed : TrainingActionDenyReason.None)
                    | ((TrainingActionContext.TrainingData != null && TrainingActionContext.TrainingData.IsCancelled) ? TrainingActionDenyReason.Cancelled : TrainingActionDenyReason.None)
                    | ((TrainingActionContext.TrainingData != null 
                        && !(TrainingActionContext.TrainingData.MaxWaitList > 0 && TrainingActionContext.TrainingData.TrainingFreeWaitlistSeats > 0)) ? TrainingActionDenyReason.NoFreeWaitListSeat : TrainingActionDenyReason.None)
                    | (TrainingActionExecutingUser.UserHasFunction(TrainingActionContext.ExecutingUserLogon, Core.Enums.Function.ADMINTOOL_INHALTE_TRAININGS_LIST_CANCELPARTICIPATION)
                        ? TrainingActionDenyReason.None
                        : TrainingActionDenyReason.LackingRights)
                    | (TrainingActionContext.SelectedUsersTable != null && TrainingActionContext.SelectedUsersTable.Rows.Count > 0
                            ? (TrainingActionDenyReason.None
                                | (TrainingActionContext.TrainingData.TrainingFreeWaitlistSeats < TrainingActionContext.SelectedUsersTable.Rows.Count ? TrainingActionDenyReason.NoFreeWaitListSeat : TrainingActionDenyReason.None)
                                | (TrainingActionContext.SelectedUsersTable.AsEnumerable().Any(row => row.Field<string>("statusCode") != BookingStatus.S68_HAS_WAITLIST.ToString()) ? TrainingActionDenyReason.WrongBookingStatus : TrainingActionDenyReason.None)
                            )
                            : TrainingActionDenyReason.Unknown
                      );

                return reason;
            }
        }

        /// <summary>
        /// A single flag is enough to make this false, because the comparison is exact equality
        /// with Unknown.
        /// </summary>
        public override bool CanExecute => (DenyReason == TrainingActionDenyReason.Unknown);

        public TrainingActionAdminPutUserOnWaitlist(TrainingActionContext trainingActionContext) : base(trainingActionContext)
        {
            // It must be set here because DenyReason and Execute both call it, and the base
            // constructor leaves it unset.
            TrainingActionExecutingUser = new ActionExecutingUser();
        }

        public override Result<ItemBookingActionResult> Execute()
        {
            IMailSender administratorMail = null;
            IMailSender newLearnerMail = null;

            // Senders are created only when mails will go out; both stay null otherwise and are
            // used under the same condition.
            if (!TrainingActionContext.SkipNotification)
            {
                TrainingMailFactory trainingMailManager = new TrainingMailFactory();
                administratorMail = trainingMailManager.GetMailSender("AdminTool.Inhalt.Trainings.UserList.WAIT.Add.Admin", TrainingActionContext);
                newLearnerMail = trainingMailManager.GetMailSender("AdminTool.Inhalt.Trainings.UserList.WAIT.Add", TrainingActionContext);
            }

            // Iterates SelectedUsers, not the SelectedUsersTable that DenyReason checks.
            foreach (MailRecipient recipient in TrainingActionContext.SelectedUsers)
            {
                // Registers through the static BOTrainingAction call, so a Registrar supplied to
                // the base class is not used. Session codes and the hybrid flag are passed from
                // the context unchanged.
                BOTrainingAction.RegisterTrainingAction(recipient.UserId, TrainingActionContext.ExecutingUserId,
                    ActionType.WAIT, TrainingActionContext.ItemId,
                    TrainingActionContext.Reason, TrainingActionContext.Expectations, TrainingActionContext.NoCreditpoints,
                    TrainingActionContext.VirtualClassroomSessionCodes, null, TrainingActionContext.HybridParticipation,TrainingActionContext.EducationTime);

                if (!TrainingActionContext.SkipNotification)
                {
                    // Set before each send so both mails go out under the context's mandator.
                    TrainingActionExecutingUser.ActionMandator(TrainingActionContext.MandatorId);
                    // Both mails take the learner as recipient and user ID; the two differ only by
                    // template key.
                    administratorMail.SendEmail(recipient, null, recipient.UserId);
                    newLearnerMail.SendEmail(recipient, null, recipient.UserId);
                }
            }

            // Always Ok, since registration and mail outcomes are not inspected.
            return Result.Ok(new ItemBookingActionResult());
        }
    }
}
