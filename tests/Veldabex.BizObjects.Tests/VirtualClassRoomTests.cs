/*
 * Tests drive the virtual classroom API against a local ViteroServer, which each test class
 * instance starts and disposes. One test creates a user, books them into an activity and deletes
 * it again. The other checks that refused calls are reported through LastErrorCode and LastError,
 * and that logged requests omit passwords. Every client is built from mandator settings that point
 * at the server's URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldabex.BizObjects.VirtualClassRoom;
using ViteroServerStandIn;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    public class VirtualClassRoomTests : IDisposable
    {
        /// <summary>
        /// The registrar name, password and customer id 7 given here must match the mandator
        /// settings that Api passes. The room sizes 10 and 25 are what GetRoomSizes is expected to
        /// return.
        /// </summary>
        private readonly ViteroServer _server = new ViteroServer("registrar", "secret", new[] { 7 }, new[] { 10, 25 });

        public VirtualClassRoomTests()
        {
            _server.Start();
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        /// <summary>
        /// Only the password can vary, so a test can build a client whose credentials the server
        /// refuses.
        /// </summary>
        private IVirtualClassRoomAPI Api(string password = "secret")
        {
            return VirtualClassRoomAPIFactory.CreateAPI(TestData.Mandator(new Dictionary<string, string>
            {
                { "NetucateAPIUrl", _server.Url }, { "NetucateRegistrarName", "registrar" },
                { "NetucateRegistrarPassword", password }, { "NetucateCustomerId", "7" }
            }));
        }

        [Fact]
        public void UserIsCreatedBookedIntoAnActivityAndTheBookingDeleted()
        {
            var api = Api();
            string userId = api.AddUser(new ViteroUser(null, "ada", "Ada", "Lovelace", "ada@example.org"), "acme");
            Assert.False(string.IsNullOrEmpty(userId), api.LastError);
            // Looking up "ADA" after creating "ada" expects the login lookup to ignore case.
            Assert.Equal(userId, api.GetUserID("ADA", "acme"));

            IVirtualClassRoomActivity activity = new VirtualClassRoomActivity
            {
                Title = "Kick-off", Start = DateTime.Today.AddDays(7).AddHours(9), End = DateTime.Today.AddDays(7).AddHours(11), RoomSize = 10
            };
            // Both sizes are offered for the empty slot a week ahead. Once a 10-seat room is
            // booked there, only 25 is expected to remain.
            Assert.Equal(new[] { 10, 25 }, api.GetRoomSizes(ref activity));
            Assert.True(api.AddActivity(ref activity), api.LastError);
            // The group id filled in by AddActivity is passed as text. With these flags the user
            // is expected back as trainer, as asserted below.
            Assert.True(api.RegisterUser(activity.ActivityID, userId, activity.GroupID.ToString(), true, false, false), api.LastError);

            var booked = api.GetActivity(activity.ActivityID);
            Assert.Equal("Kick-off", booked.Title);
            Assert.Equal(activity.Start, booked.Start);
            var trainer = api.GetRegisteredUsers(activity.ActivityID).Single();
            Assert.Equal("Ada", trainer.FirstName);
            Assert.Equal(VirtualClassRoomUserRoleType.trainer, trainer.UserRoleType);
            // The join URL is expected on the same host, with the services path replaced by the
            // start page and a session code.
            Assert.StartsWith(_server.Url.Replace("services", "start.htm?sessionCode="), api.GetJoinURL(activity.ActivityID, userId));
            Assert.Equal(new[] { 25 }, api.GetRoomSizes(ref activity));

            Assert.True(api.DeleteActivity(activity.ActivityID), api.LastError);
            // A missing activity yields null and code 506, the same code a missing booking gives
            // below.
            Assert.Null(api.GetActivity(activity.ActivityID));
            Assert.Equal(506, api.LastErrorCode);
            Assert.Empty(api.GetRegisteredUsers(activity.ActivityID));
        }

        [Fact]
        public void RefusedCallsAreReportedAsErrors()
        {
            var api = Api();
            // A user without an email address is refused with code 303.
            Assert.True(string.IsNullOrEmpty(api.AddUser(new ViteroUser(null, "ada", "Ada", "Lovelace", null), "acme")));
            Assert.Equal(303, api.LastErrorCode);

            // A refused create-user request is logged without the user's password.
            var memory = new log4net.Appender.MemoryAppender();
            var logger = (log4net.Repository.Hierarchy.Logger)log4net.LogManager.GetLogger(typeof(ViteroAPI)).Logger;
            bool configured = logger.Hierarchy.Configured;
            // Marking the hierarchy configured lets events reach the attached memory appender. The
            // finally block restores the previous state so other tests are unaffected.
            logger.Hierarchy.Configured = true;
            logger.AddAppender(memory);
            try
            {
                Assert.False(string.IsNullOrEmpty(api.AddUser(new ViteroUser(null, "bob", "Bob", "Baker", "bob@example.org"), "acme")));
                // Creating login "bob" a second time is refused. That refusal logs the request,
                // whose text must not contain the password.
                Assert.True(string.IsNullOrEmpty(api.AddUser(new ViteroUser(null, "bob", "Bob", "Baker", "bob@example.org") { Password = "Tr0ub4dor" }, "acme")));
            }
            finally
            {
                logger.RemoveAppender(memory);
                logger.Hierarchy.Configured = configured;
            }
            Assert.Contains(memory.GetEvents(), e => e.RenderedMessage.Contains("createUserRequest"));
            Assert.DoesNotContain(memory.GetEvents(), e => e.RenderedMessage.Contains("Tr0ub4dor"));

            Assert.False(api.UnregisterUser("4711", "1"));
            Assert.Equal(506, api.LastErrorCode);
            Assert.Contains("booking does not exist", api.LastError);

            // With a wrong password the client gets an empty list and code -1 rather than an
            // exception.
            var intruder = Api("wrong");
            Assert.Empty(intruder.GetUsersList());
            Assert.Equal(-1, intruder.LastErrorCode);
        }
    }
}
