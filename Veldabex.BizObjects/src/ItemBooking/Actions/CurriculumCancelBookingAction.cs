/*
 * Cancels each course booking of a curriculum, resets each course's cancel status, then removes
 * the curriculum assignment and records the request and booking status, all inside one
 * transaction. Execute evaluates CanExecute again before it changes anything. Both members cast
 * the context to CurriculumBookingContext, so any other context type throws InvalidCastException
 * on first use. Mails go out only after the transaction has committed. A mail error is logged and
 * does not change the returned result.
 */
using Veldabex.Core;
using Veldabex.BizObjects.ItemBooking.Context;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.BizObjects.Mail;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Transactions;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using log4net;

namespace Veldabex.BizObjects.ItemBooking.Actions
{
    /// <summary>
    /// Cancels a learner's direct curriculum booking: every course booking, the assignment and the
    /// curriculum status, then mails learner and admin.
    /// </summary>
    public class CurriculumCancelBookingAction : ItemBookingActionBase
    {
        /// <summary>
        /// Turns the executing user's logon into the user id under which the request and the
        /// booking status are registered.
        /// </summary>
        private readonly IActionExecutingUser _executingUser;
        private readonly IMailSenderFactory<IModuleNotificationContext> _itemActionMailManager;

        /// <summary>
        /// The parameter is typed as IItemBookingContext, but CanExecute and Execute need a
        /// CurriculumBookingContext at run time.
        /// </summary>
        public CurriculumCancelBookingAction(IItemBookingContext bookingContext, IItemBookingActionRegistrar registrar) : base(bookingContext, registrar)
        {
            _executingUser = new ActionExecutingUser();
            _itemActionMailManager = new ModuleMailFactory();
        }

        public override BOUserItemBookings.ActionType ActionType
        {
            get { return BOUserItemBookings.ActionType.CURRICULUM_CANCEL_BOOKING; }
        }

        public override Boolean CanExecute
        {
            get
            {
                // Only direct bookings can be cancelled this way, and every course must allow
                // self-cancel.
                var result = BookingContext.State == BookingState.Direct;
                // With no training contexts, the result depends only on the state check. Example:
                // state Direct, three courses, and the second has no self-cancel action, so result
                // becomes false and stays false for the third.
                foreach (var trainingContext in ((CurriculumBookingContext)BookingContext).TrainingContexts)
                {
                    var cancelTrainingAction = trainingContext.TrainingActionByActionType(BOTrainingAction.ActionType.USER_CANCEL_SELF_BOOKING);
                    // A single course that cannot be cancelled blocks the whole curriculum cancel.
                    result = result && cancelTrainingAction != null && cancelTrainingAction.CanExecute;
                }

                return result;
            }
        }

