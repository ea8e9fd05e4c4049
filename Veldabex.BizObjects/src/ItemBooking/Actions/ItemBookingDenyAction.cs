/*
 * Denies a pending item booking request that has a reason. In one transaction, Execute records the
 * request and the booking status as denied and writes an action log entry for the executing user.
 * It commits only when both registrations succeed and, if that user is found, the log entry is
 * written. After the commit, a rejection mail is sent: a training template through the training
 * mail factory when the item type is Training, otherwise an item template built from an
 * ItemActionContext.
 */
using System;
using System.Diagnostics;
using System.Transactions;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.Core;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.ItemBooking.Actions
{
    public class ItemBookingDenyAction : ItemBookingActionBase
    {
        private readonly IActionExecutingUser _itemActionExecutingUser;
        private IMailSenderFactory<IItemActionContext> _itemActionMailManager;
        private readonly IMailSenderFactory<ITrainingActionContext> _trainingMailSenderFactory;
        private readonly ItemType _itemType;

        /// <summary>
        /// Initializes item booking action by assigning member variable values
        /// </summary>
        /// <param name="bookingContext">Booking context</param>
        /// <param name="registrar">Booking action registrar</param>
        /// <param name="itemType">Type of the booked item</param>
        public ItemBookingDenyAction(IItemBookingContext bookingContext, IItemBookingActionRegistrar registrar, ItemType itemType) : base(bookingContext, registrar)
        {
            _itemActionExecutingUser = new ActionExecutingUser();
            _itemActionMailManager = new ItemMailFactory();
            _trainingMailSenderFactory = new TrainingMailFactory();
            _itemType = itemType;
        }


        /// <summary>
        /// Initializes item booking action by assigning member variable values
        /// </summary>
        /// <param name="bookingContext">Booking context</param>
        /// <param name="registrar">Booking action registrar</param>
        /// <param name="itemActionExecutingUser">ActionExecutingUser object instance.</param>
        /// <param name="itemActionMailManager">Item mail sender factory</param>
        /// <param name="trainingActioMailManager">Training mail sender factory</param>
        /// <param name="itemType">Type of the booked item</param>
        public ItemBookingDenyAction(IItemBookingContext bookingContext, IItemBookingActionRegistrar registrar,
            IActionExecutingUser itemActionExecutingUser, IMailSenderFactory<IItemActionContext> itemActionMailManager, IMailSenderFactory<ITrainingActionContext> trainingActioMailManager, ItemType itemType = (ItemType)(-1)) : base(bookingContext, registrar)
        {
            _itemActionExecutingUser = itemActionExecutingUser;
            _itemActionMailManager = itemActionMailManager;
            _trainingMailSenderFactory = trainingActioMailManager;
            _itemType = itemType;
        }

        #region Public override methods

        /// <summary>
        /// Gets the type of the action.
        /// </summary>
        public override BOUserItemBookings.ActionType ActionType
        {
            get { return BOUserItemBookings.ActionType.DENY; }
        }

        /// <summary>
        /// Gets a value indicating whether this action can be executed.
        /// </summary>
        public override bool CanExecute
        {
            get
            {
                // A denial needs a Request state and a non-empty reason. A request with a null or
                // empty Reason cannot be denied.
                return BookingContext.State == BookingState.Request && !string.IsNullOrEmpty(BookingContext.Reason);
            }
        }

        /// <summary>
        /// Executes this booking action.
        /// </summary>
        public override Result<ItemBookingActionResult> Execute()
        {
            if (!CanExecute)
            {
                return Result.Fail<ItemBookingActionResult>("Action cannot currently be executed: CanExecute == false");
            }

            // Resolved before the transaction and stored as the actor on both denied
            // registrations.
            int itemActionExecutionUserId = _itemActionExecutingUser.UserId(BookingContext.ExecutingUserLogon);

            bool success;
            Guid logItemId = Guid.Empty;

            using (TransactionScope trans = new TransactionScope())
            {
                // The stopwatch times only the two registration calls; that time is passed to
                // LogAction as the action's duration.
                var stopwatch = Stopwatch.StartNew();

                success = Registrar.RegisterUserItemRequest(BookingContext, BookingState.Denied, itemActionExecutionUserId);

                if (success)
                {
                    success = Registrar.RegisterUserItemBookingStatus(BookingContext, BookingState.Denied, itemActionExecutionUserId);
                }

                stopwatch.Stop();

                // If the executing user cannot be found by logon, logging is skipped and the
                // denial still succeeds. If the user is found, success also requires LogAction to
                // return an id different from the initial value.
                if (success)
                {
                    AppUser executingUser = _itemActionExecutingUser.ExecutingUser(BookingContext.ExecutingUserLogon);

                    if (executingUser != null)
                    {
                        logItemId = executingUser.LogAction(
                           EnumAction.ActDenyItemBookingRequest,
                           $"Booking request for item '{BookingContext.ItemId}' by the user {BookingContext.UserId} is denied",
                           (int)stopwatch.ElapsedMilliseconds,
                           objPK: BookingContext.ItemId,
                           affectedUserId: BookingContext.UserId);
                    }

                    /// In case user and executingUser is null we dont care about log.
                    /// In this case result is that there is no log, but result is successfully.
                    success = executingUser == null || logItemId != Guid.Empty;
                }

                if (success)
                {
                    // Committed only after registrations and logging succeed; otherwise disposal
                    // rolls back both denied records.
                    trans.Complete();
                }
            }

            if (success)
            {
                _itemActionExecutingUser.ActionMandator(BookingContext.MandatorId);
                IMailSender userMailSender;
                // The item type fixed at construction chooses the mail path; only
                // ItemType.Training uses the training factory.
                if (_itemType == ItemType.Training)
                {
                    // The booking context itself is used as the training mail context through an
                    // as-cast, so it is null when the context does not implement
                    // ITrainingActionContext.
                    var trainingActionContext = BookingContext as ITrainingActionContext;
                    userMailSender = _trainingMailSenderFactory.GetMailSender(
                        "Learner.Trainings.Main.User.Command.REJECT", trainingActionContext);
                }
                else
                {
                    // Non-training items get an ItemActionContext copied from the booking context,
                    // which includes its Reason for the mail.
                    IItemActionContext itemActionContext = new ItemActionContext(BookingContext);
                    userMailSender = _itemActionMailManager.GetMailSender("Learner.EducationCatalog.Main.User.Command.REJECT", itemActionContext);
                }

                var mailRecipient = BookingContext.MailRecipient;
                // No recipient means no mail; the denial result does not depend on mail sending.
                if (mailRecipient != null)
                {
                    userMailSender.SendEmail(mailRecipient, userId: mailRecipient.UserId);
                }
            }

            if (!success)
            {
                // Returned when either registration or the required log entry failed; nothing was
                // committed in that case.
                return Result.Fail<ItemBookingActionResult>("Failed to execute item booking deny action.");
            }

            return Result.Ok(new ItemBookingActionResult());
        }

        #endregion
    }
}
