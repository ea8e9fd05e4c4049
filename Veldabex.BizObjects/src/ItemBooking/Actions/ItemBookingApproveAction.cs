/*
 * Approves a pending or denied item booking request. Execute records the request as booked,
 * records the booking status as booked, and creates a direct assignment, all in one transaction
 * that commits only if all three succeed. After a successful commit it sends the approval mail to
 * the context's mail recipient. Two constructors exist: one builds the default executing-user
 * helper and mail factory, the other takes both as parameters.
 */
using System;
using System.Transactions;
using Veldabex.BizObjects.Mail;
using Veldabex.Core;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.ItemBooking.Actions
{
    public class ItemBookingApproveAction : ItemBookingActionBase
    {
        private IMailSenderFactory<IItemActionContext> _itemActionMailManager;
        private readonly IActionExecutingUser _itemActionExecutingUser;

        /// <summary>
        /// Initialize item booking action by assigning member variable values
        /// </summary>
        /// <param name="bookingContext">Booking context</param>
        /// <param name="registrar">Booking action registrar</param>
        public ItemBookingApproveAction(IItemBookingContext bookingContext, IItemBookingActionRegistrar registrar) : base(bookingContext, registrar)
        {
            _itemActionMailManager = new ItemMailFactory();
            _itemActionExecutingUser = new ActionExecutingUser();
        }

        /// <summary>
        /// Initializes item booking action by assigning member variable values
        /// </summary>
        /// <param name="bookingContext">Booking context</param>
        /// <param name="registrar">Booking action registrar</param>
        /// <param name="actionExecutingUser">ActionExecutingUser object instance.</param>
        /// <param name="itemActionMailManager">Mail sender factory</param>
        public ItemBookingApproveAction(IItemBookingContext bookingContext, IItemBookingActionRegistrar registrar,
            IActionExecutingUser actionExecutingUser, IMailSenderFactory<IItemActionContext> itemActionMailManager) : base(bookingContext, registrar)
        {
            _itemActionExecutingUser = actionExecutingUser;
            _itemActionMailManager = itemActionMailManager;
        }

        #region Public override methods

        /// <summary>
        /// Gets the type of the action.
        /// </summary>
        public override BOUserItemBookings.ActionType ActionType
        {
            get { return BOUserItemBookings.ActionType.APPROVE; }
        }

        /// <summary>
        /// Gets a value indicating whether this action can be executed.
        /// </summary>
        public override bool CanExecute
        {
            get
            {
                // Approval is allowed from the Request and Denied states only, so a denial can
                // later be overturned.
                var isInCorrectState = BookingContext.State == BookingState.Request ||
                       BookingContext.State == BookingState.Denied;

                return isInCorrectState;
            }
        }

        /// <summary>
        /// Executes this booking action.
        /// </summary>
        public override Result<ItemBookingActionResult> Execute()
        {
            if (!CanExecute)
            {
                return Result.Fail<ItemBookingActionResult>("Action cannot currently be executed (CanExecute == false)");
            }

            // The executing user's id is resolved from the logon before the transaction and is
            // stored with both registrations.
            int itemActionExecutionUserId = _itemActionExecutingUser.UserId(BookingContext.ExecutingUserLogon);

            bool success;

            // The steps run in order and stop at the first failure. Without Complete, disposing
            // the scope rolls back the request and status already written.
            using (TransactionScope trans = new TransactionScope())
            {
                success = Registrar.RegisterUserItemRequest(BookingContext, BookingState.Booked, itemActionExecutionUserId);

                if (success)
                {
                    success = Registrar.RegisterUserItemBookingStatus(BookingContext, BookingState.Booked, itemActionExecutionUserId);
                }

                if (success)
                {
                    // The direct assignment is created only after the request and status have both
                    // been recorded as booked.
                    success = Registrar.RegisterDirectAssignment(BookingContext);
                }

                if (success)
                {
                    trans.Complete();
                }
            }

            if (success)
            {
                // Runs only after the commit, so mail work never happens for a rolled-back
                // approval. The mandator is set before the mail context is built.
                _itemActionExecutingUser.ActionMandator(BookingContext.MandatorId);

                IItemActionContext itemActionContext = new ItemActionContext(BookingContext);

                IMailSender userMailSender =
                    _itemActionMailManager.GetMailSender("Learner.EduCatalog.Main.Admin.Command.APPROVE", itemActionContext);

                var mailRecipient = BookingContext.MailRecipient;
                // Without a mail recipient, no mail is sent and the approval still counts as a
                // success.
                if (mailRecipient != null)
                {
                    userMailSender.SendEmail(mailRecipient, userId: mailRecipient.UserId);
                }
            }

            // Success reflects only the database steps; mail sending does not affect the result.
            return !success ?
                Result.Fail<ItemBookingActionResult>("Failed to execute item booking approve action.") :
                Result.Ok(new ItemBookingActionResult());
        }
        #endregion
    }
}
