/*
 * Re-books a learner into every training of a curriculum in one step. CanExecute walks the
 * curriculum's training contexts in order. Each training must be already booked or self-bookable,
 * a training without a self-booking action must have a status date on or after the booking date,
 * and a self-bookable training must start after the previous training's end. Execute checks this
 * again. Then, inside one transaction scope, it cancels the learner's other future bookings on
 * each training's title and self-books every training where the learner is still bookable. Any
 * failure returns before the scope is completed, so all changes are discarded together.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;
using WELRODOR.Utils;
using Veldabex.BizObjects.ItemBooking.Context;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.BizObjects.TrainingActions.Actions;
using Veldabex.BizObjects.WaitingListAdvancement;
using Veldabex.Core;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.ItemBooking.Actions
{
    [Serializable]
    public class CurriculumRestartBookingAction : CurriculumBookingDirectAction
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(CurriculumRestartBookingAction));
        private readonly IMailSenderFactory<IModuleNotificationContext> _itemActionMailManager;

        /// <summary>
        /// Books a learner into a curriculum again, cancelling other bookings of the same training titles.
        /// </summary>
        /// <param name="bookingContext"><see cref="IExtendedCurriculumBookingContext">IExtendedCurriculumBookingContext</see> instance</param>
        /// <param name="registrar"><see cref="IItemBookingActionRegistrar"/> interface</param>
        public CurriculumRestartBookingAction(IExtendedCurriculumBookingContext bookingContext, IItemBookingActionRegistrar registrar) : base(bookingContext, registrar)
        {
            _itemActionMailManager = new ModuleMailFactory();
        }

        public override BOUserItemBookings.ActionType ActionType
        {
            get { return BOUserItemBookings.ActionType.CURRICULUM_RESTART_BOOKING; }
        }

        public override bool CanExecute
        {
            get
            {
                // This only tests preconditions. Possible concurrency issues that
                // might arise will result in failure to register item in user basket due to
                // check of item availability in store procedure.
                var startDate = BookingContext is IExtendedCurriculumBookingContext ec ? ec.BookingDate : null;

                // Without a booking date the action is refused before any training is examined; a
                // booking context that is not an IExtendedCurriculumBookingContext also yields
                // null here.
                if (startDate == null)
                {
                    return false;
                }

                // Running AND over all trainings: once a training fails, the flag stays false, but
                // the loop still runs to the end.
                var tixBooked = true;

                var extendedCurr = new BOExtendedCurriculum() { };

                // Running boundary that starts at the current time and moves to each training's
                // end date as the loop passes it. A self-bookable training must start after the
                // end of the last earlier training that has an end date, or after now for the
                // first one. Example: training 1 ends at 17:00 on day 5 and training 2 starts at
                // 09:00 on day 5, so training 2 fails the check.
                var endDate = DateTime.Now;

                // Test preconditions for all trainings.
                foreach (var trainingContext in ((CurriculumBookingContext)BookingContext).TrainingContexts)
                {

                    // A null result here means the training has no self-booking action, which
                    // sends it into the status-date branch below.
                    var startFacilitatedSessionAction = trainingContext.TrainingActionByActionType(BOTrainingAction.ActionType.USER_SELF_BOOKING);

                    // Statuses in this list count as already booked; any other status, such as
                    // bookable or cancelled, does not.
                    var bookedStates = new List<BOTraining.BookingStatus>()
                    {
                        BOTraining.BookingStatus.S30_BOOKED,
                        BOTraining.BookingStatus.S50_INVITED,
                        BOTraining.BookingStatus.S55_INVITATION_ACKNOWLEDGED,
                        BOTraining.BookingStatus.S82_WAS_PRESENT,
                        BOTraining.BookingStatus.S85_PARTICIPATED_NO_POLLS,
                        BOTraining.BookingStatus.S90_PARTICIPATED,
                        BOTraining.BookingStatus.S83_CLOSED
                    };

                    // can start a future session again if already booked
                    var isUserBooked = trainingContext.SelectedUsers.Where(u => bookedStates.Contains(u.BookingStatus) && u.UserId == BookingContext.UserId).Count() == 1;

                    // The learner counts as booked only with exactly one matching entry. Two
                    // matching entries give a count of 2 and fall back to the self-booking
                    // action's own CanExecute.
                    tixBooked &= isUserBooked ||
                                (startFacilitatedSessionAction != null && startFacilitatedSessionAction.CanExecute);

                    // The status date is looked up under ExecutingUserId. A missing entry or a
                    // null date fails the training.
                    if (startFacilitatedSessionAction == null)
                    {
                        // Session this childdata isn't facilitated.
                        var finished = trainingContext.UsersStatusDate.ContainsKey(trainingContext.ExecutingUserId)
                            ? trainingContext.UsersStatusDate[trainingContext.ExecutingUserId]
                            : null;

                        // Compared by calendar day only. A status dated the same day as the
                        // booking date passes; one dated the day before fails.
                        tixBooked &= finished.HasValue && startDate.HasValue && finished.Value.Date >= startDate.Value.Date;
                    }

                    // Self-bookable trainings need a known start date strictly later than the
                    // running boundary, and a missing start date fails. Trainings without a
                    // self-booking action pass this step unconditionally.
                    tixBooked = tixBooked &&

                                        (startFacilitatedSessionAction != null ? trainingContext.TrainingData.StartDate.HasValue && trainingContext.TrainingData.StartDate.Value > endDate : true);


                    // A training without an end date leaves the previous boundary in place for the
                    // next training.
                    if (trainingContext.TrainingData.EndDate.HasValue)
                        endDate = trainingContext.TrainingData.EndDate.Value;
                }

                return tixBooked;
            }
        }

        public override Result<ItemBookingActionResult> Execute()
        {
            // Evaluated once. From here on the local flag also carries the success of every cancel
            // and booking step.
            var canExecute = CanExecute;
            if(!canExecute)
            {
                // Fails before any transaction is opened, so nothing is written.
                log.ErrorFormat("Curriculum module restart booking failed for user={0}, modul={1}",
                        BookingContext.UserId,
                        BookingContext.ItemId);
                return Result.Fail<ItemBookingActionResult>("Failed to execute curriculum booking - restart preconditios not fulfilled.");
            }

            // okay, let's book this thing for real
            if (canExecute)
            {
                // Returning from inside this block disposes the scope without Complete, so any
                // cancellations and bookings made for earlier trainings are rolled back with it.
                using (var scope = new TransactionScope())
                {
                    foreach (var trainingContext in ((CurriculumBookingContext) BookingContext).TrainingContexts)
                    {
                        // Reset on every training context before any of its actions run.
                        trainingContext.SkipNotification = false;
                        ///////////////////////////////////////////////////////////
                        // check if there's an active booking for this tix title //
                        ///////////////////////////////////////////////////////////
                        if (BOTraining.IsUserBookedOnTrainingTitle(BookingContext.MandatorId,
                            trainingContext.TrainingData.TrainingTitleId, BookingContext.UserId))
                        {
                            // Only runs when the learner already holds a booking on this
                            // training's title in the booking mandator. All of the learner's
                            // future statuses are fetched and filtered below.
                            var userStatuses =
                                BOTraining.GetUserTrainingStatusesInTheFuture(BookingContext.UserId);
                            // Failure to read the statuses aborts the whole curriculum booking and
                            // rolls back work done for earlier trainings.
                            if (userStatuses.Failure)
                            {
                                return Result.Fail<ItemBookingActionResult>(
                                    "Cannot cancel booking of other training from the same training title.");
                            }

                            // Select all statuses in the future for bookable and cancelled trainings in
                            // this training title in any mandator
                            var sessionStatusesToCancel = userStatuses.Value
                                .Where(s => s.TrainingTitle_id == trainingContext.TrainingData.TrainingTitleId &&
                                            s.Training_id != trainingContext.ItemId &&
                                            s.StatusCode != BOTraining.BookingStatus.S20_BOOKABLE.ToString() &&
                                            s.StatusCode != BOTraining.BookingStatus.S60_CANCELLED.ToString())
                                .ToList();

                            // The cancel list keeps only other trainings of the same title whose
                            // status, compared as the enum name string, is neither S20_BOOKABLE
                            // nor S60_CANCELLED. The user is loaded only when that list is
                            // non-empty; an empty list skips the loop, so the null branch is never
                            // dereferenced.
                            AppUser executingUser = sessionStatusesToCancel.Any()
                                ? AppUser.Get(BookingContext.UserId, false)
                                : null;

                            foreach (var status in sessionStatusesToCancel)
                            {
                                // Validation rows for the learner on the other training. The
                                // lookup spans mandators when the user's mandator enables
                                // multi-mandator trainings.
                                var userResult = BOTraining.GetUsersForTrainingForValidation(status.Training_id, new List<int>() {BookingContext.UserId}, executingUser.Mandator.TrainingsMultiMandator);
                                if (userResult.Success)
                                {

                                    // The basic training row supplies the title, dates, buffers,
                                    // location, title id and organizer id for the cancel action's
                                    // context data.
                                    var trainingData = BOTraining.GetTrainingBasic(executingUser.MandantId,
                                        status.Training_id);

                                    var tixActionContextData = new TrainingActionContextData()
                                    {
                                        Title = trainingData["title"].ToString(),
                                        StartDate = CommonHelper.GetDate(trainingData["startDate"]),
                                        EndDate = CommonHelper.GetDate(trainingData["endDate"]),
                                        BufferBefore = CommonHelper.GetInt(trainingData["bufferBefore"]),
                                        BufferAfter = CommonHelper.GetInt(trainingData["bufferAfter"]),
                                        Location = trainingData["location"].ToString(),
                                        TrainingTitleId = CommonHelper.GetGuid(trainingData["trainingTitle_id"]),
                                        OrganizerId = CommonHelper.GetGuid(trainingData["organizer_id"])
                                    };

                                    // Builds a context for the other training from the learner's
                                    // status rows, with the loaded user as the executing user.
                                    var tixContext = new TrainingActionContext(status.Training_id, TrainingActionHelper.ConvertToDataTable<TrainingActionUserStatus>(userResult.Value), executingUser.UserId,
                                        executingUser.LogonName, executingUser.MandantId, tixActionContextData, status.Training_id);

                                    var cancelSelfBooking = tixContext.TrainingActionByActionType(BOTrainingAction.ActionType.USER_CANCEL_SELF_BOOKING);

                                    // A missing cancel action counts as a failure, just like a
                                    // failed Execute. Either one stops the whole booking.
                                    canExecute &= cancelSelfBooking != null && cancelSelfBooking.Execute().Success;

                                    if (!canExecute)
                                    {
                                        log.ErrorFormat("Extended curriculum booking failed because cancelling previously booked training failed for user={0}, training={1}, status={2}",
                                            BookingContext.UserId,
                                            status.Training_id,
                                            status.StatusCode);
                                        return Result.Fail<ItemBookingActionResult>(
                                            "Failed to execute curriculum booking - failing to cancel existing training booking.");
                                    }
                                }
                                else
                                {
                                    // Without the learner's status rows the other training cannot
                                    // be cancelled, so the booking is aborted rather than
                                    // continued with a duplicate title booking.
                                    log.ErrorFormat("Abort xt-c booking because getting user status for cancelling previously booked training event failed for user={0}, training={1}, status={2}",
                                        BookingContext.UserId,
                                        status.Training_id,
                                        status.StatusCode);
                                    return Result.Fail<ItemBookingActionResult>(
                                        "Failed to execute curriculum booking - failing to cancel existing training booking.");
                                }
                            }
                        }

                        //////////////////////////////////
                        // book the complete training //
                        //////////////////////////////////
                        if (trainingContext.SelectedUsers.Any(u =>
                            u.BookingStatus == BOTraining.BookingStatus.S20_BOOKABLE &&
                            u.UserId == BookingContext.UserId))
                        {
                            // Only trainings where the learner is still S20_BOOKABLE are booked.
                            // Trainings already in one of the booked states accepted by CanExecute
                            // are left unchanged.
                            var startFacilitatedSessionAction =
                                trainingContext.TrainingActionByActionType(
                                    BOTrainingAction.ActionType.USER_SELF_BOOKING);
                            // As with cancelling, a missing self-booking action counts as a failed
                            // booking.
                            canExecute &= startFacilitatedSessionAction != null &&
                                         startFacilitatedSessionAction.Execute().Success;

                            if (!canExecute)
                            {
                                log.ErrorFormat("Training booking failed for user={0}, training={1}",
                                    BookingContext.UserId,
                                    trainingContext.TrainingId);
                                return Result.Fail<ItemBookingActionResult>(
                                    "Failed to execute curriculum booking - failing to book training.");
                            }
                        }
                    }

                    // Commits only when every training succeeded. Each failing path has already
                    // returned without reaching this point.
                    if (canExecute)
                    {
                        scope.Complete();
                    }
                }
            }

            // Reached after the scope is disposed; the flag stays true on every path that gets
            // here.
            if (!canExecute)
            {
                return Result.Fail<ItemBookingActionResult>(
                    "Failed to execute curriculum restart booking direct action.");
            }

            // The result carries no data; success is signalled only by Ok.
            return Result.Ok(new ItemBookingActionResult());
        }
    }
}
