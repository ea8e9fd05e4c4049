/*
 * Tests for the training event model and the BOTraining helpers. Each test builds a
 * TrainingEventModel or plain values, calls one model or static method, and checks the result
 * against worked numbers taken from two fixed dates. The mandator from TestData supplies settings
 * and resource strings, so validation messages, formats and day-plan defaults come from
 * dictionaries set in each test. The virtual booking test also starts a local ViteroServer, and
 * the mandator's API settings point at it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Veldabex.BizObjects.Mapper.PrintTemplates;
using Veldabex.BizObjects.Model.PrintModels;
using Veldabex.BizObjects.VirtualClassRoom;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using ViteroServerStandIn;
using Xunit;
using AgendaEntry = Veldabex.Web.Model.AdminTool.ContentManagement.TrainingEventModel.TrainingEventAgendaEntry;
using OvernightOption = Veldabex.BizObjects.BOTraining.OvernightOption;

namespace Veldabex.BizObjects.Tests
{
    /// <summary>
    /// Tests in this class share only the two read-only dates below, so they do not depend on each
    /// other's order.
    /// </summary>
    public class TrainingModelTests
    {
        /// <summary>
        /// A fixed future start, 12 May 2030 09:00. The booking, validation, overnight and print
        /// cases all compute their expected values from it.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2030, 5, 12, 9, 0, 0);
        /// <summary>
        /// The end is two days later at 16:30, so the training spans three calendar days.
        /// </summary>
        private static readonly DateTime End = new DateTime(2030, 5, 14, 16, 30, 0);

        [Theory]
        [InlineData("{title} {startdate} {starttime}-{endtime}", "Sales {0} {1}-{2}")]
        [InlineData("", "Sales")]
        public void VirtualBookingTitleIsBuiltFromTheMandatorsPattern(string pattern, string expected)
        {
            // The 7 and 10 passed here are the same values as the mandator's customer id and the
            // training's room size below. The using block stops the server even when an assertion
            // fails.
            using (var server = new ViteroServer("registrar", "secret", new[] { 7 }, new[] { 10 }))
            {
                // The server must be started before the mandator reads its Url on the next line
                // and before the save call reaches it.
                server.Start();
                var mandator = TestData.Mandator(new Dictionary<string, string>
                {
                    { "NetucateAPIUrl", server.Url }, { "NetucateRegistrarName", "registrar" },
                    { "NetucateRegistrarPassword", "secret" }, { "NetucateCustomerId", "7" }, { "AutoBookingTitlePattern", pattern }
                });
                // Title and TitleForLearners differ on purpose. The expected booking titles start
                // with "Sales", which shows that the learner title fills {title}.
                var training = new TrainingEventModel { Title = "Sales internal", TitleForLearners = "Sales", IsVirtual = true, StartDate = Start, EndDate = End, RoomSize = 10 };

                // The save must set ActivityId and VirtualSessionCode on the model, because both
                // are read back after it.
                var result = training.SaveVirtualTrainingData(TestData.User(mandator));

                Assert.True(result.Success, result.Error);
                // The booking is read back through a fresh API built from the same mandator, so
                // the title is checked as the server stored it.
                var booking = VirtualClassRoomAPIFactory.CreateAPI(mandator).GetActivity(training.ActivityId.ToString());
                // For the first pattern the expected string becomes "Sales <start date> <start
                // time>-<end time>". The time placeholders are formatted with the current culture.
                // An empty pattern yields the bare learner title "Sales".
                Assert.Equal(string.Format(expected, Start.ToShortDateString(), Start.ToShortTimeString(), End.ToShortTimeString()), booking.Title);
                Assert.False(string.IsNullOrEmpty(training.VirtualSessionCode));
            }
        }

        /// <summary>
        /// Each row maps one input mistake to the single message expected. The last row, with null,
        /// is a valid event that must produce no messages.
        /// </summary>
        [Theory]
        [InlineData("Push", false, 0, null, null, "MaxParticipantsMandatory")]
        [InlineData("Pull", false, 0, "2030-05-13", null, "CompareLatestBookingEndDate")]
        [InlineData("Pull", false, 0, null, "2030-05-12 10:00", "CustomLatestCancellation")]
        [InlineData("Pull", true, -3000, null, null, "BookingInThePast")]
        [InlineData("Push", false, 0, "2030-05-01", "2030-05-10", null)]
        public void NewTrainingEventIsValidated(string workflow, bool isVirtual, int startShiftDays, string latestBooking, string latestCancellation, string expectedError)
        {
            // The keys double as the resource texts, so each error message equals its key and the
            // rows can name the expected error directly.
            var keys = new[] { "MaxParticipantsMandatory", "CompareLatestBookingEndDate", "CustomLatestCancellation" };
            // The past-booking message sits under a different resource prefix from the other three
            // keys.
            var resources = new Dictionary<string, string> { { "AdminTool.VirtualClassroom.Error.BookingInThePast", "BookingInThePast" } };
            foreach (var key in keys)
                resources["AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation." + key] = key;
            // The -3000 day shift in the virtual row puts the start years before today, while the
            // other rows keep the 2030 start.
            var training = new TrainingEventModel
            {
                Title = "Sales", IsVirtual = isVirtual, StartDate = Start.AddDays(startShiftDays), EndDate = End,
                CurrentWorkflow = (BOTraining.WorkflowType)Enum.Parse(typeof(BOTraining.WorkflowType), workflow),
                LatestBookingDate = latestBooking, LatestCancellation = latestCancellation
            };
            // Only the valid row gets a seat count, 12 under Guid.Empty. The Pull rows have no
            // seats yet expect no seat error, so the seat check fires only for the Push workflow.
            if (expectedError == null)
                training.Seats[Guid.Empty] = 12;

            // The user passed as the extra argument carries the mandator whose resources turn
            // message keys into text.
            var errors = training.Validate(new ValidationContext(training), TestData.User(TestData.Mandator(resources: resources))).Select(error => error.ErrorMessage);

            // The expected list has exactly one element, so any second error raised by the same
            // input also fails the test.
            Assert.Equal(expectedError == null ? new string[0] : new[] { expectedError }, errors);
        }

        [Fact]
        public void AgendaEntriesFollowEachOtherFromTheMandatorsDayStart()
        {
            // Day plans start at 08:30 and each new entry lasts 90 minutes, per these two mandator
            // settings.
            var mandator = TestData.Mandator(new Dictionary<string, string> { { "TrainingAgendaDayDefaultStartTime", "08:30" }, { "TrainingAgendaDefaultDuration", "90" } });
            // A new day starts with an empty agenda, so the first entry added takes the day's
            // start time.
            var day = new TrainingEventModel.TrainingEventAgendaDay(Guid.NewGuid(), 0);
            Assert.Empty(day.Agenda);
            var first = new AgendaEntry(AgendaEntry.AgendaType.welcome);
            var second = new AgendaEntry(AgendaEntry.AgendaType.manual) { IsScorable = true };

            // Order matters: each AddEntry places the entry after the last one already in the day.
            day.AddEntry(first, mandator);
            day.AddEntry(second, mandator);

            Assert.Equal(new TimeSpan(8, 30, 0), first.StartTime);
            // 08:30 plus the 90-minute default duration gives 10:00 for the second entry.
            Assert.Equal(new TimeSpan(10, 0, 0), second.StartTime);
            // Order ids start at 1 and count up in the order entries are added.
            Assert.Equal(new[] { 1, 2 }, new[] { first.OrderId, second.OrderId });
            // 90 minutes are two course units of 45 minutes.
            Assert.Equal(2f, second.CourseUnits);
            // 62 minutes over 45 is 1.377…, and the expected 1.3 shows that the value is cut to
            // one decimal, not rounded.
            Assert.Equal(1.3f, AgendaEntry.CalculateCourseUnits("62"));
        }

        /// <summary>
        /// Stored arrival and departure dates are given as day offsets from the training's start
        /// and end dates. The flag tells whether an overnight stay was requested.
        /// </summary>
        [Theory]
        [InlineData(0, 0, true, OvernightOption.ViaDate)]
        [InlineData(-1, 0, true, OvernightOption.DayBefore)]
        [InlineData(0, 1, true, OvernightOption.FollowingDay)]
        [InlineData(-1, 1, true, OvernightOption.DayBeforeAndFollowingDay)]
        [InlineData(0, 0, false, OvernightOption.NoOvernight)]
        [InlineData(-2, 0, true, OvernightOption.NotSpecified)]
        public void StoredOvernightStayIsReadAsTheOfferedOption(int startDays, int endDays, bool isRequired, OvernightOption expected)
        {
            // All six options are offered, so each row checks how the dates are classified, not
            // whether an option is filtered out.
            var offered = new List<OvernightOption> { OvernightOption.NotSpecified, OvernightOption.NoOvernight, OvernightOption.ViaDate,
                OvernightOption.DayBefore, OvernightOption.FollowingDay, OvernightOption.DayBeforeAndFollowingDay };

            // Rows: both offsets 0 give ViaDate; arrival one day early gives DayBefore; departure
            // one day late gives FollowingDay; both give DayBeforeAndFollowingDay. A false flag
            // gives NoOvernight whatever the dates. An arrival two days early matches no option
            // and falls back to NotSpecified.
            Assert.Equal(expected, BOTraining.GetOvernightOptionValue(Start.Date.AddDays(startDays), End.Date.AddDays(endDays), isRequired, Start, End, offered));
            // With nothing stored (all three values null), the result is null rather than any
            // option.
            Assert.Null(BOTraining.GetOvernightOptionValue(null, null, null, Start, End, new List<OvernightOption> { OvernightOption.ViaDate }));
        }

        [Fact]
        public void OrganizerIsFoundInTheUsersOrganisationUnitPaths()
        {
            var organizer = Guid.NewGuid();
            // The path is a slash-separated chain of upper-case GUIDs, and the organizer is the
            // second segment, not the first.
            var paths = new List<string> { "/" + Guid.NewGuid().ToString().ToUpper() + "/" + organizer.ToString().ToUpper() + "/" };

            // A match anywhere in the chain counts, and the lower-case Guid still matches the
            // upper-case text.
            Assert.True(BOTraining.IsUserOrganizer(paths, organizer));
            Assert.False(BOTraining.IsUserOrganizer(paths, Guid.NewGuid()));
        }

        [Fact]
        public void SchedulePrintIsFilledFromTheTrainingEvent()
        {
            // These two resources set the date and time formats that the mapper uses for
            // print.Date.
            var mandator = TestData.Mandator(resources: new Dictionary<string, string> { { "ShortDateFormatString", "dd.MM.yyyy" }, { "TimeOnlyString", "HH:mm" } });
            var training = new TrainingEventModel { Title = "Sales internal", TitleForLearners = "Sales", Tag = "S-01", Location = "Munich", StartDate = Start, EndDate = End };

            // Map returns a general print model, so the test casts it to the schedule model to
            // read its fields.
            var print = (SchedulePrintModel)new SchedulePrintMapper(TestData.User(mandator)).Map(training);

            Assert.Equal("Sales", print.Title);
            Assert.Equal("S-01", print.Tag);
            Assert.Equal("Munich", print.TrainingLocationTitle);
            // The date line is start date and time, " - ", then end date and time, with both ends
            // formatted by the mandator's patterns.
            Assert.Equal("12.05.2030 09:00 - 14.05.2030 16:30", print.Date);
            // The training has no agenda days, so the schedule is empty, not null.
            Assert.Empty(print.ScheduleDays);
            // A training with only a start date (its end left at the default DateTime) makes Map
            // throw instead of producing a print model.
            Assert.Throws<ArgumentOutOfRangeException>(() => new SchedulePrintMapper(TestData.User(mandator)).Map(new TrainingEventModel { StartDate = Start }));
        }
    }
}
