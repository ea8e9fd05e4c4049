/*
 * Every test creates its users through NewUser, adds the rows no model writes with raw Sql, drives
 * the real business objects and checks what they stored. The Database collection attribute makes
 * xUnit run these tests one after another rather than in parallel with the rest of that
 * collection. SaveTitleAndEvent supplies a training title with one event, location, room and
 * trainer. ActionContext reads users' current booking statuses from the database into a
 * training-action context. Several tests chain actions in which each step depends on statuses the
 * previous one stored. The tests cover item booking and approval, agenda planning, saving and
 * printing events, seats and waiting list, curriculum booking, seat validation by unit, detail-tab
 * loaders and an online meeting's attendance report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.ItemBooking.Actions;
using Veldabex.BizObjects.ItemBooking.Context;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mapper.PrintTemplates;
using Veldabex.BizObjects.Model.PrintModels;
using Veldabex.BizObjects.MsTeams;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.BizObjects.TrainingActions.Actions;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using Xunit;
using static Veldabex.BizObjects.Tests.DatabaseTests;

namespace Veldabex.BizObjects.Tests
{
    /// <summary>
    /// The trainings' jobs (bookings, agenda planning, events) run through the business objects against
    /// the database made from database/*.sql, each test with its own mandator.
    /// </summary>
    [Collection("Database")]
    public class TrainingDatabaseTests
    {
        private static Guid SaveItem(Mandator mandator, int userId, string title)
        {
            // A link item open to learners with the global right and the same text as title and
            // learner title, so AssignedTitles can find it by titleForLearner; the returned Guid
            // is the new item's id.
            var item = new Item { ItemTypeId = (int)ItemType.Link, IsAvailableForLearners = 1, Title = title, TitleForLearners = title, RightGlobal = 1 };
            return BOItems.SaveItem(userId, mandator.Id, null, item, null);
        }

        private static List<string> AssignedTitles(Mandator mandator, int userId)
        {
            // Lists what BOItems returns for this user in this mandator, reduced to the dynamic
            // titleForLearner column; the booking test expects only items booked for the learner
            // to appear.
            return new BOItems().List(new EntitySpec { UserId = userId, MandatorId = mandator.Id }).Select(i => (string)i.titleForLearner).ToList();
        }

        [Fact]
        public void ItemIsAssignedDirectlyOrAfterApprovalThroughTheItemBookingActions()
        {
            var mandator = NewMandator();
            int admin = NewUser(mandator, "admin"), learner = NewUser(mandator, "learner");
            Guid direct = SaveItem(mandator, admin, "Direct"), requested = SaveItem(mandator, admin, "Requested");
            var registrar = new ItemBookingActionRegistrar();
            var recipient = new MailRecipient { UserId = learner, LanguageId = 1031 };

            // In Undefined state, ItemBookingDirectAction assigns the item at once; the admin's id
            // and a logon name built from the mandator name act as the executing user.
            var directContext = new ItemBookingContext(learner, 1031, direct, BookingState.Undefined, mandator.Id, admin, mandator.Name + "\\admin") { MailRecipient = recipient };
            Assert.True(new ItemBookingDirectAction(directContext, registrar).Execute().Success);
            Assert.Equal(new[] { "Direct" }, AssignedTitles(mandator, learner));

            // The second item starts in Request state, so it shows up only after
            // ItemBookingApproveAction has run; the ordered comparison ignores the order in which
            // the list returns the two titles.
            var request = new ItemBookingContext(learner, 1031, requested, BookingState.Request, mandator.Id, admin, mandator.Name + "\\admin") { MailRecipient = recipient };
            var approve = new ItemBookingApproveAction(request, registrar);
            Assert.True(approve.CanExecute);
            Assert.True(approve.Execute().Success);
            Assert.Equal(new[] { "Direct", "Requested" }, AssignedTitles(mandator, learner).OrderBy(t => t));

        }

        [Fact]
        public void AgendaIsPlannedFromSubjectsContentsLearningTargetsAndSkills()
        {
            var mandator = NewMandator();
            var planner = AppUser.Get(NewUser(mandator, "planner"), false);
            // Saves an agenda object of the given type and title in this mandator as the planner
            // and returns the model, whose Id Save has filled.
            ObjectModel NewObject(BOObjects.ObjectType type, string title)
            {
                var model = new ObjectModel { Type = type, Title = title, MandatorId = mandator.Id };
                model.Save(planner);
                return model;
            }
            // Target and skill are stored as a pair by one call; the later asserts find the skill
            // from the target and delete both with one call.
            var target = new ObjectModel { Type = BOObjects.ObjectType.TrainingAgendaLearningTarget, Title = "Reads a balance sheet", MandatorId = mandator.Id };
            var skill = new ObjectModel { Type = BOObjects.ObjectType.TrainingAgendaSkill, Title = "Accounting", MandatorId = mandator.Id };
            BOTrainingAgendaPlanning.SaveLearningTargetAndSkill(target, skill, planner);
            var subject = NewObject(BOObjects.ObjectType.TrainingAgendaSubject, "Finance");
            var content = NewObject(BOObjects.ObjectType.TrainingAgendaContent, "Balance sheet");

            // The outer key is the subject id, and the inner dictionary maps each linked content
            // id to the mandator id.
            BOTrainingAgendaPlanning.SaveSubjectContentMappings(new Dictionary<Guid, TrainingAgendaSubjectContentMapping>
            {
                { subject.Id.Value, new TrainingAgendaSubjectContentMapping(subject.Id.Value, new Dictionary<Guid, Guid> { { content.Id.Value, mandator.Id } }) }
            }, mandator.Id);
            // Links the content to the learning target, stored as a (target id, mandator id)
            // tuple.
            BOTrainingAgendaPlanning.SaveContentLearningTargetMappings(new Dictionary<Guid, Tuple<Guid, Guid>> { { content.Id.Value, Tuple.Create(target.Id.Value, mandator.Id) } }, mandator.Id);
            var title = Guid.NewGuid();
            // No model writes the training title here. Its row and its link to the subject, at
            // version 1, are inserted directly so that the title-based queries have a title to
            // resolve.
            Sql("INSERT INTO tblTrainingTitles (id, mandator_id, title) VALUES (@title, @m, 'Finance for managers')", new { title, m = mandator.Id });
            Sql("INSERT INTO tblTrainingTitleSubjects (trainingTitle_id, version, subject_id) VALUES (@title, 1, @subject)", new { title, subject = subject.Id.Value });

            // The search text occurs in the target's title, so exactly one (target, skill) pair
            // comes back; the unrelated text after it finds none.
            var assignable = Assert.Single(BOTrainingAgendaPlanning.GetLearningTargetsWithSkillsForAssignment(mandator.Id, "balance"));
            Assert.Equal((target.Id, skill.Id, "Accounting"), (assignable.Item1.Id, assignable.Item2.Id, assignable.Item2.Title));
            Assert.Empty(BOTrainingAgendaPlanning.GetLearningTargetsWithSkillsForAssignment(mandator.Id, "cash flow"));
            Assert.Equal(skill.Id, BOTrainingAgendaPlanning.GetSkillForLearningTarget(target.Id.Value).Id);
            // Keyed by content id, each entry gives the target and skill titles reached from the
            // training title through subject, content and target.
            Assert.Equal(Tuple.Create("Reads a balance sheet", "Accounting"),
                BOTrainingAgendaPlanning.GetContentMappedToLearningTargetsWithSkillsForTrainingTitle(title)[content.Id.Value]);
            // The result is a DataTable whose single row joins the subject and content titles of
            // the title's subject.
            var plan = Assert.Single(BOTrainingAgendaPlanning.GetSubjectContentMappingsForTrainingTitle(title).Rows.Cast<System.Data.DataRow>());
            Assert.Equal(("Finance", "Balance sheet"), ((string)plan["subjectTitle"], (string)plan["contentTitle"]));
            Assert.Equal(new[] { content.Id.Value }, BOTrainingAgendaPlanning.GetSubjectContentMappingsForMandator(mandator.Id)[subject.Id.Value].AllContentsForMandator(mandator.Id));

            // Deleting the learning target takes its skill and its links along.
            Assert.True(BOTrainingAgendaPlanning.DeleteLearningTargetAndSkill(target.Id.Value, planner));
            Assert.Empty(BOTrainingAgendaPlanning.GetContentLearningTargetMappingsForMandator(mandator.Id));
            Assert.Empty(BOTrainingAgendaPlanning.GetContentMappedToLearningTargetsWithSkillsForTrainingTitle(title));
            // Deleting the subject likewise empties the subject-content mappings of the mandator.
            Assert.True(BOTrainingAgendaPlanning.DeleteSubject(subject.Id.Value, planner));
            Assert.Empty(BOTrainingAgendaPlanning.GetSubjectContentMappingsForMandator(mandator.Id));
        }

        /// <summary>
        /// Creates a Pull-workflow title, a location with a 12-place room, a trainer and a
        /// published event, and returns the saved models with the room and trainer ids. The event
        /// runs from start until seven hours past the same time the next day. Each call creates new
        /// rows of every kind, so two calls give two titles, rooms and trainers.
        /// </summary>
        internal static (TrainingTitleModel title, TrainingEventModel training, Guid room, Guid trainer) SaveTitleAndEvent(Mandator mandator, AppUser admin, DateTime start,
            Guid? subject = null, Guid? protocolType = null, int seats = 10, int? maxWaitList = null)
        {
            // INSERT IGNORE, the MySQL form, skips the row instead of failing on a key conflict,
            // so the mail-template row can be requested on every call within one mandator.
            Sql("INSERT IGNORE INTO tblMailTemplates (id, mandator_id, codekey, category_id) VALUES (UUID(), @m, 'AdminTool.Inhalt.Trainings.TrainingTitle.CREATE', 1)", new { m = mandator.Id });
            var title = new TrainingTitleModel { Title = "First aid", TitleForLearners = "First aid for everyone", CurrentWorkflow = BOTraining.WorkflowType.Pull, Contents = "Resuscitation" };
            if (subject.HasValue)
                title.SubjectIds = new List<Guid> { subject.Value };
            title.ProtocolTypeId = protocolType;
            // Saving the title fills title.Id, which the event below needs.
            title.Save(admin);
            Guid location = Guid.NewGuid(), room = Guid.NewGuid();
            Sql("INSERT INTO tblTrainingLocations (id, mandator_id, title) VALUES (@location, @m, 'Head office')", new { location, m = mandator.Id });
            Sql("INSERT INTO tblTrainingLocationRooms (id, trainingLocation_id, title, roomSize) VALUES (@room, @location, 'Room 1', 12)", new { room, location });
            // The names go in the reverse of the order in which TrainersNames later prints them.
            Guid trainer = BOTrainers.Create(mandator.Id, false, null, "Nightingale", "Florence", null, "florence@acme.test", null, null, null, null, null, null, null, true, false).Value;
            var training = new TrainingEventModel
            {
                TrainingTitleID = title.Id.Value, Title = "First aid in May", TitleForLearners = "First aid", StartDate = start, EndDate = start.AddDays(1).AddHours(7),
                TrainingLocationID = location, Location = "Head office, 2nd floor", IsPublished = true, MaxWaitList = maxWaitList
            };
            training.Trainers.Add(trainer);
            training.Rooms.Add(room);
            // Seats are keyed by the mandator id here; the seat validation test rekeys them by
            // organisation unit.
            training.Seats[mandator.Id] = seats;
            training.Save(admin);
            return (title, training, room, trainer);
        }

        [Fact]
        public void TrainingTitleAndEventAreSavedAndReadBackWithLocationTrainersAndDates()
        {
            var mandator = NewMandator();
            var admin = AppUser.Get(NewUser(mandator, "admin"), false);
            // The event starts at 09:00 thirty days ahead and runs until 16:00 the next day, so a
            // second event two hours later overlaps it.
            var start = DateTime.Today.AddDays(30).AddHours(9);
            var (title, saved, room, trainer) = SaveTitleAndEvent(mandator, admin, start);

            var readTitle = new TrainingTitleModel { Id = title.Id };
            // InitPageData loads the model by the Id set on it, so a model holding only Id shows
            // what Save stored.
            readTitle.InitPageData(admin);
            Assert.Equal(("First aid", BOTraining.WorkflowType.Pull, "Resuscitation"), (readTitle.Title, readTitle.CurrentWorkflow, readTitle.Contents));

            var read = new TrainingEventModel { Id = saved.Id };
            read.InitPageData(admin);
            Assert.Equal(title.Id.Value, read.TrainingTitleID);
            Assert.Equal((start, start.AddDays(1).AddHours(7)), (read.StartDate, read.EndDate));
            Assert.Equal("Head office, 2nd floor", read.Location);
            Assert.Equal(saved.TrainingLocationID, read.TrainingLocationID);
            Assert.Equal(new[] { trainer }, read.Trainers);
            Assert.Equal(new[] { room }, read.Rooms);
            // The seat count reads back under the same mandator key it was saved with.
            Assert.Equal(10, read.Seats[mandator.Id]);

            // Another event at the same time does not get the booked room.
            Assert.Null(BOTrainingLocations.BookLocationRoomForTraining(room, SaveTitleAndEvent(mandator, admin, start.AddHours(2)).training.Id.Value));
        }

        [Fact]
        public void ScheduleAndActivityDescriptionOfAnEventArePrintedFromItsStoredAgenda()
        {
            var mandator = NewMandator();
            var admin = AppUser.Get(NewUser(mandator, "admin"), false);
            var subject = new ObjectModel { Type = BOObjects.ObjectType.TrainingAgendaSubject, Title = "Finance", MandatorId = mandator.Id };
            subject.Save(admin);
            var content = new ObjectModel { Type = BOObjects.ObjectType.TrainingAgendaContent, Title = "Balance sheet", MandatorId = mandator.Id };
            content.Save(admin);
            Guid? protocolType = null;
            // ChangeObject creates the protocol-type object and writes its new id into
            // protocolType through ref; BOProtocolTypes.Create then registers that id as a
            // protocol type.
            BOObjects.ChangeObject(BOObjects.ObjectType.ProtocolType, ref protocolType, mandator.Id, "Minutes", null, null, admin, out _);
            BOProtocolTypes.Create(new ProtocolTypeModel { Id = protocolType.Value }, admin.UserId);
            // Passing the subject gives the title that subject, which the agenda entry's TopicId
            // names below.
            var training = SaveTitleAndEvent(mandator, admin, DateTime.Today.AddDays(40).AddHours(9), subject.Id.Value, protocolType).training;

            // TrainingEventAgendas holds the event's days, and the first day starts without
            // entries.
            var day = training.TrainingEventAgendas[0];
            Assert.Empty(day.Agenda);
            // The day is made active before the entry is added, and the event is saved afterwards
            // so that the reread model carries the entry.
            day.IsActive = true;
            day.AddEntry(new TrainingEventModel.TrainingEventAgendaEntry(TrainingEventModel.TrainingEventAgendaEntry.AgendaType.manual)
                { TopicId = subject.Id, ContentId = content.Id, Target = "Reads a balance sheet", IsScorable = true }, mandator);
            training.Save(admin);

            var read = new TrainingEventModel { Id = training.Id };
            read.InitPageData(admin);
            // The mapper gets the reread model, so the print shows what the database holds and not
            // the in-memory edits.
            var print = (SchedulePrintModel)new SchedulePrintMapper(admin).Map(read);

            // The location title comes from the location row and not from the event's free-text
            // Location; trainer names print first name, then last name.
            Assert.Equal(("First aid", "Head office", "Florence Nightingale"), (print.Title, print.TrainingLocationTitle, print.TrainersNames));
            // The first and the last day of the event take place; the entry is on the first.
            Assert.Equal(2, print.ScheduleDays.Count);
            Assert.Empty(print.ScheduleDays[1].AgendaEntries);
            var entry = Assert.Single(print.ScheduleDays[0].AgendaEntries);
            Assert.Equal(("Finance", "Balance sheet", "Reads a balance sheet"), (entry.Subject, entry.Content, entry.LearningTarget));

            // The activity description reads the same stored agenda into AgendaDays and
            // AgendaItems, with Topic, Content and Target fields.
            var activity = (TrainingEventPrintModel)new ActivityDescriptionPrintMapper(admin).Map(read);
            Assert.Equal(("First aid", "Head office", "Florence Nightingale"), (activity.Title, activity.TrainingLocationTitle, activity.TrainersNames));
            Assert.Equal(2, activity.AgendaDays.Count);
            var item = activity.AgendaDays[0].AgendaItems.First();
            Assert.Equal(("Finance", "Balance sheet", "Reads a balance sheet"), (item.Topic, item.Content, item.Target));
        }

        /// <summary>Puts the selected users on the waiting list as the given executing user.</summary>
        private class PutOnWaitlist : TrainingActionAdminPutUserOnWaitlist
        {
            /// <summary>
            /// This action's constructor takes only the context, so the executing user is assigned
            /// in the constructor body.
            /// </summary>
            public PutOnWaitlist(TrainingActionContext context, IActionExecutingUser user) : base(context) => TrainingActionExecutingUser = user;
        }

        /// <summary>The context of an action on the users of a training's user list, with their statuses.</summary>
        internal static TrainingActionContext ActionContext(Guid trainingId, Mandator mandator, AppUser admin, TrainingActionContextData data, params int[] users)
        {
            // Reads the current booking status of each listed user for the training from the
            // database, and .Value unwraps the result. A context built after an action therefore
            // reflects what that action stored.
            var statuses = BOTraining.GetUsersForTrainingForValidation(trainingId, users.ToList(), false).Value;
            // ConvertToDataTable turns the statuses into the context's user table, and the admin's
            // id and logon name act as the executing user; SkipNotification is set on every
            // context built here.
            return new TrainingActionContext(trainingId, TrainingActionHelper.ConvertToDataTable(statuses), admin.UserId, admin.LogonName, mandator.Id, data, trainingId)
            {
                SkipNotification = true
            };
        }

        [Fact]
        public void LearnersAreApprovedPutOnTheWaitingListCancelledAndBookedThroughTheTrainingActions()
        {
            var mandator = NewMandator();
            var admin = AppUser.Get(NewUser(mandator, "admin"), false);
            var unit = Guid.NewGuid();
            Sql("INSERT INTO tblOrganisationUnits (id, mandator_id, name) VALUES (@unit, @m, 'Sales')", new { unit, m = mandator.Id });
            int ada = NewUser(mandator, "ada"), carol = NewUser(mandator, "carol"), dan = NewUser(mandator, "dan");
            foreach (var user in new[] { ada, carol, dan })
                Sql("INSERT INTO tblUserOrganisationUnits (user_id, organisationUnit_id) VALUES (@user, @unit)", new { user, unit });
            // One seat and one waiting place for three learners of the same unit make every step
            // change what the next one may do.
            var training = SaveTitleAndEvent(mandator, admin, DateTime.Today.AddDays(20).AddHours(9), seats: 1, maxWaitList: 1).training;
            Guid trainingId = training.Id.Value;
            // The executing user holds the confirm, booking and cancel-participation functions
            // that the four actions below need.
            var executing = new TrainingTests.FixedExecutingUser(TestData.User(mandator, Gender.Female, Function.ProcessBookingConfirmPending,
                Function.AdminTooLTraining_Bookings, Function.ADMINTOOL_INHALTE_TRAININGS_LIST_CANCELPARTICIPATION));
            // One data object serves every context in this test; MaxWaitList 1 mirrors the event,
            // and TrainingFreeWaitlistSeats is filled in before the waiting-list step.
            var data = new TrainingActionContextData
            {
                Title = training.Title, StartDate = training.StartDate, EndDate = training.EndDate, TrainingTitleId = training.TrainingTitleID, OrganizerId = Guid.NewGuid(), MaxWaitList = 1
            };
            // Reads a learner's latest booking status for this training; each assert below calls
            // it afresh after an action has run.
            BOTraining.BookingStatus Status(int user) => BOTrainingAction.GetUserLastTrainingBookingStatus(mandator.Id, trainingId, user);

            // Ada's request is approved while the event has a free seat.
            var row = BOTraining.Select(mandator.Id, trainingId);
            // Free seats are seatCount minus bookedUserCount, here 1 minus 0 gives 1; the value is
            // passed to the approval action and asserted below.
            int freeSeats = Convert.ToInt32(row["seatCount"]) - Convert.ToInt32(row["bookedUserCount"]);
            var request = new TrainingItemBookingContext(ada, 1031, trainingId, BookingState.Request, admin, "", "", BOTraining.OvernightOption.NotSpecified, data, null, unit, mandator,
                null, trainingId);
            // The approval gets the free-seat count computed above together with the executing
            // user and both registrars; Error carries the failure text into the assert message.
            var approval = new TrainingActionAdminBookingApprovals(request, new ItemBookingActionRegistrar(), new TrainingActionRegistrar(), executing, new TrainingMailFactory(), freeSeats)
                .Execute();
            Assert.True(approval.Success, approval.Error);
            Assert.Equal((1, BOTraining.BookingStatus.S30_BOOKED), (freeSeats, Status(ada)));

            // The event is full: the admin puts Carol on its one waiting place, after which it is full for Dan.
            Assert.Equal(BOTraining.BookingStatus.S68_HAS_WAITLIST, Status(carol));
            // Refreshed from the database just before the step, as the shared data object was
            // built before anyone waited.
            data.TrainingFreeWaitlistSeats = BOTraining.GetTrainingFreeWaitlistSeats(mandator.Id, trainingId);
            // Each step builds a fresh context through ActionContext, since statuses read before
            // an action are out of date after it.
            var waiting = new PutOnWaitlist(ActionContext(trainingId, mandator, admin, data, carol), executing).Execute();
            Assert.True(waiting.Success, waiting.Error);
            Assert.Equal(new[] { carol }, BOTraining.GetUsersOnWaitlist(trainingId).Value.Select(u => u.UserId));
            // With the seat and the only waiting place both taken, the third learner sees
            // S70_FULL.
            Assert.Equal(BOTraining.BookingStatus.S70_FULL, Status(dan));

            // Ada's booking is cancelled, and the admin books Dan on the seat that became free.
            var cancel = new TrainingActionAdminCancelBooking(ActionContext(trainingId, mandator, admin, data, ada), executing, new TrainingActionRegistrar(),
                new ItemBookingActionRegistrar(), new TrainingMailFactory()).Execute();
            Assert.True(cancel.Success, cancel.Error);
            Assert.Equal(BOTraining.BookingStatus.S60_CANCELLED, Status(ada));
            // A context built after the cancellation sees the freed seat, and the booking is
            // expected to succeed on it.
            var booking = new TrainingActionAdminBooking(ActionContext(trainingId, mandator, admin, data, dan), executing, new TrainingActionRegistrar(),
                new ItemBookingActionRegistrar(), new TrainingMailFactory());
            var booked = booking.Execute();
            Assert.True(booked.Success, booked.Error);
            // Only active bookings are listed: the cancelled learner and the waiting one are
            // absent, and the newly booked learner alone remains.
            Assert.Equal(new[] { dan }, BOTraining.GetUsersForTrainingActive(mandator.Id, trainingId).Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt32(r["user_id"])));
            // The waiting learner's status has moved from S68_HAS_WAITLIST to S27_IS_WAITING.
            Assert.Equal(BOTraining.BookingStatus.S27_IS_WAITING, Status(carol));
        }

        [Fact]
        public void CurriculumOfTrainingTitlesIsBookedAndCancelledThroughTheItemBookingActions()
        {
            var mandator = NewMandator();
            var admin = AppUser.Get(NewUser(mandator, "admin"), false);
            int learner = NewUser(mandator, "learner");
            var unit = Guid.NewGuid();
            Sql("INSERT INTO tblOrganisationUnits (id, mandator_id, name) VALUES (@unit, @m, 'Sales')", new { unit, m = mandator.Id });
            Sql("INSERT INTO tblUserOrganisationUnits (user_id, organisationUnit_id) VALUES (@learner, @unit)", new { learner, unit });
            // Two events ten days apart, each on its own title, become the curriculum's courses.
            var events = new[] { SaveTitleAndEvent(mandator, admin, DateTime.Today.AddDays(20).AddHours(9)).training, SaveTitleAndEvent(mandator, admin, DateTime.Today.AddDays(30).AddHours(9)).training };
            var module = Guid.NewGuid();
            Sql("INSERT INTO tblModules (id, mandator_id, title) VALUES (@module, @m, 'Leadership')", new { module, m = mandator.Id });
            // The module holds the two titles in sortOrder 0 and 1.
            Sql("INSERT INTO tblModuleItems (module_id, item_id, sortOrder) VALUES (@module, @first, 0), (@module, @second, 1)",
                new { module, first = events[0].TrainingTitleID, second = events[1].TrainingTitleID });
            var executing = new TrainingTests.FixedExecutingUser(TestData.User(mandator, Gender.Female, Function.AdminTooLTraining_Bookings));
            // A function rather than a list, so each call reads the learner's statuses stored so
            // far.
            List<TrainingActionContext> Contexts() => events.Select(t => ActionContext(t.Id.Value, mandator, admin, new TrainingActionContextData
            {
                Title = t.Title, StartDate = t.StartDate, EndDate = t.EndDate, TrainingTitleId = t.TrainingTitleID, OrganizerId = Guid.NewGuid()
            }, learner)).ToList();
            // The learner is booked on each event first, so the contexts later passed to the
            // curriculum action carry booked statuses.
            foreach (var context in Contexts())
                Assert.True(new TrainingActionAdminBooking(context, executing, new TrainingActionRegistrar(), new ItemBookingActionRegistrar(), new TrainingMailFactory()).Execute().Success);

            // Contexts() runs again after the bookings, and the action gets state Request; it is
            // expected to run and assign the module.
            var booking = new CurriculumBookingDirectAction(new CurriculumBookingContext(Contexts(), learner, 1031, module, BookingState.Request, mandator.Id, admin.UserId, admin.LogonName),
                new ItemBookingActionRegistrar());
            Assert.True(booking.CanExecute);
            Assert.True(booking.Execute().Success);
            // Exactly one assignment row of the module for the learner.
            Assert.Equal(1, Scalar<int>("SELECT COUNT(*) FROM tblUserItemAssignments WHERE user_id = @learner AND item_id = @module", new { learner, module }));
            Assert.True(BOTraining.IsUserBookedOnTrainingTitle(mandator.Id, events[1].TrainingTitleID, learner));
        }

        [Fact]
        public void SeatsOfAUnitOrOfItsParentUnitMustCoverTheUnitsBookedLearners()
        {
            var mandator = NewMandator();
            var admin = AppUser.Get(NewUser(mandator, "admin"), false);
            Guid company = Guid.NewGuid(), sales = Guid.NewGuid();
            // Sales is a child unit of Company, and both learners below belong to Sales only.
            Sql("INSERT INTO tblOrganisationUnits (id, mandator_id, parent_id, name) VALUES (@company, @m, NULL, 'Company'), (@sales, @m, @company, 'Sales')",
                new { company, sales, m = mandator.Id });
            var training = SaveTitleAndEvent(mandator, admin, DateTime.Today.AddDays(20).AddHours(9)).training;
            var executing = new TrainingTests.FixedExecutingUser(TestData.User(mandator, Gender.Female, Function.AdminTooLTraining_Bookings));
            var data = new TrainingActionContextData { Title = training.Title, StartDate = training.StartDate, EndDate = training.EndDate, OrganizerId = Guid.NewGuid() };
            foreach (var login in new[] { "ada", "bob" })
            {
                int user = NewUser(mandator, login);
                Sql("INSERT INTO tblUserOrganisationUnits (user_id, organisationUnit_id) VALUES (@user, @sales)", new { user, sales });
                // Each learner is booked while the seats are still the ten that SaveTitleAndEvent
                // set under the mandator key.
                Assert.True(new TrainingActionAdminBooking(ActionContext(training.Id.Value, mandator, admin, data, user), executing, new TrainingActionRegistrar(),
                    new ItemBookingActionRegistrar(), new TrainingMailFactory()).Execute().Success);
            }
            // Replaces every seat entry with a single one for the given unit and returns the error
            // keys that ValidateSeatCounts reports against the two booked learners.
            List<string> Errors(Guid unit, int seats)
            {
                training.Seats.Clear();
                training.Seats[unit] = seats;
                return training.ValidateSeatCounts(new System.ComponentModel.DataAnnotations.ValidationContext(training), admin, false).Select(r => r.ErrorMessage).ToList();
            }

            // One seat for Sales cannot hold its two booked learners; two can, and two on the
            // parent Company also cover the learners of its child unit.
            Assert.Equal(new[] { "AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.MaxParticipantsValue" }, Errors(sales, 1));
            Assert.Empty(Errors(sales, 2));
            Assert.Empty(Errors(company, 2));
        }

        [Theory]
        [InlineData("video")]
        [InlineData("training")]
        [InlineData("dateAndLocation")]
        [InlineData("trainingTitleDates")]
        public void InfoTabOfEachTrainingAndVideoLoaderKindIsLoadedForAnItem(string kind)
        {
            var mandator = NewMandator();
            var admin = AppUser.Get(NewUser(mandator, "admin"), false);
            var learner = AppUser.Get(NewUser(mandator, "learner"), false);
            // Each kind drives a different loader with its own data; the cases share only the
            // mandator, the admin and the learner.
            switch (kind)
            {
                case "video":
                    Guid video = SaveItem(mandator, admin.UserId, "Evacuation");
                    // The video row stores an 80 percent threshold and a length of 600 seconds.
                    Sql("INSERT INTO tblVideos (id, version, mandator_id, fileName, learningObjective, threSholdPercentage, durationSeconds) VALUES (@video, 1, @m, 'exit.mp4', 'Find the exit', 80, 600)",
                        new { video, m = mandator.Id });
                    // A score of 50 for the learner only; the admin gets no status row.
                    Sql("INSERT INTO tblUserItemStatus (id, user_id, item_id, score) VALUES (UUID(), @user, @video, 50)", new { user = learner.UserId, video });
                    var tab = new Veldabex.Web.UI.ViewModel.Tabs.DetailVideoInfoTab.Properties();
                    Veldabex.BizObjects.ViewModelManager.LoadDetailVideoInfoProperties.Load(video, null, learner, tab);
                    // The length of 600 seconds is shown as 5:00, and the learner's score of 50
                    // becomes the status percentage.
                    Assert.Equal(("Find the exit", 80, 50d, "5:00"), (tab.LearningObjective.Value, tab.ThresholdPercentage.Value, tab.CurrentStatusPercentage.Value, tab.VideoSeenTime.Value));
                    var unseen = new Veldabex.Web.UI.ViewModel.Tabs.DetailVideoInfoTab.Properties();
                    Veldabex.BizObjects.ViewModelManager.LoadDetailVideoInfoProperties.Load(video, null, admin, unseen);
                    // Without a status row for the admin, no percentage is set.
                    Assert.False(unseen.CurrentStatusPercentage.HasValue);
                    break;
                case "training":
                    var training = SaveTitleAndEvent(mandator, admin, DateTime.Today.AddDays(30).AddHours(9)).training;
                    // The cancellation policy sits on the title's item row, and the trainer info
                    // and course units sit on the event row; the contents come from the title
                    // saved by the helper.
                    Sql("UPDATE tblItems SET cancellationPolicy = 'Free until a week before' WHERE id = @title", new { title = training.TrainingTitleID });
                    Sql("UPDATE tblTrainings SET trainerInfo = 'Bring a blanket', courseunits = '8' WHERE id = @id", new { id = training.Id });
                    var info = new Veldabex.Web.UI.ViewModel.Tabs.DetailTrainingInfoTab.Properties();
                    Veldabex.BizObjects.ViewModelManager.LoadDetailTrainingInfoProperties.Load(mandator.Id, training.Id.Value, null, learner.UserId, info);
                    Assert.Equal(("Resuscitation", "Free until a week before", "Bring a blanket", "8"), (info.Contents.Value, info.CancellationPolicy.Value, info.TrainerInfo.Value, info.CourseUnits.Value));
                    break;
                case "dateAndLocation":
                    var start = DateTime.Today.AddDays(30).AddHours(9);
                    var (_, saved, room, trainer) = SaveTitleAndEvent(mandator, admin, start);
                    var dates = new Veldabex.Web.UI.ViewModel.Tabs.DateAndLocationTab.Properties();
                    // The key => key translator returns resource keys unchanged, so the date text
                    // carries the key itself between the start and the end.
                    Veldabex.BizObjects.ViewModelManager.LoadDataAndLocationProperties.Load(saved.Id.Value, learner.UserId, key => key, dates);
                    Assert.Equal("Head office, 2nd floor", dates.Location.Value);
                    // Both days of the event without timed agenda entries: the event shows as one range.
                    Assert.StartsWith(start.ToString("dd.MM.yyyy HH:mm") + " LearnerDesktop.ToggleControl.Text.RestrictedTill ", dates.Date.Value);
                    // Rooms come back as a table whose room_id column holds the helper's room.
                    Assert.Equal(new[] { room }, dates.TrainingRooms.Rows.Cast<System.Data.DataRow>().Select(r => Guid.Parse(r["room_id"].ToString())));
                    break;
                case "trainingTitleDates":
                    // Three seats and two waiting places on the upcoming event.
                    var (title, upcoming, _, _) = SaveTitleAndEvent(mandator, admin, DateTime.Today.AddDays(30).AddHours(9), seats: 3, maxWaitList: 2);
                    // The second event starts three days ago, and its end date is moved to two
                    // days ago, so it has ended.
                    Sql("UPDATE tblTrainings SET endDate = @past WHERE id = @id", new { past = DateTime.Today.AddDays(-2), id = SaveTitleAndEvent(mandator, admin, DateTime.Today.AddDays(-3)).training.Id });
                    // Books the learner on the upcoming event with the expectation text that the
                    // tab later shows.
                    BOTrainingAction.RegisterTrainingAction(learner.UserId, admin.UserId, BOTrainingAction.ActionType.BOOK, upcoming.Id.Value, null, "Learn CPR", false, null, null);
                    var events = new List<Veldabex.Web.UI.ViewModel.Tabs.DateAndLocationTrainingTitleTab.Properties>();
                    Veldabex.BizObjects.ViewModelManager.LoadDateAndLocationTrainingTitleProperties.Load(mandator.Id, title.Id.Value, learner.UserId, null, new List<BOTraining.OvernightOption>(), events);
                    // The ended event is left out; the learner holds one of the three seats.
                    var entry = Assert.Single(events);
                    // Free seats are 3 minus 1 gives 2 after the booking, and free waiting places
                    // stay at the 2 set, as nobody waits.
                    Assert.Equal((upcoming.Id.Value, "Head office, 2nd floor", BOTraining.BookingStatus.S30_BOOKED.ToString(), 2, 2, "Learn CPR"),
                        (entry.ItemId.Value, entry.Location.Value, entry.TrainingEventUserStatus.Value, entry.FreeSeatsCount.Value, entry.FreeWaitListCount.Value, entry.Expectations.Value));
                    break;
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task AttendanceReportIsReadFromTheMeetingOfTheEventsBookedLearners()
        {
            // An in-memory Graph tenant with a base URL unique to this run holds the meetings and
            // reports that the asserts read.
            var tenant = new Microsoft.Graph.InMemoryTenant($"https://graph.test/{Guid.NewGuid():N}/v1.0");
            // The technical user whose id the settings name; meetings are created under this user.
            var technical = tenant.AddUser(new Microsoft.Graph.User { DisplayName = "Teams", UserPrincipalName = "teams@acme.test" });
            tenant.AddUser(new Microsoft.Graph.User { DisplayName = "Ada", UserPrincipalName = "ada@acme.test" });
            var values = new Dictionary<string, string>
            {
                ["AdminTool.MSTeams.GraphBaseUrl"] = tenant.BaseUrl, ["AdminTool.MSTeams.TenantId"] = tenant.TenantId,
                ["AdminTool.MSTeams.ClientId"] = "veldabex-app", ["AdminTool.MSTeams.TechnicalUserId"] = technical.Id
            };
            // The settings read their values through this lookup, which gives null for a missing
            // key.
            var settings = new Veldabex.BizObjects.Configuration.MSTeamsSettings(key => values.TryGetValue(key, out var value) ? value : null);
            var mandator = NewMandator();
            var admin = AppUser.Get(NewUser(mandator, "admin"), false);
            int ada = NewUser(mandator, "ada"), bob = NewUser(mandator, "bob");
            var unit = Guid.NewGuid();
            Sql("INSERT INTO tblOrganisationUnits (id, mandator_id, name) VALUES (@unit, @m, 'Sales')", new { unit, m = mandator.Id });
            foreach (var (user, login) in new[] { (ada, "ada"), (bob, "bob") })
            {
                Sql("INSERT INTO tblUserOrganisationUnits (user_id, organisationUnit_id) VALUES (@user, @unit)", new { user, unit });
                // Each learner gets a contact e-mail of contact type 1, matching the principal
                // names in the tenant.
                Sql("INSERT INTO tblUsersContacts (user_id, contactType_id, email) VALUES (@user, 1, @email)", new { user, email = login + "@acme.test" });
            }
            var training = SaveTitleAndEvent(mandator, admin, DateTime.Today.AddDays(20).AddHours(9)).training;
            var data = new TrainingActionContextData { Title = training.Title, StartDate = training.StartDate, EndDate = training.EndDate, OrganizerId = Guid.NewGuid() };
            var executing = new TrainingTests.FixedExecutingUser(TestData.User(mandator, Gender.Female, Function.AdminTooLTraining_Bookings));

            // Ada is booked; Bob only waits, so he is no attendee of the event's meeting. (Its external trainer has no
            // Azure AD account to present with, so the meeting is made without.)
            Assert.True(new TrainingActionAdminBooking(ActionContext(training.Id.Value, mandator, admin, data, ada), executing, new TrainingActionRegistrar(),
                new ItemBookingActionRegistrar(), new TrainingMailFactory()).Execute().Success);
            // The second learner is only registered through a WAIT action, without a booking.
            BOTrainingAction.RegisterTrainingAction(bob, admin.UserId, BOTrainingAction.ActionType.WAIT, training.Id.Value, null, null, false, null, null);
            training.Trainers.Clear();
            // The returned join URL is the only handle used later to reach the meeting's
            // attendance report.
            string joinUrl = await OnlineMeetingManager.CreateOnlineMeeting(settings, training);
            // Exactly one meeting exists under the technical user.
            var meeting = Assert.Single(tenant.Meetings(technical.Id));
            Assert.Equal(new[] { "ada@acme.test" }, meeting.Participants.Attendees.Select(a => a.Upn));

            // Two reports are added, an empty one and one with a single participant who attended
            // 3000 seconds; the asserts expect the second one back.
            tenant.AddAttendanceReport(meeting.Id, new Microsoft.Graph.MeetingAttendanceReport { TotalParticipantCount = 0 }, new Microsoft.Graph.AttendanceRecord[0]);
            tenant.AddAttendanceReport(meeting.Id, new Microsoft.Graph.MeetingAttendanceReport { TotalParticipantCount = 1 },
                new[] { new Microsoft.Graph.AttendanceRecord { EmailAddress = "ada@acme.test", TotalAttendanceInSeconds = 3000 } });
            var report = await OnlineMeetingManager.GetVeldabexAttendanceReport(settings, joinUrl);
            Assert.True(report.Success);
            Assert.Equal(1, report.Value.meetingAttendanceReport.TotalParticipantCount);
            Assert.Equal(("ada@acme.test", (int?)3000), (Assert.Single(report.Value.attendanceRecords).EmailAddress, Assert.Single(report.Value.attendanceRecords).TotalAttendanceInSeconds));
        }
    }
}
