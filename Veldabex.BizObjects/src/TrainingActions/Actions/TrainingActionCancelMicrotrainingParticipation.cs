/*
 * Cancels the recorded participation of selected users in a closed micro-training. CanExecute
 * gates the action on the training state, the executing user's permission and the selected users'
 * booking status. For each selected user, Execute registers a cancel and a reset action and
 * removes the user's item status history row if one exists. It then logs that removal and sends a
 * cancellation mail unless notifications are skipped. Execute does not check CanExecute itself.
 */
using System;
using System.Data;
using System.Linq;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.Core;
using Veldabex.Core.Enums;
using WELRODOR.Utils;
using log4net;
using static Veldabex.BizObjects.BOCorrections;
using static Veldabex.BizObjects.BOItems;
using static Veldabex.BizObjects.BOTraining;
using static Veldabex.BizObjects.BOTrainingAction;

namespace Veldabex.BizObjects.TrainingActions.Actions
{
    [Serializable]
    public class TrainingActionCancelMicrotrainingParticipation : TrainingActionBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(TrainingActionCancelMicrotrainingParticipation));
        private readonly IMailSenderFactory<ITrainingActionContext> _trainingActionMailManager;

        public override ActionType ActionType => ActionType.PARTICIPATED_CANCEL;

        /// <summary>
        /// True only for a closed micro-training, an executing user holding the
        /// cancel-participation function, and a selection whose rows all have status code
        /// S85_PARTICIPATED_NO_POLLS or S90_PARTICIPATED. A null or empty SelectedUsersTable passes
        /// the last check. For example, one S90 row plus one S85 row passes, but adding any row
        /// with another status fails.
        /// </summary>
        public override bool CanExecute =>
            TrainingActionContext.TrainingData != null
            && TrainingActionContext.TrainingData.IsClosed
            && TrainingActionContext.TrainingData.IsMicroTraining
            && TrainingActionExecutingUser.UserHasFunction(TrainingActionContext.ExecutingUserLogon, Function.ADMINTOOL_INHALTE_TRAININGS_LIST_CANCELPARTICIPATION)
            && (TrainingActionContext.SelectedUsersTable == null
                || TrainingActionContext.SelectedUsersTable.Rows.Count == 0
                || !TrainingActionContext.SelectedUsersTable.AsEnumerable().Any(row => row.Field<string>("statusCode") != BookingStatus.S85_PARTICIPATED_NO_POLLS.ToString() &&
                                                                                      row.Field<string>("statusCode") != BookingStatus.S90_PARTICIPATED.ToString())
               );

        /// <summary>
        /// Both constructors use the default executing-user helper and mail factory; the second one
        /// only lets the registrars be supplied.
        /// </summary>
        public TrainingActionCancelMicrotrainingParticipation(TrainingActionContext trainingActionContext) : base(trainingActionContext)
        {
            TrainingActionExecutingUser = new ActionExecutingUser();
            _trainingActionMailManager = new TrainingMailFactory();
        }

        public TrainingActionCancelMicrotrainingParticipation(TrainingActionContext trainingActionContext, ITrainingActionRegistrar trainingRegistrar, IItemBookingActionRegistrar bookingRegistrar) : base(trainingActionContext, trainingRegistrar, bookingRegistrar)
        {
            TrainingActionExecutingUser = new ActionExecutingUser();
            _trainingActionMailManager = new TrainingMailFactory();
        }

        public override Result<ItemBookingActionResult> Execute()
        {
            // One sender for the cancellation template is built before the loop and reused for
            // every recipient.
            IMailSender newLearnerMail = _trainingActionMailManager.GetMailSender("AdminTool.Inhalt.Trainings.UserList.PARTICIPATED.MicroTraining.Cancel", TrainingActionContext);
            foreach (MailRecipient recipient in TrainingActionContext.SelectedUsers)
            {
                // The history row is read before the actions are registered, and its id is what
                // gets removed afterwards.
                DataRow tempHistoryRow = GetUserItemHistoryStatus(TrainingActionContext.ItemId, recipient.UserId);

                // CANCEL and then RESET are registered for each user, whether or not a history row
                // exists.
                Registrar.RegisterAction(recipient.UserId, TrainingActionContext.ExecutingUserId, ActionType.CANCEL,
                    TrainingActionContext.ItemId, TrainingActionContext.NoCreditpoints, TrainingActionContext.Reason, TrainingActionContext.Expectations,
                    TrainingActionContext.VirtualClassroomSessionCodes);
                Registrar.RegisterAction(recipient.UserId, TrainingActionContext.ExecutingUserId, ActionType.RESET,
                    TrainingActionContext.ItemId, TrainingActionContext.NoCreditpoints, TrainingActionContext.Reason, TrainingActionContext.Expectations,
                    TrainingActionContext.VirtualClassroomSessionCodes);

                if (tempHistoryRow!=null)
                {
                    // The removal is logged with the status text resolved through the executing
                    // user's resources, or '-' when the row has no status.
                    Guid tempHistoryId = CommonHelper.GetGuid(tempHistoryRow["id"]);
                    if (RemoveUserItemStatus(tempHistoryId))
                    {
                        TrainingActionExecutingUser.LogAction(
                            TrainingActionContext.MandatorId, TrainingActionContext.ExecutingUserLogon,
                            EnumAction.ActRemoveStatus,
                            $"Status '{(tempHistoryRow.IsNull("status") ? "-" : GetStatusMessage(CommonHelper.GetInt(tempHistoryRow["status"], 0), ItemType.TRAINING, ExecutingUserResourceLookup))}' " +
                            $"on training '{TrainingActionContext.TrainingData.Title}' removed for user '{BOUser.GetUserName(recipient.UserId, recipient.MandatorId)}'.",
                            0, TrainingActionContext.ItemId, tempHistoryId, recipient.UserId, null);
                    }
                    else
                    {
                        log.WarnFormat("Unable to remove micro-training status from user.(user_id={0})", recipient.UserId);
                    }
                }

                // The mandator is set for each recipient right before the mail goes out.
                if (!TrainingActionContext.SkipNotification)
                {
                    TrainingActionExecutingUser.ActionMandator(TrainingActionContext.MandatorId);
                    newLearnerMail.SendEmail(recipient, null, recipient.UserId);
                }
            }

            // Success is returned even if a status removal failed, because such failures only
            // produce a warning.
            return Result.Ok(new ItemBookingActionResult());
        }
    }
}
