/*
 * The tests build mandators, users, training titles and events through helpers imported from
 * DatabaseTests and TrainingDatabaseTests, such as NewMandator, NewUser, SaveTitleAndEvent, Sql
 * and ActionContext. They then drive BOTraining queries, training and curriculum actions, and
 * assert on the returned DataTables, on a user's booking status code and on mail files. Rows and
 * Status turn query results into lists and into one user's status code. Template adds a mail
 * template row and sets its text. TakeMail finds the single mail file whose text holds a subject
 * made unique with a fresh Guid, so each test only sees the mails its own action wrote.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.ItemBooking.Actions;
using Veldabex.BizObjects.ItemBooking.Context;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.BizObjects.TrainingActions.Actions;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.Core.Enums;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using Xunit;
using static Veldabex.BizObjects.Tests.DatabaseTests;
using static Veldabex.BizObjects.Tests.TrainingDatabaseTests;

namespace Veldabex.BizObjects.Tests
{
    /// <summary>
    /// Training events' checks, lists and feedback, learners' own cancellations and the mails of bookings, run through
    /// the business objects and actions against the database made from database/*.sql, each test with its own mandator.
    /// </summary>
    [Collection("Database")]
    public class TrainingFeedbackDatabaseTests
    {
        /// <summary>
        /// Directory the tests read mails from; they expect each sent mail to appear here as a
        /// file.
        /// </summary>
        private const string Pickup = "/tmp/veldabex-tests-mail";

        /// <summary>
        /// DataTable.Rows is a non-generic collection, so its rows are cast into a list to allow
        /// LINQ Single, Select and lambdas on columns.
        /// </summary>
        private static List<DataRow> Rows(DataTable table) => table.Rows.Cast<DataRow>().ToList();

        /// <summary>
        /// Single throws when the validation query returns no row or several for the one user
        /// asked, so a missing booking record fails the test instead of giving null; callers
        /// compare StatusCode with a BookingStatus name.
        /// </summary>
        private static string Status(Guid training, int user) =>
            BOTraining.GetUsersForTrainingForValidation(training, new List<int> { user }, false).Value.Single().StatusCode;

        /// <summary>The mail in the pickup directory holding the text (deleted once read).</summary>
        private static string TakeMail(string text)
        {
            // Creating the directory first keeps GetFiles from throwing when no mail has been
            // written yet; Assert.Single then reports the missing mail instead.
            Directory.CreateDirectory(Pickup);
            // Every file is read, and unrelated mails are left in place; Assert.Single fails both
            // when no file holds the text and when two do, so a duplicate mail is caught too.
            string file = Assert.Single(Directory.GetFiles(Pickup).Where(f => File.ReadAllText(f).Contains(text)));
            string mail = File.ReadAllText(file);
            // After the delete, a second TakeMail with the same text fails instead of matching
            // this mail again.
            File.Delete(file);
            return mail;
        }

        /// <summary>
        /// Creates a template for the codekey in two steps: the row itself, then its subject and
        /// body for language 1031 through BOMailTemplates.UpdateContents.
        /// </summary>
        private static void Template(Mandator mandator, string codekey, string subject, string body, int admin)
        {
            // The id comes from the database's UUID(); category 1 and isMessageForAffectedUser = 1
            // are fixed for every template these tests make.
            Sql("INSERT INTO tblMailTemplates (id, mandator_id, codekey, category_id, isMessageForAffectedUser) VALUES (UUID(), @m, @codekey, 1, 1)", new { m = mandator.Id, codekey });
            // The test expects UpdateContents to return 0 here, and any other result stops the
            // test at this point.
            Assert.Equal(0, BOMailTemplates.UpdateContents(mandator.Id, codekey, 1031, subject, body, admin));
        }

        /// <summary>
        /// The location holds 4 beamers and the first event books 3 of them; the second event
        /// starts three hours later at the same location, so its request competes with those 3.
        /// </summary>
        [Fact]
        public void EventWhoseMediaExceedWhatItsLocationHoldsAtThatTimeIsRefused()
        {
            var mandator = NewMandator();
            var admin = AppUser.Get(NewUser(mandator, "admin"), false);
            var start = DateTime.Today.AddDays(30).AddHours(9);
            var first = SaveTitleAndEvent(mandator, admin, start).training;
            Guid beamer = Guid.NewGuid();
            // The media row is attached to the first event's location, which the second event
            // shares from the assignment below.
            Sql("INSERT INTO tblTrainingLocationMedia (id, trainingLocation_id, title, quantity) VALUES (@beamer, @location, 'Beamer', 4)", new { beamer, location = first.TrainingLocationID });
            // Books 3 of the 4 beamers for the first event, leaving 1 free in its time window.
            BOTrainingLocations.BookMediaForItem(beamer, first.Id.Value, 3);
            var second = SaveTitleAndEvent(mandator, admin, start.AddHours(3)).training;
            second.TrainingLocationID = first.TrainingLocationID;
            // Sets the second event's beamer request and runs its Validate with the admin; only
            // the messages are returned so the exact error key can be compared.
            List<string> Errors(int beamers)
            {
                second.Media[beamer] = beamers;
                return second.Validate(new System.ComponentModel.DataAnnotations.ValidationContext(second), admin).Select(r => r.ErrorMessage).ToList();
            }

            // 3 booked plus 2 requested is 5, more than the 4 held, so exactly the overlap error
            // is expected and no other.
            Assert.Equal(new[] { "AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.LocationMediaOverlapping" }, Errors(2));
            // 3 booked plus 1 requested is exactly 4, so a request that fills the location to its
            // quantity passes.
            Assert.Empty(Errors(1));
            // A week later the first event's beamers are free again.
            second.StartDate = start.AddDays(7);
            // Both dates move, so the window no longer meets the first event; all 4 beamers are
            // then free and requesting 4 passes.
            second.EndDate = start.AddDays(7).AddHours(4);
            Assert.Empty(Errors(4));
        }

        [Fact]
        public void EventsOfATitleAreListedWithTheirUsersDependenciesMainFocusesAndSubjects()
        {
            var mandator = NewMandator();
            var admin = AppUser.Get(NewUser(mandator, "admin"), false);
            // Carl gets no booking here; he is only used later for the title reservation.
            int ada = NewUser(mandator, "ada"), bob = NewUser(mandator, "bob"), carl = NewUser(mandator, "carl");
            var (title, training, _, _) = SaveTitleAndEvent(mandator, admin, DateTime.Today.AddDays(20).AddHours(9));
            Guid titleId = title.Id.Value, trainingId = training.Id.Value;
            BOTrainingAction.RegisterTrainingAction(ada, admin.UserId, BOTrainingAction.ActionType.BOOK, trainingId, null, null, false, null, null);
            BOTrainingAction.RegisterTrainingAction(bob, admin.UserId, BOTrainingAction.ActionType.WAIT, trainingId, null, null, false, null, null);
            // The event saved here is set cancelled directly in the table, so it shows up in the
            // cancelled-only list below and nowhere else in these counts.
            Sql("UPDATE tblTrainings SET isCancelled = 1 WHERE id = @id", new { id = SaveTitleAndEvent(mandator, admin, DateTime.Today.AddDays(40)).training.Id });

            // Expected counts: two users (Ada booked, Bob waiting), one booked, one waiting and
            // one event; the empty lists and nulls are passed as the query's filter arguments.
            var counts = Rows(BOTraining.GetUserCountForTrainingTitle(admin.UserId, titleId, new List<Guid>(), false, new List<int>(), null, null)).Single();
            Assert.Equal((2, 1, 1, 1), (Convert.ToInt32(counts["userCount"]), Convert.ToInt32(counts["bookedUserCount"]), Convert.ToInt32(counts["waitingUserCount"]), Convert.ToInt32(counts["eventCount"])));
            var dependencies = Rows(BOTraining.GetTrainingEventDependencies(trainingId, null)).Single();
            // The dependencies of the booked event: Ada, Bob, and one room booking as the event
            // was saved by SaveTitleAndEvent.
            Assert.Equal((1, 1, 1), (Convert.ToInt32(dependencies["bookedUserCount"]), Convert.ToInt32(dependencies["waitingUserCount"]), Convert.ToInt32(dependencies["roomBookingCount"])));

            // Searches the mandator's events for the text "first aid"; onlyCancelled is the one
            // argument that differs between the two lists, and only the ids are kept.
            List<Guid> Events(bool onlyCancelled) => Rows(BOTraining.SelectEventsSimple(mandator.Id, false, admin.UserId, BOTraining.WorkflowType.NotSet, "first aid", null, null, null,
                new List<Guid>(), false, new List<int>(), true, false, false, onlyCancelled, false, false, false, false, null, null)).Select(r => (Guid)r["id"]).ToList();
            // Without the cancelled-only flag both events match: the booked one and the cancelled
            // one.
            Assert.Equal(2, Events(false).Count);
            Assert.DoesNotContain(trainingId, Events(true));
            Assert.Single(Events(true));

            // Carl reserved the title; its open event is offered to him.
            Sql("INSERT INTO tblTrainingTitleUserReservations (trainingTitle_id, user_id) VALUES (@titleId, @carl)", new { titleId, carl });
            // Single proves that Carl's reservation yields exactly one notification row, pairing
            // him with the open event.
            var reserved = Rows(BOTraining.GetUsersForTrainingTitleReservedUserNotifications(new List<Guid> { titleId })).Single();
            Assert.Equal((carl, trainingId), (Convert.ToInt32(reserved["user_id"]), (Guid)reserved["training_id"]));

            // Saves a new object of the given type for the test's mandator; Save sets its Id,
            // which the steps below read.
            ObjectModel NewObject(BOObjects.ObjectType type, string objectTitle)
            {
                var model = new ObjectModel { Type = type, Title = objectTitle, MandatorId = mandator.Id };
                model.Save(admin);
                return model;
            }
            // The Guid makes the focus title unique, since GetMainFocusesAssigned2TrainingTitles
            // below takes no mandator and the row is picked by id.
            var focus = NewObject(BOObjects.ObjectType.MainFocus, "Emergencies " + Guid.NewGuid());
            var subject = NewObject(BOObjects.ObjectType.TrainingAgendaSubject, "Resuscitation");
            // The focus is applied to the title through the business object, but the event gets it
            // by a direct update on the next line.
            Assert.True(BOTraining.ApplyMainFocusesToTrainingTitle(titleId, new List<Guid> { focus.Id.Value }));
            Sql("UPDATE tblTrainings SET mainFocus_id = @focus WHERE id = @trainingId", new { focus = focus.Id, trainingId });
            // One agenda day with one entry whose topic is the subject assigns the subject to the
            // event.
            Sql("INSERT INTO tblTrainingAgendaDays (id, training_id) VALUES (@day, @trainingId); INSERT INTO tblTrainingAgendaDayEntries (id, agendaDay_id, topic_id) VALUES (UUID(), @day, @subject)",
                new { day = Guid.NewGuid(), trainingId, subject = subject.Id });
            var eventFocus = Rows(BOTraining.GetMainFocusesAssigned2Trainings(titleId)).Single();
            // trainingCount is 1 because only the booked event was given the focus.
            Assert.Equal((focus.Id.Value, focus.Title, 1), ((Guid)eventFocus["id"], (string)eventFocus["title"], Convert.ToInt32(eventFocus["trainingCount"])));
            var titleFocus = Rows(BOTraining.GetMainFocusesAssigned2TrainingTitles()).Single(r => (Guid)r["id"] == focus.Id.Value);
            Assert.Equal(1, Convert.ToInt32(titleFocus["trainingTitleCount"]));
            // The expected value for the subject's id is the text "First aid in May", not the
            // subject's own title "Resuscitation".
            Assert.Equal(new Dictionary<Guid, string> { [subject.Id.Value] = "First aid in May" }, BOTraining.GetSubjectsAssignedToTrainingTitleEvents(titleId));
        }

        [Fact]
        public void FeedbackOfAnEventIsAskedFromItsParticipantsTiledCountedAndReported()
        {
            // The mandator setting is why Carl, who only booked, gets no open feedback while
            // participants do.
            var mandator = NewMandator("TrainingsRequireParticipationForPoll", "true");
            var admin = AppUser.Get(NewUser(mandator, "admin"), false);
            int ada = NewUser(mandator, "ada"), bob = NewUser(mandator, "bob"), carl = NewUser(mandator, "carl");
            // The event began three days ago, so by the test's dates it is over and its feedback
            // is due.
            var (title, training, _, trainer) = SaveTitleAndEvent(mandator, admin, DateTime.Today.AddDays(-3).AddHours(9));
            Guid trainingId = training.Id.Value, feedbackTest = Guid.NewGuid();
            // Links a feedback test to the title, open for one month after an event ends; this
            // month gives the availableTo value checked below.
            Sql("UPDATE tblTrainingTitles SET eventFeedback_id = @feedbackTest, eventFeedbackEndMonths = 1 WHERE id = @id", new { feedbackTest, id = title.Id });
            foreach (var (user, action) in new[] { (ada, BOTrainingAction.ActionType.PARTICIPATED), (bob, BOTrainingAction.ActionType.PARTICIPATED), (carl, BOTrainingAction.ActionType.BOOK) })
                BOTrainingAction.RegisterTrainingAction(user, admin.UserId, action, trainingId, null, null, false, null, null);
            // Ada gave her feedback on the event; Bob has not yet.
            Sql("INSERT INTO tblTasTestSessions (id, test_id, user_id, testSessionState, training_id, trainer_id, endDate) VALUES (UUID(), @feedbackTest, @ada, 4, @trainingId, @trainer, NOW())",
                new { feedbackTest, ada, trainingId, trainer });

            // Ada's finished session for this event removes it from her open feedback.
            Assert.Empty(Rows(BOTraining.GetUserTrainingsWithOpenFeedback(mandator.Id, ada, true)));
            var open = Rows(BOTraining.GetUserTrainingsWithOpenFeedback(mandator.Id, bob, true)).Single();
            // Bob has 0 of 1 feedbacks done; availableTo is the event's end date plus the title's
            // one month.
            Assert.Equal((trainingId, 0, 1, training.EndDate.Value.AddMonths(1)), ((Guid)open["id"], Convert.ToInt32(open["doneFeedbacks"]), Convert.ToInt32(open["neededFeedbacks"]), (DateTime)open["availableTo"]));
            // Carl only booked, and the mandator asks feedback of participants.
            Assert.Empty(Rows(BOTraining.GetUserTrainingsWithOpenFeedback(mandator.Id, carl, true)));
            // The translator passes keys through unchanged and at most 10 tiles are asked; exactly
            // one tile is expected for Bob.
            var tile = Assert.Single(BOTraining.GetTrainingFeedbackItemTileEntries(bob, mandator.Id, 10, key => key, "https://lms.test/", new Uri("https://lms.test/desk")));
            // MaxDate has a month added before the comparison with the end date plus one month, so
            // the test expects MaxDate to line up with the event's end.
            Assert.Equal((trainingId, title.Id.Value, 1, 0, training.EndDate.Value.AddMonths(1)), (tile.Id, tile.TrainingTitleId, tile.NeededFeedbacks, tile.SubmittedFeedbacks, tile.MaxDate.Value.AddMonths(1)));

            // The event and title queries give the same single row here, since the title has only
            // this one event so far.
            foreach (var stats in new[] { BOTraining.GetTrainingEventFeedbackStats(mandator.Id, trainingId, new List<Guid>(), new List<int>(), null, null),
                BOTraining.GetTrainingTitleFeedbackStats(mandator.Id, title.Id.Value, new List<Guid>(), new List<int>(), null, null) })
            {
                var row = Rows(stats).Single();
                // Two participants (Ada and Bob, but not Carl, who only booked) need two
                // feedbacks; Ada's one is submitted, leaving 2 − 1 = 1 open.
                Assert.Equal((2, 2, 1, 1), (Convert.ToInt32(row["participantCount"]), Convert.ToInt32(row["neededFeedbacks"]), Convert.ToInt32(row["submittedFeedbacks"]), Convert.ToInt32(row["openFeedbacks"])));
            }
            // Another event of the title without participants asks no feedback.
            Guid empty = Guid.NewGuid();
            // Inserted straight into the table with no bookings or participants.
            Sql("INSERT INTO tblTrainings (id, mandator_id, trainingTitle_id, title, beginDate, endDate) VALUES (@empty, @m, @title, 'Empty', NOW(), NOW())", new { empty, m = mandator.Id, title = title.Id });
            // The title stats now hold a row for each event; the empty event's row is picked by
            // its training_id.
            var emptyStats = Rows(BOTraining.GetTrainingTitleFeedbackStats(mandator.Id, title.Id.Value, new List<Guid>(), new List<int>(), null, null)).Single(r => (Guid)r["training_id"] == empty);
            Assert.Equal((0, 0), (Convert.ToInt32(emptyStats["neededFeedbacks"]), Convert.ToInt32(emptyStats["openFeedbacks"])));
            // Keys are compared as a sequence, so the mandator must have exactly this one title
            // with feedback.
            Assert.Equal(new[] { title.Id.Value }, BOItems.GetTrainingTitlesWithFeedback(mandator.Id).Keys);
            // Counting from ten days back, only the event with participants is listed, not the
            // empty one.
            Assert.Equal(new[] { trainingId }, BOItems.GetTrainingEventsWithFeedback(mandator.Id, DateTime.Today.AddDays(-10), null).Keys);

            // The trainer feedback report: Ada, Bob and Carl hold seats; Ada's session is the one feedback.
            Assert.Equal(3, BOTraining.GetActiveParticipants(admin.UserId, null, Guid.Empty, title.Id.Value, trainer, null, null, null).Rows.Count);
            // The trainer is the one returned by SaveTitleAndEvent, and the session found is Ada's
            // for the feedback test.
            var session = Rows(BOTraining.GetFeedbackSessions(null, trainingId, Guid.Empty, trainer, null, null, null)).Single();
            Assert.Equal((feedbackTest, ada), ((Guid)session["test_id"], Convert.ToInt32(session["user_id"])));
            // A random trainer id finds no session, so the result is filtered by trainer.
            Assert.Empty(Rows(BOTraining.GetFeedbackSessions(null, trainingId, Guid.Empty, Guid.NewGuid(), null, null, null)));
        }

        [Fact]
        public void LearnerCancelsOwnBookingAndAnotherLeavesTheWaitingList()
        {
            var mandator = NewMandator();
            var admin = AppUser.Get(NewUser(mandator, "admin"), false);
            int ada = NewUser(mandator, "ada"), bob = NewUser(mandator, "bob");
            // One seat and one waiting place: Ada's booking fills the seat and Bob's wait fills
            // the list.
            var training = SaveTitleAndEvent(mandator, admin, DateTime.Today.AddDays(20).AddHours(9), seats: 1, maxWaitList: 1).training;
            Guid trainingId = training.Id.Value;
            BOTrainingAction.RegisterTrainingAction(ada, admin.UserId, BOTrainingAction.ActionType.BOOK, trainingId, null, null, false, null, null);
            BOTrainingAction.RegisterTrainingAction(bob, admin.UserId, BOTrainingAction.ActionType.WAIT, trainingId, null, null, false, null, null);
            // The context data copies the event's title and dates, with a random organizer id.
            var data = new TrainingActionContextData { Title = training.Title, StartDate = training.StartDate, EndDate = training.EndDate, OrganizerId = Guid.NewGuid() };
            // Builds the action with the same user as both the context's user and the fixed
            // executing user, so the learner acts on their own booking.
            TrainingActionBase Action(int user, Func<TrainingActionContext, TrainingTests.FixedExecutingUser, TrainingActionBase> make) =>
                make(ActionContext(trainingId, mandator, AppUser.Get(user, false), data, user), new TrainingTests.FixedExecutingUser(AppUser.Get(user, false)));

            var cancel = Action(ada, (c, u) => new TrainingActionUserCancelSelfBooking(c, u, new TrainingActionRegistrar(), new ItemBookingActionRegistrar(), new TrainingMailFactory()));
            Assert.True(cancel.Execute().Success);
            // Status reads Ada's code back from the database after the action.
            Assert.Equal(BOTraining.BookingStatus.S60_CANCELLED.ToString(), Status(trainingId, ada));

            var leave = Action(bob, (c, u) => new TrainingActionUserDeleteSelfFromWaitingList(c, u, new TrainingActionRegistrar(), new ItemBookingActionRegistrar(), new TrainingMailFactory()));
            // CanExecute is checked before Execute, for Bob's leaving the waiting list.
            Assert.True(leave.CanExecute);
            Assert.True(leave.Execute().Success);
            // Bob returns to bookable rather than cancelled once he leaves the waiting list.
            Assert.Equal(BOTraining.BookingStatus.S20_BOOKABLE.ToString(), Status(trainingId, bob));
        }

        [Fact]
        public void BookingThroughTheAdminsTrainingActionMailsTheLearnerTheTrainingsTitleAndDate()
        {
            // Sets the mandator's sender address for the outgoing mail.
            var mandator = NewMandator("MailSenderAddress", "lms@acme.invalid");
            var admin = AppUser.Get(NewUser(mandator, "admin"), false);
            int ada = NewUser(mandator, "ada");
            // Gives Ada an email address so the mail has a recipient, which is checked below.
            Sql("UPDATE tblUsers SET email = 'ada@acme.invalid' WHERE user_id = @ada", new { ada });
            var start = DateTime.Today.AddDays(20).AddHours(9);
            var training = SaveTitleAndEvent(mandator, admin, start).training;
            // A fresh Guid in the subject lets TakeMail tell this mail apart from the other two
            // templates' mails.
            string subject = "Booked " + Guid.NewGuid();
            // The body's placeholders are filled from the event; the expected text below shows the
            // result.
            Template(mandator, "AdminTool.Inhalt.Trainings.UserList.BOOK", subject, "<p>{trainingTitle} on {startDate}</p>", admin.UserId);
            // The template goes to the current user, whom the action's mail names: the booked learner.
            Sql("UPDATE tblMailTemplates SET affectedUserReceive = 0, currentUserReceive = 1 WHERE mandator_id = @m AND codekey = 'AdminTool.Inhalt.Trainings.UserList.BOOK'", new { m = mandator.Id });
            // Each of these templates gets its own random subject, so their mails never match
            // TakeMail(subject).
            foreach (var codekey in new[] { "Process.Inhalt.Trainings.UserList.BOOK.ICS.REQUEST", "AdminTool.Inhalt.Trainings.UserList.BOOK.Admin" })
                Template(mandator, codekey, "Calendar " + Guid.NewGuid(), "<p>Calendar</p>", admin.UserId);

            // Books Ada alone (with a null Guid for her) on the event, loaded fresh by
            // BOTraining.Select and wrapped for the Pull workflow.
            var action = new BOTrainingAction(mandator, admin, BOTrainingAction.ActionType.BOOK, new Dictionary<int, Guid?> { [ada] = null },
                new BOTrainingAction.Training(BOTraining.Select(mandator.Id, training.Id.Value), BOTraining.WorkflowType.Pull), true, true, false, false);
            action.ExecuteAction();

            // Exactly one mail must hold the subject; it is removed after reading.
            string mail = TakeMail(subject);
            Assert.Contains("To: ada@acme.invalid", mail);
            // The start date appears formatted with "g" under the current culture, after the
            // event's title.
            Assert.Contains("First aid in May on " + start.ToString("g"), mail);
        }

        [Fact]
        public void CurriculumIsBookedWithAMailAndItsTrainingIsCancelledForItsLearner()
        {
            var mandator = NewMandator("MailSenderAddress", "lms@acme.invalid");
            var admin = AppUser.Get(NewUser(mandator, "admin"), false);
            var learner = AppUser.Get(NewUser(mandator, "learner"), false);
            Sql("UPDATE tblUsers SET email = 'learner@acme.invalid' WHERE user_id = @id", new { id = learner.UserId });
            var unit = Guid.NewGuid();
            // The learner is put into an organisation unit of the mandator before the curriculum
            // booking.
            Sql("INSERT INTO tblOrganisationUnits (id, mandator_id, name) VALUES (@unit, @m, 'Sales')", new { unit, m = mandator.Id });
            Sql("INSERT INTO tblUserOrganisationUnits (user_id, organisationUnit_id) VALUES (@id, @unit)", new { id = learner.UserId, unit });
            // Two events, 20 and 30 days ahead, each saved with its own SaveTitleAndEvent call.
            var events = new[] { SaveTitleAndEvent(mandator, admin, DateTime.Today.AddDays(20).AddHours(9)).training, SaveTitleAndEvent(mandator, admin, DateTime.Today.AddDays(30).AddHours(9)).training };
            var module = Guid.NewGuid();
            // The module is available from today for 60 days, which covers both events.
            Sql("INSERT INTO tblModules (id, mandator_id, title, titleForLearners, availableFrom, availableTo) VALUES (@module, @m, 'Leadership', 'Leadership', @from, @to)",
                new { module, m = mandator.Id, from = DateTime.Today, to = DateTime.Today.AddDays(60) });
            // The module's items are the two events' titles, in sort order 0 and 1.
            Sql("INSERT INTO tblModuleItems (module_id, item_id, sortOrder) VALUES (@module, @first, 0), (@module, @second, 1)",
                new { module, first = events[0].TrainingTitleID, second = events[1].TrainingTitleID });
            string subject = "Curriculum " + Guid.NewGuid();
            Template(mandator, "Learner.Curriculum.User.Command.BOOK", subject, "<p>Booked</p>", admin.UserId);
            // Contexts are built fresh on each call, one per event, with the learner as user and
            // the event's title id in the data.
            List<TrainingActionContext> Contexts() => events.Select(t => ActionContext(t.Id.Value, mandator, learner, new TrainingActionContextData
            {
                Title = t.Title, StartDate = t.StartDate, EndDate = t.EndDate, TrainingTitleId = t.TrainingTitleID, OrganizerId = Guid.NewGuid()
            }, learner.UserId)).ToList();
            // The recipient gives the curriculum mail its address and language 1031.
            var recipient = new MailRecipient { UserId = learner.UserId, Email = "learner@acme.invalid", LanguageId = 1031 };

            // The booking runs with BookingState.Request, for the module, for both event contexts
            // and for the learner.
            var booking = new CurriculumBookingDirectAction(new CurriculumBookingContext(Contexts(), learner.UserId, 1031, module, BookingState.Request, mandator.Id, learner.UserId, learner.LogonName)
                { MailRecipient = recipient }, new ItemBookingActionRegistrar());
            Assert.True(booking.Execute().Success);
            Assert.Contains("To: learner@acme.invalid", TakeMail(subject));
            // The test checks the second event's status, S30_BOOKED, after the curriculum booking.
            Assert.Equal(BOTraining.BookingStatus.S30_BOOKED.ToString(), Status(events[1].Id.Value, learner.UserId));

            // The curriculum's first training is cancelled for its learner through the user list's action on the same users table,
            // with its mails, though the action's data has no start date.
            string cancelled = "Cancelled " + Guid.NewGuid();
            // Each subject ends with its codekey, so TakeMail can find each of the three mails on
            // its own.
            foreach (var codekey in new[] { "AdminTool.Inhalt.Trainings.UserList.CANCEL", "AdminTool.Inhalt.Trainings.UserList.CANCEL.Admin", "Process.Inhalt.Trainings.UserList.CANCEL.ICS.CANCEL" })
                Template(mandator, codekey, cancelled + " " + codekey, "<p>Cancelled</p>", admin.UserId);
            // A new context for the first event, so the changes below do not touch the booking's
            // contexts.
            var context = Contexts()[0];
            // The start date is cleared and notification is turned on, so the cancel must still
            // run and send its mails without a start date.
            context.TrainingData.StartDate = null;
            context.SkipNotification = false;
            // TrainingActionByActionType picks the action for CANCEL from the context, and it is
            // run straight away.
            var cancel = context.TrainingActionByActionType(BOTrainingAction.ActionType.CANCEL).Execute();
            // cancel.Error becomes the failure message if the action does not succeed.
            Assert.True(cancel.Success, cancel.Error);
            Assert.Equal(BOTraining.BookingStatus.S60_CANCELLED.ToString(), Status(events[0].Id.Value, learner.UserId));
            // The calendar cancel mail is expected at the learner's address, found by its codekey
            // subject.
            Assert.Contains("To: learner@acme.invalid", TakeMail(cancelled + " Process.Inhalt.Trainings.UserList.CANCEL.ICS.CANCEL"));
        }
    }
}