        public override Result<ItemBookingActionResult> Execute()
        {
            // Each course's cancel action is looked up and checked again here, so state that
            // changed since a caller's earlier check is caught before the transaction opens.
            var result = CanExecute;
            if (!result)
            {
                _log.ErrorFormat("Curriculum modul cancel booking failed for user={0}, modul={1}", BookingContext.UserId, BookingContext.ItemId);
                return Result.Fail<ItemBookingActionResult>("Failed to execute curriculum cancel booking - preconditios not fulfilled.");
            }

            if (result)
            {
                // Every return inside this block leaves without Complete. The scope is then
                // disposed without committing, and the course cancellations already made are
                // undone.
                using (TransactionScope transaction = new TransactionScope())
                {
                    foreach (var trainingContext in ((CurriculumBookingContext)BookingContext).TrainingContexts)
                    {
                        // the direct cancel action shall only affect the user of the booking and not the entire training
                        // group, so the cancel action is transformed into a user cancel action
                        trainingContext.SkipNotification = true;
                        var cancelTrainingAction = trainingContext.TrainingActionByActionType(BOTrainingAction.ActionType.USER_CANCEL_SELF_BOOKING);
                        // Every failure returns at once, so result is true at the start of each
                        // pass. The &= therefore only records this course's outcome.
                        result &= cancelTrainingAction != null && cancelTrainingAction.Execute().Success;
                        if (!result)
                        {
                            _log.ErrorFormat("Training cancel failed for user={0}, training={1}", BookingContext.UserId, trainingContext.TrainingId);
                            return Result.Fail<ItemBookingActionResult>("Failed to execute curriculum cancel booking - failing to cancel training booking.");
                        }

                        // training wait list - reset cancelstatus if necessary
                        var cuuResult = BOTraining.GetUsersForTrainingForValidation(trainingContext.ItemId, new List<int>() { trainingContext.ExecutingUserId }, false);
                        // Starts as an empty table. If reading the executing user's status on this
                        // training fails, the reset context below is built with no user rows and
                        // is not skipped.
                        var cuuTable = TrainingActionHelper.ConvertToDataTable(new List<TrainingActionUserStatus>());
                        if (cuuResult.Success)
                        {
                            cuuTable = TrainingActionHelper.ConvertToDataTable(cuuResult.Value);
                        }
                        // A new context is built from the current user rows, with the same
                        // training data and executing user. The reset action is taken from this
                        // context, not from the one the cancel ran on.
                        var userUpdateTrainingActionContext = new TrainingActionContext(trainingContext.ItemId, 
                            cuuTable,
                            trainingContext.ExecutingUserId, 
                            trainingContext.ExecutingUserLogon,
                            trainingContext.MandatorId,
                            trainingContext.TrainingData,
                            trainingContext.TrainingId);

                        // Resets the cancel status on this training so the user may book it again.
                        // A failure rolls back the whole cancel.
                        var resetBookingStatusAction = userUpdateTrainingActionContext.TrainingActionByActionType(BOTrainingAction.ActionType.USER_RESET_CANCEL_STATUS);
                        // A missing reset action counts as a failure, the same as a failed
                        // Execute.
                        result &= resetBookingStatusAction != null && resetBookingStatusAction.Execute().Success;
                        if (!result)
                        {
                            _log.ErrorFormat("Training reset cancel status failed for user={0}, training={1}", BookingContext.UserId, trainingContext.TrainingId);
                            return Result.Fail<ItemBookingActionResult>("Failed to execute curriculum cancel booking - failing to reset cancel status.");
                        }                 
                    }

                    // cancel modul booking
                    result &= BOUserItemAssignment.DeleteDirectAssignment(BookingContext.UserId, BookingContext.ItemId);

                    // Requests and status are recorded under the executing user's id, which may
                    // differ from the learner's.
                    var executingUserId = _executingUser.UserId(BookingContext.ExecutingUserLogon);
                    // This &= follows the assignment delete. A failed delete therefore already
                    // makes result false, even though the request registration is still attempted.
                    result &= Registrar.RegisterUserItemRequest(BookingContext, BookingState.DirectCancelled, executingUserId);
                    // The booking status is registered only if the assignment delete and request
                    // registration succeeded.
                    if (result)
                    {
                        // Because of the guard above, a false result at this point means either
                        // the delete, the request registration or this status registration failed.
                        result &= Registrar.RegisterUserItemBookingStatus(BookingContext, BookingState.DirectCancelled, executingUserId);
                    }

                    // Returning here without Complete rolls back every course cancellation done
                    // above.
                    if (!result)
                    {
                        _log.ErrorFormat("Curriculum modul cancel booking failed for user={0}, modul={1}", BookingContext.UserId, BookingContext.ItemId);
                        return Result.Fail<ItemBookingActionResult>("Failed to execute curriculum cancel booking - failing to cancel modul booking.");
                    }

                    if (result)
                    {
                        // Only here are the cancellations, the assignment delete and both
                        // registrations committed together.
                        transaction.Complete();
                    }
                }

                // mail to learner and admin
                if (result)
                {
                    // The transaction is already committed at this point. An exception while
                    // building or sending mail is caught and logged, and the cancellation stands.
                    try
                    {
                        // user
                        var user = BOUser.SelectByID(BookingContext.UserId);
                        var mandator = BOMandator.GetMandator(user.GetColumnValue<Guid>("mandator_id"));

                        var dr = BOModules.Instance.GetModule(BookingContext.ItemId.ToString());
                        var titleForLearners = dr.GetColumnValue<string>("titleForLearners");
                        var startDate = dr["availableFrom"].ToString();
                        var endDate = dr["availableTo"].ToString();

                        // A null first name or email becomes an empty string. The module's
                        // availableFrom and availableTo values are passed as their string form.
                        var bookingContext = new ModuleNotificationContext(titleForLearners, startDate, endDate, BookingContext.ItemId,
                         new AffectedUser(Convert.ToInt32(user["user_id"]),
                                                    user["descUserCn"].ToString(),
                                                    user["lastname"].ToString(),
                                                    user["firstname"] != DBNull.Value ? user["firstname"].ToString() : "",
                                                    Convert.ToInt32(user["Language_ID"]),
                                                    user["email"] != DBNull.Value ? user["email"].ToString() : "",
                                                    null,
                                                    Gender.None),
                                                BookingContext.MandatorId);

                        var userActionMailManager = _itemActionMailManager.GetMailSender("Learner.Curriculum.User.Command.CANCEL", bookingContext);
                        // This template key is spelled differently from the learner key above; it
                        // is used as it stands.
                        var adminCurriculumActionMailManager = _itemActionMailManager.GetMailSender("Leaner.Curriculum.Admin.Notify.CANCEL", bookingContext);
                        var actionRecipient = BookingContext.MailRecipient;

                        // When the context has no mail recipient, neither mail is sent. When it
                        // has one, the learner template and the admin template both go to that
                        // same recipient.
                        if (actionRecipient != null)
                        {
                            userActionMailManager.SendEmail(actionRecipient, null, actionRecipient.UserId);
                            adminCurriculumActionMailManager.SendEmail(actionRecipient, null, actionRecipient.UserId);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Error occured while trying to send an email to learner/admin in CurriculumCancelBookingAction class.\n" + ex.Message);
                    }
                }
            }

            if (!result)
            {
                return Result.Fail<ItemBookingActionResult>("Failed to execute curriculum cancel booking action.");
            }

            // On success the caller gets an empty ItemBookingActionResult. Details of the
            // cancellation are only in the database and the mails.
            return Result.Ok(new ItemBookingActionResult());
        }

        /// <summary>
        /// The logger is named after the declaring type, so the error lines above can be filtered
        /// by this class.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
