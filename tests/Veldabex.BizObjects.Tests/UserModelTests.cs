/*
 * Tests the user-side business objects: password rules read from mandator settings, per-user
 * authorization by owner, global right and organisation units, the starting rights of a new
 * object, and logon name, resource and date formatting. Each test builds its own mandator and
 * users through the TestData helpers. The only shared values are the two unit ids, so the tests
 * can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Veldabex.BizObjects.Authorization;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.User;
using Veldabex.BizObjects.Users;
using Veldabex.Core.Enums;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    public class UserModelTests
    {
        /// <summary>
        /// Random unit ids for each run. Users join these units, and permission dictionaries are
        /// keyed by them, so only their identity matters.
        /// </summary>
        private static readonly Guid Sales = Guid.NewGuid();
        private static readonly Guid Support = Guid.NewGuid();

        /// <summary>
        /// Minimal IAuthorized target. Its two defaults differ (Edit for units, View global), so
        /// the initial-authorization test can tell which default went where.
        /// </summary>
        private class Document : IAuthorized
        {
            public Authorization.Authorization Authorization { get; set; }

            public Right OrgUnitRightDefaultValue => Right.Edit;

            public Right GlobalRightDefaultValue => Right.View;
        }

        [Fact]
        public void PasswordIsCheckedAgainstTheMandatorsRules()
        {
            // Minimum length 8 with digits required, plus an error text whose {0} is later filled
            // with that length.
            var mandator = TestData.Mandator(
                new Dictionary<string, string> { ["Password.MinLength"] = "8", ["Password.MustContainDigits"] = "true" },
                new Dictionary<string, string> { ["User.ChangePassword.Error.TooShort"] = "At least {0} characters" });
            var settings = new PasswordSettings(mandator.GetSetting);
            var checker = new PasswordChecker(settings);

            // "abc" is also short and has no digit, yet NotEqual is expected. The case-sensitive
            // mismatch is therefore reported before any rule.
            Assert.Equal(PasswordCheck.NotEqual, checker.CheckPassword("abc", "ABC"));
            // The one-argument form checks only the rules: "abc1" has a digit but 4 < 8
            // characters.
            Assert.Equal(PasswordCheck.TooShort, checker.CheckPassword("abc1"));
            Assert.Equal(PasswordCheck.ContainNoDigits, checker.CheckPassword("abcdefgh", "abcdefgh"));
            Assert.Equal(PasswordCheck.Ok, checker.CheckPassword(TestData.User(mandator), null, "abcdefg1", "abcdefg1"));
            // The resource text "At least {0} characters" gets the configured minimum, 8, giving
            // the asserted message.
            var result = ChangePasswordResult.GetResult(settings, PasswordCheck.TooShort, mandator.ResourceString);
            Assert.Equal("User.ChangePassword.Error.TooShort", result.ErrorResourceKey);
            Assert.Equal("At least 8 characters", result.UserError);
        }

        [Fact]
        public void PasswordCheckTakesTheUserFromItsInfo()
        {
            var mandator = TestData.Mandator(new Dictionary<string, string> { ["Password.MustContainSpecialCharacters"] = "true" });
            var info = new AppUserInfo(TestData.User(mandator, Gender.Female, Function.OUItems));
            var checker = new PasswordChecker(new PasswordSettings(mandator.GetSetting));

            Assert.True(info.HasFunction(Function.OUItems));
            // The space in "plain words" does not count as a special character; the hyphen in
            // "plain-words" does.
            Assert.Equal(PasswordCheck.ContainsNoSpecialChar, checker.CheckPassword(info, null, "plain words"));
            Assert.Equal(PasswordCheck.Ok, checker.CheckPassword(info, null, "plain-words"));
        }

        [Fact]
        public void ActionIsAuthorizedForOwnerGlobalRightAndOrganisationUnits()
        {
            var mandator = TestData.Mandator();
            var salesUser = TestData.User(mandator, new[] { Sales });
            var supportUser = TestData.User(mandator, new[] { Support });
            // Global View, owner 42, and Edit granted to the Sales unit only.
            var authorization = new Authorization.Authorization(Right.View, 42, new Dictionary<Guid, Right> { [Sales] = Right.Edit });

            // The unit grant lifts the sales user to Edit but not to FullAccess.
            Assert.True(authorization.IsActionAuthorized(salesUser, Right.Edit));
            Assert.False(authorization.IsActionAuthorized(salesUser, Right.FullAccess));
            // The support user is in no granted unit, so only the global View applies.
            Assert.True(authorization.IsActionAuthorized(supportUser, Right.View));
            Assert.False(authorization.IsActionAuthorized(supportUser, Right.Edit));
            // The global right is None and there are no unit entries, so FullAccess here can come
            // only from ownership.
            Assert.True(new Authorization.Authorization(Right.None, 7, new Dictionary<Guid, Right>()).IsActionAuthorized(supportUser, Right.FullAccess));
            Assert.False(new Authorization.Authorization(true).IsActionAuthorized(salesUser, Right.View));
        }

        [Fact]
        public void NewObjectGivesTheCreatorsOrganisationUnitsTheirDefaultRight()
        {
            var mandator = TestData.Mandator();
            var creator = TestData.User(mandator, new[] { Sales, Support });
            var document = new Document();

            // The expected values show the owner set to the creator, the global default taken from
            // GlobalRightDefaultValue, and every unit of the creator given
            // OrgUnitRightDefaultValue.
            Authorization.Authorization.SetInitialAuthorizationValues(document, creator);

            Assert.Equal(creator.UserId, document.Authorization.OwnerId);
            Assert.Equal(Right.View, document.Authorization.Global);
            Assert.Equal(new Dictionary<Guid, Right> { [Sales] = Right.Edit, [Support] = Right.Edit }, document.Authorization.OrganisationUnitsPermissions);
        }

        [Fact]
        public void ExecutingUserIsKnownByMandatorQualifiedLogon()
        {
            // Resource with a short-date placeholder, used by ResourceStringFormat below.
            var user = TestData.User(TestData.Mandator(resources: new Dictionary<string, string> { ["Booking.Done"] = "Booked on {0:d}" }));
            var rows = new DataTable();
            rows.Columns.Add("startDate", typeof(DateTime));
            rows.Rows.Add(new DateTime(2026, 3, 5, 14, 30, 0));
            // The second row holds DBNull to exercise the empty-value path of GetDateTimeString.
            rows.Rows.Add(DBNull.Value);

            // A bare name without a mandator part is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => new ActionExecutingUser().UserId("ada"));
            // The logon name is the mandator name, a backslash, then the user name.
            Assert.Equal("acme\\ada", user.LogonName);
            Assert.Equal("Booked on 05.03.2026", user.ResourceStringFormat("Booking.Done", new DateTime(2026, 3, 5)));
            Assert.Equal("05.03.2026 14:30", user.GetDateTimeString(rows.Rows[0], "startDate"));
            // A DBNull date column yields an empty string rather than an exception.
            Assert.Equal("", user.GetDateTimeString(rows.Rows[1], "startDate"));
        }

        [Fact]
        public void UserSortAndPasswordExpiryNeedNoDatabase()
        {
            // Column and direction are matched by name. An unknown column falls back to last name,
            // and the direction is still applied.
            Assert.Equal(BOUser.SortSpec.EmailDesc, BOUser.DetermineSortSpecTraining("email", "desc"));
            Assert.Equal(BOUser.SortSpec.LastNameAsc, BOUser.DetermineSortSpecTraining("unknown", "asc"));
            Assert.False(BOUser.PasswordExpired(TestData.Mandator(), "ada"));
            // With expiry days set to -1, even a password last set in 2020 does not count as
            // expired.
            Assert.False(BOUser.PasswordExpired(TestData.Mandator(new Dictionary<string, string> { ["PasswordExpiryDays"] = "-1" }), "ada", new DateTime(2020, 1, 1)));
        }
    }
}
