/*
 * Records a user's request to book an item, then mails the user a confirmation. Execute first
 * checks that the context's current state allows a new request. It then writes the request and the
 * booking status, both in state Request, inside one TransactionScope, and completes the scope only
 * when both writes succeed. The mail is sent only after that point, and a mail failure is logged
 * without changing the result.
 */
using System;
using System.Transactions;
using log4net;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.Core;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.ItemBooking.Actions
{
    /// <summary>
    /// A user asks to book an item that needs approval: the request and the booking status are
    /// recorded as requested, then the user is told the request was received.
    /// </summary>
    public class ItemBookingRequestAction : ItemBookingActionBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ItemBookingRequestAction));

        /// <summary>
        /// Chooses between the training mail and the general catalogue mail in Execute.
        /// </summary>
        private readonly ItemType _itemType;
        private readonly IMailSenderFactory<IItemActionContext> _itemActionMailManager = new ItemMailFactory();
        private readonly IMailSenderFactory<ITrainingActionContext> _trainingMailSenderFactory = new TrainingMailFactory();

        public ItemBookingRequestAction(IItemBookingContext bookingContext, IItemBookingActionRegistrar registrar, ItemType itemType)
            : base(bookingContext, registrar)
        {
            _itemType = itemType;
        }

        public override BOUserItemBookings.ActionType ActionType => BOUserItemBookings.ActionType.REQUEST;

        /// <summary>
        /// A request can be made while the user has no open request or booking of the item.
        /// </summary>
        public override bool CanExecute => BookingContext.State == BookingState.Undefined
                                           || BookingContext.State == BookingState.Denied
                                           || BookingContext.State == BookingState.Removed
                                           || BookingContext.State == BookingState.Expired
                                           || BookingContext.State == BookingState.DirectCancelled;

        public override Result<ItemBookingActionResult> Execute()
        {
            if (!CanExecute)
            {
                // Returns without touching the database when the state does not allow a new
                // request.
                return Result.Fail<ItemBookingActionResult>("Action cannot currently be executed: CanExecute == false");
            }

            bool success;
            // Leaving the using block without calling Complete does not commit the ambient
            // transaction, so one failed write leaves the other uncommitted as well.
            using (TransactionScope trans = new TransactionScope())
            {
                // The && short-circuits, so when the request write fails, the booking status is
                // not written at all.
                success = Registrar.RegisterUserItemRequest(BookingContext, BookingState.Request, BookingContext.ExecutingUserId)
                          && Registrar.RegisterUserItemBookingStatus(BookingContext, BookingState.Request, BookingContext.ExecutingUserId);
                if (success)
                {
                    trans.Complete();
                }
            }

            if (!success)
            {
                return Result.Fail<ItemBookingActionResult>("Failed to execute item booking request action.");
            }

            // Without a recipient no mail is sent, but the request still counts as executed.
            var mailRecipient = BookingContext.MailRecipient;
            if (mailRecipient != null)
            {
                try
                {
                    // A training item gets the training mail only when the context also carries
                    // training data as an ITrainingActionContext, as TrainingItemBookingContext
                    // does. Every other case gets the catalogue mail built from the booking
                    // context.
                    IMailSender userMailSender = _itemType == ItemType.Training && BookingContext is ITrainingActionContext trainingActionContext
                        ? _trainingMailSenderFactory.GetMailSender("Learner.Trainings.Main.User.Command.REQUEST", trainingActionContext)
                        : _itemActionMailManager.GetMailSender("Learner.EducationCatalog.Main.User.Command.REQUEST", new ItemActionContext(BookingContext));
                    userMailSender.SendEmail(mailRecipient, userId: mailRecipient.UserId);
                }
                catch (Exception e)
                {
                    // The request is already committed at this point, so a mail failure is only
                    // logged and the action still returns success.
                    log.Error($"Could not send the booking request mail for item {BookingContext.ItemId} to user {BookingContext.UserId}", e);
                }
            }

            return Result.Ok(new ItemBookingActionResult());
        }
    }
}
