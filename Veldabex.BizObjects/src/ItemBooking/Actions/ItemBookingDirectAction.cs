/*
 * Assigns an item to the learner directly, without any request state check. Execute creates the
 * assignment first, then sends a user mail and an admin mail to the context's mail recipient, and
 * then records the request and booking status as approved with the learner as the acting user.
 * Mail errors are caught so that the registration still runs. None of these steps share a
 * transaction.
 */
using System;
using Veldabex.Core;
using Veldabex.DataAccess;
using Veldabex.BizObjects.Mail;
using log4net;
using System.Reflection;

namespace Veldabex.BizObjects.ItemBooking.Actions
{
    public class ItemBookingDirectAction : ItemBookingActionBase
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IMailSenderFactory<IItemActionContext> _itemActionMailManager;

        public ItemBookingDirectAction(IItemBookingContext bookingContext, IItemBookingActionRegistrar registrar)
            : base(bookingContext, registrar)
        {
            _itemActionMailManager = new ItemMailFactory();
        }

        /// <summary>
        /// Gets the type of the action.
        /// </summary>
        public override BOUserItemBookings.ActionType ActionType
        {
            get { return BOUserItemBookings.ActionType.DIRECT_ASSIGNMENT; }
        }

        /// <summary>
        /// Gets a value indicating whether this action can be executed.
        /// </summary>
        public override bool CanExecute
        {
            get
            {
                // Always true, so a direct assignment is never blocked by the booking state.
                return true;
            }
        }

        /// <summary>
        /// Executes this booking action.
        /// </summary>
        public override Result<ItemBookingActionResult> Execute()
        {
            // The assignment is created first and outside any transaction; if it fails, nothing
            // else runs.
            bool success = BOUserItemAssignment.CreateDirectAssignment(BookingContext.UserId, BookingContext.ItemId);

            if (success)
            {
                // Covers the user lookup, both mails and the registration; an exception anywhere
                // here is logged, and the method still returns Ok because success stays true.
                try
                {
                    // get the user its mandator info
                    var userId = BOUser.SelectByID(BookingContext.UserId);
                    Guid mandatorId = DbUtil.GetColumnValue(userId, "mandator_id", Guid.Empty);
                    var mandator = BOMandator.GetMandator(mandatorId);

                    IItemActionContext itemActionContext = new ItemActionContext(BookingContext);

                    // Both senders use the same context but different templates, one for the
                    // learner and one for the admin.
                    IMailSender userMailSender =
                        _itemActionMailManager.GetMailSender("Learner.EduCatalog.Main.User.Command.BOOK", itemActionContext);

                    IMailSender itemActionMailSender =
                        _itemActionMailManager.GetMailSender("Learner.EduCatalog.Main.Admin.Command.BOOK", itemActionContext);

                    var mailRecipient = BookingContext.MailRecipient;
                    if (mailRecipient != null)
                    {
                        // A separate catch for mail errors means a failed mail never prevents the
                        // booking history from being saved below.
                        try
                        {
                            // send aktion mail to user
                            userMailSender.SendEmail(mailRecipient, userId: mailRecipient.UserId);

                            // send aktion mail to admin
                            itemActionMailSender.SendEmail(mailRecipient, userId: mailRecipient.UserId);
                        }
                        catch (Exception mailEx)
                        {
                            _log.Error($"Error occured while trying to send an email to learner in ItemBookingDirectAction class.\n{mailEx.Message}");
                        }
                    }


                    //save this booking action, even if sending the mails failed.
                    bool registered = Registrar.RegisterUserItemRequest(BookingContext, BookingState.Approved, BookingContext.UserId);
                    // The compound &= still evaluates the status registration even when the
                    // request registration returned false.
                    registered &= Registrar.RegisterUserItemBookingStatus(BookingContext, BookingState.Approved, BookingContext.UserId);
                    // The direct assignment created above is not undone when the history
                    // registration fails.
                    if (!registered)
                    {
                        return Result.Fail<ItemBookingActionResult>("Can not execute booking action history.");
                    }
                }
                catch (Exception e)
                {
                    _log.Error($"Error occured while trying to send an email to learner in ItemBookingDirectAction class.\n{e.Message}");
                }
            }

            // Only a failed CreateDirectAssignment reaches this failure; later errors were either
            // returned above or swallowed by the catch.
            if (!success)
            {
                return Result.Fail<ItemBookingActionResult>("Failed to execute item booking direct action.");
            }

            return Result.Ok(new ItemBookingActionResult());
        }
    }
}
