/*
 * Checks, without a database, which training actions may run and why others are refused. Each test
 * fills TrainingActionContextData and pairs it with an in-memory list of selected users and their
 * status codes. It then gets an action in one of three ways: by building it directly, through the
 * context's lookup by action type, or through TrainingBookingActionFactory. Finally it asserts
 * CanExecute, DenyReason or the type of action returned. The helpers share one fixture: the same
 * training id in every context, acting user 7 with a fixed logon name, a new mandator id per
 * context, and a training starting three days from now. Actions whose constructors take only the
 * context get their executing user from small subclasses that assign TrainingActionExecutingUser.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.ItemBooking.Actions;
using Veldabex.BizObjects.ItemBooking.Context;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.BizObjects.TrainingActions.Actions;
using Veldabex.Core.Enums;
using Xunit;
using static Veldabex.BizObjects.BOTrainingAction;

namespace Veldabex.BizObjects.Tests
{
    public class TrainingActionTests
    {
        /// <summary>
        /// Created once per test run and passed to every context both as the training id and as the
        /// last constructor argument, so all actions in one run address the same training.
        /// </summary>
        private static readonly Guid TrainingId = Guid.NewGuid();

        /// <summary>The users selected on a training's user list: user id and status code.</summary>
        private static DataTable Users(params (int userId, string statusCode)[] users)
        {
            // Builds one row per tuple, in the given order; with no tuples the table is empty, as
            // in the admin-booking test.
            var table = new DataTable();
            table.Columns.Add("user_id", typeof(int));
            table.Columns.Add("statusCode", typeof(string));
            foreach (var user in users)
                table.Rows.Add(user.userId, user.statusCode);
            return table;
        }

        private static TrainingActionContext Context(TrainingActionContextData data, params (int, string)[] users)
        {
            // After the user table come the acting user's id and logon name and then the mandator
            // id, in the order ActionContext in the database tests fills them; rows for user 7 are
            // therefore the acting user's own, while 12 stands for someone else.
            return new TrainingActionContext(TrainingId, Users(users), 7, "acme\\ada", Guid.NewGuid(), data, TrainingId);
        }

        /// <summary>
        /// Starts three days from now and ends a day later; tests change the flags and StartDate
        /// they need. The dates follow DateTime.Now, so a check against today gives the same answer
        /// on every run.
        /// </summary>
        private static TrainingActionContextData Open() => new TrainingActionContextData { Title = "Balance sheets", StartDate = DateTime.Now.AddDays(3), EndDate = DateTime.Now.AddDays(4) };

        /// <summary>
        /// Wraps a test user of a new mandator holding the given functions; Admin() without
        /// arguments gives a user with none of them, which the deny cases rely on.
        /// </summary>
        private static TrainingTests.FixedExecutingUser Admin(params Function[] functions) => new TrainingTests.FixedExecutingUser(TestData.User(TestData.Mandator(), Gender.Female, functions));

        /// <summary>Sets the executing user of the actions that make their own.</summary>
        private class PutOnWaitlist : TrainingActionAdminPutUserOnWaitlist
        {
            /// <summary>
            /// The executing user is set in the constructor body, so it is in place before a test
            /// reads CanExecute or DenyReason.
            /// </summary>
            public PutOnWaitlist(TrainingActionContext context, IActionExecutingUser user) : base(context) => TrainingActionExecutingUser = user;
        }

        private class CancelMicrotraining : TrainingActionCancelMicrotrainingParticipation
        {
            public CancelMicrotraining(TrainingActionContext context, IActionExecutingUser user) : base(context) => TrainingActionExecutingUser = user;
        }

        private class ConfirmInvitation : TrainingActionUserConfirmInvitation
        {
            public ConfirmInvitation(TrainingActionContext context, IActionExecutingUser user) : base(context) => TrainingActionExecutingUser = user;
        }

        /// <summary>
        /// Each action type gets one status that lets it run and one that does not, always for the
        /// single selected user 7; WAS_PRESENT's allowed row is also the only row with a micro
        /// training.
        /// </summary>
        [Theory]
        [InlineData(ActionType.CANCEL, false, "S30_BOOKED", true)]
        [InlineData(ActionType.CANCEL, false, "S60_CANCELLED", false)]
        [InlineData(ActionType.RESET, false, "S60_CANCELLED", true)]
        [InlineData(ActionType.RESET, false, "S27_IS_WAITING", false)]
        [InlineData(ActionType.PARTICIPATED, false, "S83_CLOSED", true)]
        [InlineData(ActionType.PARTICIPATED, false, "S30_BOOKED", false)]
        [InlineData(ActionType.WAS_PRESENT, true, "S30_BOOKED", true)]
        [InlineData(ActionType.WAS_PRESENT, false, "S82_WAS_PRESENT", false)]
        [InlineData(ActionType.USER_RESET_CANCEL_STATUS, false, "S60_CANCELLED", true)]
        [InlineData(ActionType.USER_RESET_CANCEL_STATUS, false, "S30_BOOKED", false)]
        [InlineData(ActionType.USER_PARTICIPATION_TYPE_CHANGE, false, "S50_INVITED", true)]
        [InlineData(ActionType.USER_PARTICIPATION_TYPE_CHANGE, false, "S60_CANCELLED", false)]
        [InlineData(ActionType.USER_PUT_SELF_TO_WAITINGLIST, false, "S68_HAS_WAITLIST", true)]
        [InlineData(ActionType.USER_PUT_SELF_TO_WAITINGLIST, false, "S20_BOOKABLE", false)]
        [InlineData(ActionType.USER_SELF_BOOKING, false, "S20_BOOKABLE", true)]
        [InlineData(ActionType.USER_SELF_BOOKING, false, "S30_BOOKED", false)]
        public void ActionOfTheContextRunsOnlyForUsersInItsStatuses(ActionType actionType, bool microTraining, string statusCode, bool allowed)
        {
            var data = Open();
            data.IsMicroTraining = microTraining;
            // Five waiting places with two free keep USER_PUT_SELF_TO_WAITINGLIST from failing for
            // want of a place, so only the status decides.
            data.MaxWaitList = 5;
            data.TrainingFreeWaitlistSeats = 2;
            // The lookup builds the action for the type from this context; the ActionType assert
            // makes sure the right action came back before its CanExecute is judged.
            var action = Context(data, (7, statusCode)).TrainingActionByActionType(actionType);

            Assert.Equal(actionType, action.ActionType);
            Assert.Equal(allowed, action.CanExecute);
        }

        [Fact]
        public void ContextHasNoActionForATypeNoTrainingActionCarriesOut()
        {
            // NOTE has no training action, so the lookup returns null instead of an action.
            Assert.Null(Context(Open(), (7, "S20_BOOKABLE")).TrainingActionByActionType(ActionType.NOTE));
        }

        /// <summary>
        /// DenyReason is a flag set where every failing check adds its flag: the last row, closed
        /// and cancelled with a user lacking the booking function, expects all three at once.
        /// Unknown means no reason, and CanExecute is true exactly then.
        /// </summary>
        [Theory]
        [InlineData(false, false, true, TrainingActionDenyReason.Unknown)]
        [InlineData(true, false, true, TrainingActionDenyReason.ITEM_IS_CLOSED)]
        [InlineData(true, true, false, TrainingActionDenyReason.ITEM_IS_CLOSED | TrainingActionDenyReason.ITEM_IS_CANCELLED | TrainingActionDenyReason.ACTION_USER_NOT_ALLOWED)]
        public void AdminBookingIsDeniedForClosedOrCancelledTrainingsAndUsersWithoutTheBookingFunction(bool closed, bool cancelled, bool mayBook, TrainingActionDenyReason reason)
        {
            var data = Open();
            data.IsClosed = closed;
            data.IsCancelled = cancelled;
            var user = mayBook ? Admin(Function.AdminTooLTraining_Bookings) : Admin();
            // The context has no selected users, so only the training's state and the executing
            // user's functions can refuse the booking.
            var action = new TrainingActionAdminBooking(Context(data), user, new TrainingActionRegistrar(), new ItemBookingActionRegistrar(), new TrainingMailFactory());

            Assert.Equal(reason, action.DenyReason);
            Assert.Equal(reason == TrainingActionDenyReason.Unknown, action.CanExecute);
        }

        /// <summary>
        /// The user must be in S68_HAS_WAITLIST and at least one waiting place must be free; zero
        /// of five free gives NoFreeWaitListSeat even though the status fits.
        /// </summary>
        [Theory]
        [InlineData("S68_HAS_WAITLIST", 2, TrainingActionDenyReason.Unknown)]
        [InlineData("S30_BOOKED", 2, TrainingActionDenyReason.WrongBookingStatus)]
        [InlineData("S68_HAS_WAITLIST", 0, TrainingActionDenyReason.NoFreeWaitListSeat)]
        public void AdminPutsUsersOnTheWaitingListOnlyWithFreeWaitingPlaces(string statusCode, int freeWaitingPlaces, TrainingActionDenyReason reason)
        {
            var data = Open();
            data.MaxWaitList = 5;
            data.TrainingFreeWaitlistSeats = freeWaitingPlaces;
            var action = new PutOnWaitlist(Context(data, (12, statusCode)), Admin(Function.ADMINTOOL_INHALTE_TRAININGS_LIST_CANCELPARTICIPATION));

            Assert.Equal(reason, action.DenyReason);
            Assert.Equal(reason == TrainingActionDenyReason.Unknown, action.CanExecute);
        }

        [Theory]
        [InlineData(true, "S90_PARTICIPATED", true)]
        [InlineData(true, "S30_BOOKED", false)]
        [InlineData(false, "S90_PARTICIPATED", false)]
        public void MicroTrainingParticipationIsCancelledOnlyInAClosedMicroTraining(bool closed, string statusCode, bool allowed)
        {
            // Cancelling a micro-training participation needs both a closed training and status
            // S90_PARTICIPATED; an open training refuses even that status.
            var data = Open();
            data.IsMicroTraining = true;
            data.IsClosed = closed;
            var action = new CancelMicrotraining(Context(data, (12, statusCode)), Admin(Function.ADMINTOOL_INHALTE_TRAININGS_LIST_CANCELPARTICIPATION));

            Assert.Equal(allowed, action.CanExecute);
        }

        [Theory]
        [InlineData(7, "S50_INVITED", true)]
        [InlineData(7, "S30_BOOKED", false)]
        [InlineData(12, "S50_INVITED", false)]
        public void OnlyTheInvitedUserConfirmsTheInvitation(int userId, string statusCode, bool allowed)
        {
            // The only selected user must be the acting user 7 and be in S50_INVITED; user 12 is
            // refused even with that status, and the executing user needs no function.
            Assert.Equal(allowed, new ConfirmInvitation(Context(Open(), (userId, statusCode)), Admin()).CanExecute);
        }

        /// <summary>
        /// Allowed only for a booked user while the start lies ahead; the mandator setting true, a
        /// start one day in the past, or a waiting status each refuse on its own.
        /// </summary>
        [Theory]
        [InlineData("", 1, "S30_BOOKED", true)]
        [InlineData("true", 1, "S30_BOOKED", false)]
        [InlineData("", -1, "S30_BOOKED", false)]
        [InlineData("", 1, "S27_IS_WAITING", false)]
        public void LearnerCancelsABookingBeforeTheTrainingStartsUnlessLearnersMayNotAct(string disableLearnerInteraction, int daysToStart, string statusCode, bool allowed)
        {
            // The setting lives on the mandator, which reaches the action through the executing
            // user built from it.
            var mandator = TestData.Mandator(new Dictionary<string, string> { { "DisableTrainingsLearnerInteraction", disableLearnerInteraction } });
            var data = Open();
            data.StartDate = DateTime.Now.AddDays(daysToStart);
            var action = new TrainingActionUserCancelSelfBooking(Context(data, (7, statusCode)), new TrainingTests.FixedExecutingUser(TestData.User(mandator)),
                new TrainingActionRegistrar(), new ItemBookingActionRegistrar(), new TrainingMailFactory());

            Assert.Equal(allowed, action.CanExecute);
        }

        [Theory]
        [InlineData(7, "S27_IS_WAITING", true, true)]
        [InlineData(12, "S27_IS_WAITING", false, true)]
        [InlineData(7, "S30_BOOKED", false, false)]
        public void WaitingUsersLeaveTheWaitingListThemselvesOrByAnAdministrator(int userId, string statusCode, bool userMayLeave, bool adminMayRemove)
        {
            // One context serves three actions. Leaving by oneself needs the waiting user to be
            // the acting user 7. Removal by an administrator needs the waiting status and the
            // waiting-list delete function, so the admin without it is refused on every row.
            var context = Context(Open(), (userId, statusCode));
            var self = new TrainingActionUserDeleteSelfFromWaitingList(context, Admin(), new TrainingActionRegistrar(), new ItemBookingActionRegistrar(), new TrainingMailFactory());
            var admin = new TrainingActionAdminDeleteUserFromWaitingList(context, Admin(Function.WaitingListManagement_Participants_Delete),
                new TrainingActionRegistrar(), new ItemBookingActionRegistrar(), new TrainingMailFactory());
            var adminWithoutFunction = new TrainingActionAdminDeleteUserFromWaitingList(context, Admin(),
                new TrainingActionRegistrar(), new ItemBookingActionRegistrar(), new TrainingMailFactory());

            Assert.Equal(userMayLeave, self.CanExecute);
            Assert.Equal(adminMayRemove, admin.CanExecute);
            Assert.False(adminWithoutFunction.CanExecute);
        }

        /// <summary>
        /// APPROVE yields the training-specific approval action and the other request types yield
        /// the generic item-booking actions; whether the action may run follows the booking state,
        /// e.g. APPROVE runs on Request but not on Expired.
        /// </summary>
        [Theory]
        [InlineData(BOUserItemBookings.ActionType.APPROVE, BookingState.Request, typeof(TrainingActionAdminBookingApprovals), true)]
        [InlineData(BOUserItemBookings.ActionType.APPROVE, BookingState.Expired, typeof(TrainingActionAdminBookingApprovals), false)]
        [InlineData(BOUserItemBookings.ActionType.DENY, BookingState.Booked, typeof(ItemBookingDenyAction), false)]
        [InlineData(BOUserItemBookings.ActionType.REMOVE, BookingState.InProgress, typeof(ItemBookingRemoveAction), true)]
        [InlineData(BOUserItemBookings.ActionType.REQUEST, BookingState.Undefined, typeof(ItemBookingRequestAction), true)]
        [InlineData(BOUserItemBookings.ActionType.REQUEST, BookingState.Request, typeof(ItemBookingRequestAction), false)]
        public void FactoryGivesTheTrainingActionOfABookingRequest(BOUserItemBookings.ActionType actionType, BookingState state, Type expected, bool allowed)
        {
            var admin = Admin(Function.ProcessBookingConfirmPending);
            // Three free seats keep the approval from failing for lack of room, so the booking
            // state alone decides.
            var factory = new TrainingBookingActionFactory(TestData.User(TestData.Mandator()), admin, new ItemBookingActionRegistrar(),
                new TrainingActionRegistrar(), new TrainingMailFactory(), freeSeats: 3);
            var context = factory.CreateBookingContext(12, 1031, TrainingId, state, "", "", BOTraining.OvernightOption.NotSpecified, Open(), new MailRecipient { UserId = 12 });

            var action = factory.CreateAction(context, actionType);

            Assert.IsType(expected, action);
            Assert.Equal(allowed, action.CanExecute);
            // The factory has no action for CURRICULUM_BOOKING and throws NotImplementedException
            // for it.
            Assert.Throws<NotImplementedException>(() => factory.CreateAction(context, BOUserItemBookings.ActionType.CURRICULUM_BOOKING));
        }

        /// <summary>A micro training of a curriculum: not booked, finished on its status date.</summary>
        private static TrainingActionContext CurriculumCourse(int startsInDays, DateTime? statusDate)
        {
            // One curriculum course: a micro training starting the given number of days ahead and
            // lasting eight hours, with user 7 in S90_PARTICIPATED and a status date that may be
            // null.
            var data = Open();
            data.IsMicroTraining = true;
            data.StartDate = DateTime.Now.AddDays(startsInDays);
            data.EndDate = data.StartDate.Value.AddHours(8);
            var course = Context(data, (7, "S90_PARTICIPATED"));
            course.UsersStatusDate[7] = statusDate;
            return course;
        }

        [Theory]
        [InlineData(0, 0, true)]
        [InlineData(0, -10, false)]
        [InlineData(-10, 0, false)]
        public void CurriculumRestartsWhenEachCourseWasFinishedSinceTheBookingDate(int firstFinishedDaysAfter, int secondFinishedDaysAfter, bool allowed)
        {
            // The booking lies 30 days back, and each offset moves a course's status date from it.
            // A course finished on the booking day counts; one finished ten days before, 40 days
            // ago, does not, and a single such course stops the restart.
            var bookingDate = DateTime.Today.AddDays(-30);
            var courses = new List<TrainingActionContext>
            {
                CurriculumCourse(5, bookingDate.AddDays(firstFinishedDaysAfter)),
                CurriculumCourse(10, bookingDate.AddDays(secondFinishedDaysAfter))
            };
            // bookingDate is an optional named argument; the undated context below leaves it out
            // but keeps the same courses.
            var context = new CurriculumBookingContext(courses, 7, 1031, Guid.NewGuid(), BookingState.Direct, Guid.NewGuid(), 7, "acme\\ada", bookingDate: bookingDate);

            Assert.Equal(allowed, new CurriculumRestartBookingAction(context, new ItemBookingActionRegistrar()).CanExecute);
            // Without a booking date nothing tells when the courses should have been finished.
            var undated = new CurriculumBookingContext(courses, 7, 1031, Guid.NewGuid(), BookingState.Direct, Guid.NewGuid(), 7, "acme\\ada");
            Assert.False(new CurriculumRestartBookingAction(undated, new ItemBookingActionRegistrar()).CanExecute);
        }

        [Fact]
        public void CurriculumIsCancelledOnlyWhereItWasBookedDirectly()
        {
            var courses = new List<TrainingActionContext> { CurriculumCourse(5, null) };
            // The curriculum is only requested (BookingState.Request), so cancelling is refused.
            var context = new CurriculumBookingContext(courses, 7, 1031, Guid.NewGuid(), BookingState.Request, Guid.NewGuid(), 7, "acme\\ada");

            Assert.False(new CurriculumCancelBookingAction(context, new ItemBookingActionRegistrar()).CanExecute);
        }
    }
}
