/*
 * Books a learner into a whole curriculum module in one step: every training of the module must be
 * present in the context, each must be already booked by the learner or self-bookable, and they
 * must run in date order. Execute checks CanExecute again, then inside one TransactionScope
 * cancels the learner's other active bookings on the same training titles and self-books each
 * training that is still bookable. It then creates the direct module assignment and its request
 * and status records through the registrar. The scope is completed only when every step succeeded.
 * Learner and admin mails are sent after the scope ends and cannot turn a success into a failure.
 */
using Veldabex.Core;
using Veldabex.BizObjects.ItemBooking.Context;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.BizObjects.Mail;
using System;
using System.Linq;
using System.Reflection;
using System.Transactions;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using log4net;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.ItemBooking.Actions
{
    public class CurriculumBookingDirectAction : ItemBookingActionBase
    {
        /// <summary>
        /// Builds the senders for the learner and admin mails that go out after a successful
        /// booking.
        /// </summary>
        private readonly IMailSenderFactory<IModuleNotificationContext> _itemActionMailManager;

        public CurriculumBookingDirectAction(IExtendedCurriculumBookingContext bookingContext, IItemBookingActionRegistrar registrar) : base(bookingContext, registrar)
        {
            _itemActionMailManager = new ModuleMailFactory();
        }

        public override BOUserItemBookings.ActionType ActionType
        {
            get { return BOUserItemBookings.ActionType.CURRICULUM_BOOKING; }
        }

        public override Boolean CanExecute
        {
            get
            {
                // booking
                var result = true;

                // curriculum booking shall be aborted, if the table does not contain all courses of the curriculum
                var curriculum = new BOExtendedCurriculum();
                // If the module has four course tabs but the context holds three training
                // contexts, CanExecute is false before any training is looked at.
                var trainingTitleTabsForXtcModule = curriculum.GetTrainingTitleTabsForXtcModule(BookingContext.ItemId);
                if (trainingTitleTabsForXtcModule.Count != ((CurriculumBookingContext)BookingContext).TrainingContexts.Count())
                {
                    return false;
                }

                // booking actions
                var previousEndDate = DateTime.Now;
                foreach (var trainingContext in ((CurriculumBookingContext)BookingContext).TrainingContexts)
                {
                    var userBookAction = trainingContext.TrainingActionByActionType(BOTrainingAction.ActionType.USER_SELF_BOOKING);

                    // A training passes if exactly one of its selected users is this learner with
                    // status S30_BOOKED, or otherwise if the self-booking action exists and can
                    // execute. Results are combined with &=, so the loop goes through all
                    // trainings even after one fails.
                    result &= (trainingContext.SelectedUsers.Where(u => u.BookingStatus == BOTraining.BookingStatus.S30_BOOKED && u.UserId == BookingContext.UserId).Count() == 1) || (userBookAction != null && userBookAction.CanExecute);
                    result &= trainingContext.TrainingData.StartDate.HasValue && trainingContext.TrainingData.StartDate.Value > previousEndDate;
                    // Without an end date the previous boundary is kept. If A ends at 10:00, B
                    // starts at 12:00 with no end, and C starts at 11:00, then C is compared with
                    // 10:00 and passes.
                    if (trainingContext.TrainingData.EndDate.HasValue)
                    {
                        previousEndDate = trainingContext.TrainingData.EndDate.Value;
                    }
                }
                return result;
            }
        }

        public override Result<ItemBookingActionResult> Execute()
        {
            // CanExecute reads live booking state, so it is evaluated again here. A false result
            // is logged and returned before any data is changed.
            var result = CanExecute;
            if (!result)
            {
                _log.ErrorFormat("Curriculum modul booking failed for user={0}, modul={1}", BookingContext.UserId, BookingContext.ItemId);
                return Result.Fail<ItemBookingActionResult>("Failed to execute curriculum booking - preconditios not fulfilled.");
            }

            if (result)
            {
                // All cancellations, bookings and registrations below share this ambient
                // transaction. Returning from inside the using block disposes the scope without
                // Complete, which rolls back the work enlisted in it.
                using (TransactionScope transaction = new TransactionScope())
                {
                    foreach (var trainingContext in ((CurriculumBookingContext)BookingContext).TrainingContexts)
                    {
                        // The flag is set on each training context before any of its actions run.
                        // The curriculum mails are sent once, at the end of Execute.
                        trainingContext.SkipNotification = true;

                        // check xt-c feature extended: direct cancelling existing booking within the same training title
                        if (BOTraining.IsUserBookedOnTrainingTitle(BookingContext.MandatorId, trainingContext.TrainingData.TrainingTitleId, BookingContext.UserId))
                        {
                            var ctsResult = BOTraining.GetUserTrainingStatusesInTheFuture(BookingContext.UserId);
                            if (ctsResult.Failure)
                            {
                                return Result.Fail<ItemBookingActionResult>("Can not cancel booking of other training from the same training title.");
                            }

                            // Kept for cancellation are statuses on the same title but for a
                            // different training, skipping rows that are only bookable (S20) or
                            // already cancelled (S60). The training being booked is never in this
                            // list.
                            var trainingsToDelete = ctsResult.Value
                                .Where(s =>
                                    s.TrainingTitle_id == trainingContext.TrainingData.TrainingTitleId
                                    && s.Training_id != trainingContext.ItemId
                                    && (s.StatusCode != BOTraining.BookingStatus.S20_BOOKABLE.ToString() && s.StatusCode != BOTraining.BookingStatus.S60_CANCELLED.ToString())
                                ).ToList();

                            // The learner is loaded only when there is something to cancel. The
                            // cancel contexts below then run with the learner as executing user
                            // and use the learner's mandator settings.
                            AppUser executingUser = trainingsToDelete.Any() ? AppUser.Get(BookingContext.UserId) : null;

                            foreach (var trainingToDelete in trainingsToDelete)
                            {
                                // The learner's user row for the training to cancel is fetched in
                                // validation form. If that fetch fails, the whole curriculum
                                // booking is aborted.
                                var cuuResultToCancel = BOTraining.GetUsersForTrainingForValidation(trainingToDelete.Training_id, new System.Collections.Generic.List<int> { BookingContext.UserId }, executingUser.Mandator.TrainingsMultiMandator);

                                if (cuuResultToCancel.Success)
                                {
                                    // The training's basic row supplies the title, dates, buffers,
                                    // location, title id and organizer id for the cancel action's
                                    // context data.
                                    var trainingBasicTable = BOTraining.GetTrainingBasic(executingUser.MandantId, trainingToDelete.Training_id);

                                    var cancelTrainingActionContextData = new TrainingActionContextData
                                    {
                                        Title = trainingBasicTable["title"].ToString(),
                                        StartDate = CommonHelper.GetDate(trainingBasicTable["startDate"]),
                                        EndDate = CommonHelper.GetDate(trainingBasicTable["endDate"]),
                                        BufferBefore = CommonHelper.GetInt(trainingBasicTable["bufferBefore"]),
                                        BufferAfter = CommonHelper.GetInt(trainingBasicTable["bufferAfter"]),
                                        Location = trainingBasicTable["location"].ToString(),
                                        TrainingTitleId = CommonHelper.GetGuid(trainingBasicTable["trainingTitle_id"]),
                                        OrganizerId = CommonHelper.GetGuid(trainingBasicTable["organizer_id"])
                                    };

                                    var actionContextToCancel = new TrainingActionContext(
                                        trainingToDelete.Training_id,
                                        TrainingActionHelper.ConvertToDataTable(cuuResultToCancel.Value),
                                        executingUser.UserId,
                                        executingUser.LogonName,
                                        executingUser.MandantId,
                                        cancelTrainingActionContextData,
                                        trainingToDelete.Training_id);

                                    // A missing cancel action counts as failure, as does a failed
                                    // Execute, and either one aborts and rolls back the booking.
                                    var cancelTrainingAction = actionContextToCancel.TrainingActionByActionType(BOTrainingAction.ActionType.USER_CANCEL_SELF_BOOKING);
                                    result &= cancelTrainingAction != null && cancelTrainingAction.Execute().Success;

                                    if (!result)
                                    {
                                        _log.ErrorFormat("Extended curriculum booking failed because cancelling previously booked training failed for user={0}, training={1}, status={2}", BookingContext.UserId, trainingToDelete.Training_id, trainingToDelete.StatusCode);
                                        return Result.Fail<ItemBookingActionResult>("Failed to execute curriculum booking - failing to cancel existing training booking.");
                                    }
                                }
                                else
                                {
                                    _log.ErrorFormat("Abort xt-c booking because getting user status for cancelling previously booked training event failed for user={0}, training={1}, status={2}", BookingContext.UserId, trainingToDelete.Training_id, trainingToDelete.StatusCode);
                                    return Result.Fail<ItemBookingActionResult>("Failed to execute curriculum booking - failing to cancel existing training booking.");
                                }
                            }
                        }

                        // check if user has to be booked
                        if (trainingContext.SelectedUsers.Any(u => u.BookingStatus == BOTraining.BookingStatus.S20_BOOKABLE && u.UserId == BookingContext.UserId))
                        {
                            // Reached only for a learner with status S20_BOOKABLE on this
                            // training; an entry already at S30_BOOKED passed CanExecute and needs
                            // no new booking. A missing action or a failed Execute aborts the
                            // curriculum booking.
                            var bookAction = trainingContext.TrainingActionByActionType(BOTrainingAction.ActionType.USER_SELF_BOOKING);
                            result &= bookAction != null && bookAction.Execute().Success;
                            if (!result)
                            {
                                _log.ErrorFormat("Training booking failed for user={0}, training={1}", BookingContext.UserId, trainingContext.TrainingId);
                                return Result.Fail<ItemBookingActionResult>("Failed to execute curriculum booking - failing to book training.");
                            }
                        }
                    }

                    // create direct assignment
                    result &= BOUserItemAssignment.CreateDirectAssignment(BookingContext.UserId, BookingContext.ItemId);

                    // register user request
                    result &= Registrar.RegisterUserItemRequest(BookingContext, BookingState.Direct, BookingContext.UserId);

                    // register booking status
                    result &= Registrar.RegisterUserItemBookingStatus(BookingContext, BookingState.Direct,
                        BookingContext.UserId);

                    // The three module-level steps above do not return early; their results are
                    // folded into result. Only if all of them succeeded is the scope completed;
                    // otherwise it is disposed uncompleted and the method returns failure below.
                    if (result)
                    {
                        transaction.Complete();
                    }
                }
            }

            // mail to learner and admin
            if (result)
            {
                // Mail errors are only caught and logged, so the booking, already committed by
                // this point, still reports success.
                try
                {
                    // user
                    var user = BOUser.SelectByID(BookingContext.UserId);
                    var mandator = BOMandator.GetMandator(user.GetColumnValue<Guid>("mandator_id"));

                    // The module title and availability dates come from the module row and are
                    // passed as strings into the notification context.
                    var dr = BOModules.Instance.GetModule(BookingContext.ItemId.ToString());
                    var titleForLearners = dr.GetColumnValue<string>("titleForLearners");
                    var startDate = dr["availableFrom"].ToString();
                    var endDate = dr["availableTo"].ToString();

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

                    // Both senders share one context, and each template is chosen by its key: the
                    // learner command one and the admin notify one.
                    var userActionMailManager = _itemActionMailManager.GetMailSender("Learner.Curriculum.User.Command.BOOK", bookingContext);
                    var adminCurriculumActionMailManager = _itemActionMailManager.GetMailSender("Learner.Curriculum.Admin.Notify.BOOK", bookingContext);
                    var actionRecipient = BookingContext.MailRecipient;

                    // Mails are sent only when the booking context carries a recipient. Both the
                    // learner and the admin template go to that same recipient and user id.
                    if (actionRecipient != null)
                    {
                        userActionMailManager.SendEmail(actionRecipient, null, actionRecipient.UserId);
                        adminCurriculumActionMailManager.SendEmail(actionRecipient, null, actionRecipient.UserId);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Error occured while trying to send an email to learner in CurriculumBookingDirectAction class.\n" + ex.Message);
                }
            }

            // Result can be false here only when a module-level step failed, because earlier
            // failures have already returned.
            if (!result)
            {
                return Result.Fail<ItemBookingActionResult>("Failed to execute curriculum booking direct action.");
            }

            return Result.Ok(new ItemBookingActionResult());
        }

        /// <summary>
        /// One logger shared by all instances, named after this class.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
