/*
 * Tests for the booking and training actions, the agenda-planning comparers and the personal-data
 * print mapper. The actions receive recording implementations of their registrar, executing-user
 * and mail-factory interfaces, so no database or mail server is touched. Each test then compares
 * the recorded calls, in order, with the exact sequence it expects. BookingContext builds the
 * shared context with learner 12 and executing user 7. KnownMandator puts a mandator into
 * BOMandator's static cache so that code looking it up by id finds it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.ItemBooking.Actions;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.AttachmentGenerators;
using Veldabex.BizObjects.Mapper.PrintTemplates;
using Veldabex.BizObjects.Model.AdminTool;
using Veldabex.BizObjects.Model.PrintModels;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.Core.Enums;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    public class TrainingTests
    {
        /// <summary>Keeps what the actions register instead of writing it to the database.</summary>
        private class RecordingBookingRegistrar : IItemBookingActionRegistrar
        {
            /// <summary>
            /// Each tuple is (call kind, learner id, state, executing user id). Assertions compare
            /// the whole list, so both the order and the number of calls are checked.
            /// </summary>
            public readonly List<(string, int, BookingState, int)> Registered = new List<(string, int, BookingState, int)>();

            public bool RegisterUserItemRequest(IItemBookingContext bookingContext, BookingState state, int executingUserId)
            {
                // Every method returns true, so the actions under test always see the registration
                // succeed.
                Registered.Add(("request", bookingContext.UserId, state, executingUserId));
                return true;
            }

            public bool RegisterUserItemBookingStatus(IItemBookingContext bookingContext, BookingState state, int executingUserId)
            {
                Registered.Add(("status", bookingContext.UserId, state, executingUserId));
                return true;
            }

            public bool RegisterDirectAssignment(IItemBookingContext bookingContext)
            {
                // Direct assignments carry no state or executing user, so the tuple holds
                // Undefined and 0.
                Registered.Add(("assignment", bookingContext.UserId, BookingState.Undefined, 0));
                return true;
            }

            public bool UnregisterDirectAssignment(int userId, Guid itemId)
            {
                // Only the user id is recorded; the item id is dropped.
                Registered.Add(("unassignment", userId, BookingState.Undefined, 0));
                return true;
            }
        }

        /// <summary>The executing user known by logon, with the functions the test grants.</summary>
        internal class FixedExecutingUser : IActionExecutingUser
        {
            private readonly AppUser _user;
            private readonly bool _resolvesLogon;

            /// <param name="resolvesLogon">false: the logon names no user, so nothing is written to the action log.</param>
            public FixedExecutingUser(AppUser user, bool resolvesLogon = true)
            {
                _user = user;
                _resolvesLogon = resolvesLogon;
            }

            /// <summary>
            /// The logon is ignored, so every check answers for the one wrapped user and the
            /// functions granted to it.
            /// </summary>
            public bool UserHasFunction(string userLogon, Function functionToCheck) => _user.HasFunction(functionToCheck);
            public Mandator ActionMandator(Guid mandatorId) => _user.Mandator;
            /// <summary>
            /// This is the only member that honours the resolvesLogon flag; the rest always use the
            /// wrapped user.
            /// </summary>
            public AppUser ExecutingUser(string userLogon) => _resolvesLogon ? _user : null;
            public Func<string, string> UserResourceLookup(string userLogon) => _user.ResourceString;
            public Func<string, object[], string> UserResourceLookupFormat(string userLogon) => _user.ResourceStringFormat;
            public int UserId(string userLogon) => _user.UserId;
            /// <summary>
            /// The body is empty, so calls to log an action record nothing.
            /// </summary>
            public void LogAction(Guid mandatorId, string userLogon, EnumAction action, string description, int executionTimeMs = 0,
                Guid? effectedObjectId = null, Guid? effectedObjectId2 = null, int? effectedObjectIntId = null, int? effectedObjectIntId2 = null)
            {
            }
        }

        /// <summary>Hands out senders that note the template and recipient of each mail.</summary>
        private class RecordingMailFactory<TContext> : IMailSenderFactory<TContext>
        {
            /// <summary>
            /// Each tuple is (mail code key, recipient user id), one per SendEmail call.
            /// </summary>
            public readonly List<(string, int)> Sent = new List<(string, int)>();

            /// <summary>
            /// Every call returns a new Sender bound to the factory, so mails from all senders land
            /// in the factory's single list.
            /// </summary>
            public IMailSender GetMailSender(string codeKey, TContext context) => new Sender(this, codeKey);

            private class Sender : IMailSender
            {
                private readonly RecordingMailFactory<TContext> _factory;
                private readonly string _codeKey;

                public Sender(RecordingMailFactory<TContext> factory, string codeKey)
                {
                    _factory = factory;
                    _codeKey = codeKey;
                }

                public Veldabex.Core.Result<bool> SendEmail(MailRecipient recipient, System.Net.Mail.LinkedResource logo = null, int? userId = null, string contentType = null,
                    string attachment = null, IAttachmentGenerator attachmentGenerator = null)
                {
                    // The code key is the one passed to GetMailSender. The logo, content type and
                    // attachment arguments are not recorded.
                    _factory.Sent.Add((_codeKey, recipient.UserId));
                    return Veldabex.Core.Result.Ok(true);
                }
            }
        }

        /// <summary>Keeps the training actions instead of writing them to the database.</summary>
        private class RecordingTrainingRegistrar : ITrainingActionRegistrar
        {
            /// <summary>
            /// Only the action type is kept, so tests can check which training action ran but not
            /// with which arguments.
            /// </summary>
            public readonly List<BOTrainingAction.ActionType> Actions = new List<BOTrainingAction.ActionType>();

            public Guid RegisterAction(int userId, int executingUserId, BOTrainingAction.ActionType actionType, Guid itemId, bool noCreditpoints,
                string reason, string expectations, Dictionary<int, string> virtualClassroomSessionCodes = null, Guid? organisationUnitId = null,
                BOTraining.HybridParticipation? hybridParticipation = null, int? educationTime = null)
            {
                Actions.Add(actionType);
                // A new Guid is returned for each call, as the registered action id.
                return Guid.NewGuid();
            }
        }

        [Fact]
        public void ApprovalOfATrainingWithoutSeatLimitBooksTheLearner()
        {
            var trainings = new RecordingTrainingRegistrar();
            // The approving admin is granted ProcessBookingConfirmPending, which the approval of a
            // pending request is given here.
            var admin = new FixedExecutingUser(TestData.User(TestData.Mandator(), Gender.Female, Function.ProcessBookingConfirmPending));
            var factory = new TrainingBookingActionFactory(TestData.User(TestData.Mandator()), admin, new RecordingBookingRegistrar(), trainings, new RecordingMailFactory<ITrainingActionContext>());
            // No seat limit is set in the context data, and the dates lie a few days ahead of now.
            var data = new TrainingActionContextData { Title = "Balance sheets", StartDate = DateTime.Now.AddDays(3), EndDate = DateTime.Now.AddDays(4), OrganizerId = Guid.NewGuid() };
            // 12 and 1031 are the same learner and 1031 values that BookingContext uses. The
            // request starts in the Request state.
            var context = factory.CreateBookingContext(12, 1031, Guid.NewGuid(), BookingState.Request, "", "", BOTraining.OvernightOption.NotSpecified, data, null);

            Assert.True(factory.CreateAction(context, BOUserItemBookings.ActionType.APPROVE).Execute().Success);
            // Approval must register exactly one training action, and it must be BOOK.
            Assert.Equal(BOTrainingAction.ActionType.BOOK, Assert.Single(trainings.Actions));
        }

        private static ItemBookingContext BookingContext(BookingState state)
        {
            // This shared context has learner 12 and executing user 7, as the recorded tuples (…,
            // 12, state, 7) show.
            return new ItemBookingContext(12, 1031, Guid.NewGuid(), state, Guid.NewGuid(), 7, "acme\\ada");
        }

        [Theory]
        [InlineData(BookingState.InProgress, true)]
        [InlineData(BookingState.Denied, true)]
        [InlineData(BookingState.Restart, true)]
        [InlineData(BookingState.Request, false)]
        [InlineData(BookingState.Booked, false)]
        public void RemoveActionRunsOnOpenRequestsAndRegistersTheRemoval(BookingState state, bool allowed)
        {
            var registrar = new RecordingBookingRegistrar();
            var action = new ItemBookingRemoveAction(BookingContext(state), registrar, new FixedExecutingUser(TestData.User(TestData.Mandator())));

            Assert.Equal(allowed, action.CanExecute);
            var result = action.Execute();

            Assert.Equal(allowed, result.Success);
            // A removal registers the request first, then the status, both with Removed. A refused
            // removal registers nothing.
            Assert.Equal(allowed ? new[] { ("request", 12, BookingState.Removed, 7), ("status", 12, BookingState.Removed, 7) } : new (string, int, BookingState, int)[0], registrar.Registered);
        }

        [Fact]
        public void AgendaPlanningComparesLearningTargetsByDescriptionAndSubjectsByTitle()
        {
            // Learning targets compare by description, so this object and the next one are equal
            // despite their different titles.
            var target = new ObjectModel { Title = "Target", Description = "Reads a balance sheet" };
            var sameDescription = new ObjectModel { Title = "Other title", Description = "Reads a balance sheet" };
            var protocolType = new ProtocolTypeModel { Title = "Target", Description = "Reads a balance sheet" };

            Assert.True(BOTrainingAgendaPlanning.LearningTargetAndSkillViewComparer.Equals(target, sameDescription));
            // Equal objects must hash alike for the comparer to work in sets and dictionaries, so
            // the hashes are checked as well.
            Assert.Equal(BOTrainingAgendaPlanning.LearningTargetAndSkillViewComparer.GetHashCode(target),
                BOTrainingAgendaPlanning.LearningTargetAndSkillViewComparer.GetHashCode(sameDescription));
            // Another kind of object with the same description stays distinct.
            Assert.False(BOTrainingAgendaPlanning.LearningTargetAndSkillViewComparer.Equals(target, protocolType));
            // The same type with a different description is not equal.
            Assert.False(BOTrainingAgendaPlanning.LearningTargetAndSkillViewComparer.Equals(target, new ObjectModel { Description = "Writes one" }));

            // The subject comparer uses the title instead, so these two with the same description
            // but different titles differ.
            Assert.False(BOTrainingAgendaPlanning.SubjectViewComparer.Equals(target, sameDescription));
            // Same title with a different description is equal under the subject comparer.
            Assert.True(BOTrainingAgendaPlanning.SubjectViewComparer.Equals(target, new ObjectModel { Title = "Target", Description = "else" }));
        }

        /// <summary>Makes the mandator known to BOMandator.GetMandator without reading the database.</summary>
        private static Mandator KnownMandator(Dictionary<string, string> resources, string name = "acme")
        {
            var mandator = TestData.Mandator(resources: resources, name: name);
            // Reflection reads the private static _mandators cache. The entry is never removed, so
            // it stays for later tests in the same process.
            var cache = (ConcurrentDictionary<Guid, Mandator>)typeof(BOMandator).GetField("_mandators", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            cache[mandator.Id] = mandator;
            return mandator;
        }

        [Fact]
        public void PersonalDataPrintFillsTheDescriptionPlaceholdersAndContacts()
        {
            // The name "northwind" is what {mandatorname} must print.
            var mandator = KnownMandator(new Dictionary<string, string>
            {
                { "UserPersonalData.PrintDate", "Printed" },
                { "ShortDateFormatString", "yyyy-MM-dd" },
                { "UserPersonalData.Description", "Data of {firstname} {lastname} ({username}) at {mandatorname}" },
                { "AdminTool.Teilnehmer.Geschlecht.Male", "male" }
            }, "northwind");
            var printingUser = TestData.User(mandator);
            // Birthday is null and the private contact has no zip code or country, so those
            // printed fields must come out empty.
            var source = new UserModel
            {
                UserID = 42, Mandator_Id = mandator.Id, Logon = "jdoe", FirstName = "John", LastName = "Doe", Gender = Gender.Male,
                InternalID = "E-17", ExternalID = "R-9", Birthday = null,
                BusinessContact = new BOUser.ContactData { Street = "Main St", Number = "5", ZipCode = "10115", Town = "Berlin", CountryValue = BOUser.ContactData.Country.DE, EMail = "john@northwind.test" },
                PrivateContact = new BOUser.ContactData { Street = "Elm Rd", Number = "2b", Town = "Potsdam", Phone = "0331 1" }
            };

            var mapper = new UserPersonalDataPrintMapper(printingUser);
            var model = (UserPersonalDataPrintModel)mapper.Map(source);

            Assert.Equal("UserPersonalData", mapper.TemplateCodeName);
            // The print date is the resource text, ": ", then today's date in the mandator's short
            // date format.
            Assert.Equal("Printed: " + DateTime.Now.ToString("yyyy-MM-dd"), model.PrintDate);
            Assert.Equal("Data of John Doe (jdoe) at northwind", model.Description);
            Assert.Equal("male", model.Gender);
            // A null birthday prints as an empty string.
            Assert.Equal(("E-17", "R-9", ""), (model.EmployeeID, model.RegisterNumber, model.Birthday));
            // Street and number are joined with one space. The country enum value DE prints as its
            // name.
            Assert.Equal(("Main St 5", "10115", "Berlin", "DE", "john@northwind.test"), (model.BussinessContacts[0].StreetAndNumber, model.BussinessContacts[0].ZipCode,
                model.BussinessContacts[0].Town, model.BussinessContacts[0].Country, model.BussinessContacts[0].Email));
            // The private contact has no country, so it prints as empty.
            Assert.Equal(("Elm Rd 2b", "Potsdam", "", "0331 1"), (model.PrivateContacts[0].StreetAndNumber, model.PrivateContacts[0].Town, model.PrivateContacts[0].Country, model.PrivateContacts[0].Phone));

            // Another source type is not mapped, and an unspecified gender prints nothing.
            Assert.Null(mapper.Map("not a user"));
            source.Gender = Gender.not_specified;
            // A gender of not_specified prints as an empty string, not a resource lookup.
            Assert.Equal(string.Empty, ((UserPersonalDataPrintModel)mapper.Map(source)).Gender);
        }

        [Theory]
        [InlineData(BookingState.Request, true)]
        [InlineData(BookingState.Denied, true)]
        [InlineData(BookingState.Booked, false)]
        [InlineData(BookingState.Removed, false)]
        public void ApproveActionBooksOpenOrDeniedRequestsAndMailsTheLearner(BookingState state, bool allowed)
        {
            var registrar = new RecordingBookingRegistrar();
            var mails = new RecordingMailFactory<IItemActionContext>();
            var context = BookingContext(state);
            // Approval mails this recipient, and recipient 12 is what the mail assertion expects.
            context.MailRecipient = new MailRecipient { UserId = 12 };
            var action = new ItemBookingApproveAction(context, registrar, new FixedExecutingUser(TestData.User(TestData.Mandator())), mails);

            Assert.Equal(BOUserItemBookings.ActionType.APPROVE, action.ActionType);
            Assert.Equal(allowed, action.CanExecute);
            Assert.Equal(allowed, action.Execute().Success);

            // A successful approval registers the request, then the status as Booked, then a
            // direct assignment of the item to the learner.
            Assert.Equal(allowed
                ? new[] { ("request", 12, BookingState.Booked, 7), ("status", 12, BookingState.Booked, 7), ("assignment", 12, BookingState.Undefined, 0) }
                : new (string, int, BookingState, int)[0], registrar.Registered);
            // One approval mail goes to the learner, under the education-catalog APPROVE key.
            Assert.Equal(allowed ? new[] { ("Learner.EduCatalog.Main.Admin.Command.APPROVE", 12) } : new (string, int)[0], mails.Sent);
        }

        /// <summary>
        /// Denial needs both an open Request state and a non-empty reason. The item type picks the
        /// reject mail key: Training uses the training key, other items use the education-catalog
        /// key.
        /// </summary>
        [Theory]
        [InlineData(BookingState.Request, "no seats left", ItemType.Training, "Learner.Trainings.Main.User.Command.REJECT")]
        [InlineData(BookingState.Request, "no seats left", ItemType.Document, "Learner.EducationCatalog.Main.User.Command.REJECT")]
        [InlineData(BookingState.Request, "", ItemType.Document, null)]
        [InlineData(BookingState.Booked, "no seats left", ItemType.Document, null)]
        public void DenyActionNeedsAnOpenRequestAndAReasonAndSendsTheRejectMailOfTheItemType(BookingState state, string reason, ItemType itemType, string mail)
        {
            var registrar = new RecordingBookingRegistrar();
            var itemMails = new RecordingMailFactory<IItemActionContext>();
            var trainingMails = new RecordingMailFactory<ITrainingActionContext>();
            var context = BookingContext(state);
            context.Reason = reason;
            context.MailRecipient = new MailRecipient { UserId = 12 };
            // The executing user's logon resolves to no user here, and the deny still has to
            // succeed.
            var action = new ItemBookingDenyAction(context, registrar, new FixedExecutingUser(TestData.User(TestData.Mandator()), false), itemMails, trainingMails, itemType);

            Assert.Equal(mail != null, action.CanExecute);
            Assert.Equal(mail != null, action.Execute().Success);

            // A denial registers the request, then the status, both as Denied.
            Assert.Equal(mail != null ? new[] { ("request", 12, BookingState.Denied, 7), ("status", 12, BookingState.Denied, 7) } : new (string, int, BookingState, int)[0], registrar.Registered);
            // Mails from both factories are merged, so the assertion checks only the key and
            // recipient, not which factory sent the mail.
            var sent = new List<(string, int)>(itemMails.Sent);
            sent.AddRange(trainingMails.Sent);
            Assert.Equal(mail != null ? new[] { (mail, 12) } : new (string, int)[0], sent);
        }
}
}
