/*
 * Exercises the business objects that keep their data in the database, each test working on rows
 * it inserts itself through the Sql and Scalar helpers. NewMandator and NewUser build the fixtures
 * most tests start from; they are internal, so CourseImportAndClassroomDatabaseTests uses them
 * too. NewItem and NewStatus add learning items and passed statuses. Most assertions count or list
 * rows scoped to the test's own mandator. Where a test changes something all tests see, such as
 * the connection string or the stored database version, it sets it back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Veldabex.BizObjects.Exceptions;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.BizObjects.Stats;
using Veldabex.BizObjects.WaitingListAdvancement;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    /// <summary>
    /// The jobs that keep their data in the database, run through the business objects against the
    /// database made from database/*.sql. Each test makes its own mandator, so that tests do not meet.
    /// </summary>
    [Collection("Database")]
    public class DatabaseTests
    {
        internal static void Sql(string sql, object parameters = null)
        {
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                connection.Execute(sql, parameters);
            }
        }

        /// <summary>
        /// Works like Sql but returns the first column of the first row, converted to T by Dapper.
        /// It reads back ids and status codes the business objects wrote.
        /// </summary>
        internal static T Scalar<T>(string sql, object parameters = null)
        {
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                return connection.ExecuteScalar<T>(sql, parameters);
            }
        }

        /// <summary>
        /// Inserts a mandator named m plus 12 hex digits of a new GUID, with language 1031 at sort
        /// order 0. Settings come as alternating key and value, so ("DeleteAfterYearsDefault", "2")
        /// becomes one row; an odd count makes settings[i + 1] throw IndexOutOfRangeException. The
        /// mandator is loaded only after all its rows exist.
        /// </summary>
        internal static Mandator NewMandator(params string[] settings)
        {
            var id = Guid.NewGuid();
            string name = "m" + id.ToString("N").Substring(0, 12);
            Sql("INSERT INTO tblMandators (id, name) VALUES (@id, @name)", new { id, name });
            Sql("INSERT INTO tblMandatorLanguages (mandator_id, language_id, sortOrder) VALUES (@id, 1031, 0)", new { id });
            for (int i = 0; i < settings.Length; i += 2)
                Sql("INSERT INTO tblMandatorSettings (mandator_id, codekey, value) VALUES (@id, @key, @value)", new { id, key = settings[i], value = settings[i + 1] });
            return BOMandator.GetMandator(id);
        }

        /// <summary>
        /// Inserts a user with status 0 unless given otherwise and a status start two years back.
        /// It then reads the generated user_id by mandator and login.
        /// </summary>
        internal static int NewUser(Mandator mandator, string login, int status = 0)
        {
            Sql("INSERT INTO tblUsers (mandator_id, descUserCn, firstname, lastname, Language_ID, status, statusStart) VALUES (@id, @login, 'Ada', @login, 1031, @status, @start)",
                new { id = mandator.Id, login, status, start = DateTime.Now.AddYears(-2) });
            return Scalar<int>("SELECT user_id FROM tblUsers WHERE mandator_id = @id AND descUserCn = @login", new { id = mandator.Id, login });
        }

        /// <summary>
        /// Item type is 1 and yearlyStatusReset false unless given. Only the year-end reset test
        /// sets the flag.
        /// </summary>
        private static Guid NewItem(Mandator mandator, string title, int itemType = 1, bool yearlyReset = false)
        {
            var id = Guid.NewGuid();
            Sql("INSERT INTO tblItems (id, mandator_id, itemType_id, title, yearlyStatusReset) VALUES (@id, @mandator, @itemType, @title, @yearlyReset)",
                new { id, mandator = mandator.Id, itemType, title, yearlyReset });
            return id;
        }

        /// <summary>
        /// Each status is written as 'passed', with start and end on the same date and
        /// progressState 4 unless given.
        /// </summary>
        private static Guid NewStatus(int userId, Guid itemId, DateTime start, int progressState = 4)
        {
            var id = Guid.NewGuid();
            Sql("INSERT INTO tblUserItemStatus (id, user_id, item_id, statusCode, progressState, startDate, endDate) VALUES (@id, @userId, @itemId, 'passed', @progressState, @start, @start)",
                new { id, userId, itemId, progressState, start });
            return id;
        }

        [Fact]
        public void MandatorIsLoadedWithLanguagesSettingsAndTextsFallingBackToTheDefault()
        {
            var id = Guid.NewGuid();
            string name = "m" + id.ToString("N").Substring(0, 12);
            Sql("INSERT INTO tblMandators (id, name) VALUES (@id, @name)", new { id, name });
            // Languages are inserted with 1033 at sort order 0 and 1031 at 1. They are expected
            // back in that sort order, not in id order.
            Sql("INSERT INTO tblMandatorLanguages (mandator_id, language_id, sortOrder) VALUES (@id, 1033, 0), (@id, 1031, 1)", new { id });
            Sql("INSERT INTO tblMandatorSettings (mandator_id, codekey, value) VALUES (@id, 'CssStyle', 'acme.css')", new { id });
            Sql("INSERT INTO tblResources (mandator_id, language_id, codekey, text) VALUES (@id, 1031, 'Greeting', 'Hallo'), (@id, 1033, 'Greeting', 'Hello')", new { id });
            // The setting key is made unique by appending the mandator name. It is stored under
            // the default mandator's id.
            Sql("INSERT INTO tblMandatorSettings (mandator_id, codekey, value) VALUES (@d, @key, 'from default')", new { d = BOMandator.DefaultMandator.Id, key = "Only" + name });

            Assert.Equal(id, BOMandator.MandantId(name));
            var mandator = BOMandator.GetMandator(id);

            Assert.Equal(name, mandator.Name);
            Assert.Equal(new[] { 1033, 1031 }, mandator.Languages);
            Assert.Equal("acme.css", mandator.CssStyle);
            Assert.Equal("Hallo", mandator.ResourceString("Greeting", 1031));
            // Without a language argument the 1033 text is expected, the language first in sort
            // order.
            Assert.Equal("Hello", mandator.ResourceString("Greeting"));
            // The test expects null here even though a row with this key exists under the default
            // mandator's id.
            Assert.Null(BOMandator.DefaultMandator.GetSetting("Only" + name));
            // An unknown name makes MandantId throw DatabaseException rather than return an empty
            // id.
            Assert.Throws<DatabaseException>(() => BOMandator.MandantId("no such mandator"));
        }

        [Fact]
        public void UserIsLoadedByIdAndLogonWithFunctionsAndOrganisationUnits()
        {
            var mandator = NewMandator();
            int userId = NewUser(mandator, "ada");
            var unit = Guid.NewGuid();
            // % 100000 gives -99999 to 99999, Math.Abs makes that 0 to 99999, and +1000 shifts it
            // to 1000 to 100999. Role ids from this test are therefore always at least 1000.
            int roleId = Math.Abs(unit.GetHashCode() % 100000) + 1000;
            Sql("INSERT INTO tblRoles (id, shortcut, description) VALUES (@roleId, @shortcut, 'Reporters')", new { roleId, shortcut = "r" + roleId });
            // INSERT IGNORE, because the function rows 9001 and 9002 are not per mandator and may
            // already exist from another test.
            Sql("INSERT IGNORE INTO tblFunctions (fun_id, fun_shortcut, fun_description) VALUES (9001, 'ReportFunctions', 'Reports'), (9002, 'SysAdminFunctions', 'Administration')");
            // Only 9001 is granted to the role, so the user has ReportFunctions and lacks
            // SysAdminFunctions.
            Sql("INSERT INTO tblRoleFunctions (mandator_id, role_id, fun_id) VALUES (@m, @roleId, 9001)", new { m = mandator.Id, roleId });
            Sql("INSERT INTO tblUserRoles (user_id, role_id) VALUES (@userId, @roleId)", new { userId, roleId });
            Sql("INSERT INTO tblOrganisationUnits (id, mandator_id, name) VALUES (@unit, @m, 'Sales')", new { unit, m = mandator.Id });
            Sql("INSERT INTO tblUserOrganisationUnits (user_id, organisationUnit_id) VALUES (@userId, @unit)", new { userId, unit });

            var user = AppUser.Get(userId, false);
            Assert.Equal("ada", user.UserName);
            Assert.Equal(mandator.Id, user.MandantId);
            Assert.True(user.HasFunction(Function.ReportFunctions));
            Assert.False(user.HasFunction(Function.SysAdminFunctions));
            Assert.Equal(new[] { unit }, user.OrganisationUnits);
            Assert.True(BORole.GetRoleFunctionGrid(mandator.Id).GetRightByRoleIDAndFunctionShortcut(roleId, "ReportFunctions"));

            Assert.Equal(userId, AppUser.Get(user.LogonName, false).UserId);
            // An unknown logon, written as mandator name, backslash and login, throws
            // DatabaseException.
            Assert.Throws<DatabaseException>(() => AppUser.Get(mandator.Name + "\\nobody", false));
        }

        [Fact]
        public void UserQueriesReadLastLoginPasswordChangeAndLoggedOnUsers()
        {
            var mandator = NewMandator();
            int ada = NewUser(mandator, "ada");
            int bob = NewUser(mandator, "bob");
            // A fixed time with whole seconds lets the password-change date be compared for exact
            // equality.
            var changed = new DateTime(2026, 3, 1, 8, 30, 0);
            Sql("UPDATE tblUsers SET passwordChanged = @changed WHERE user_id = @ada", new { changed, ada });
            var lastLogin = DateTime.Now.AddMinutes(-5);
            // Ada has two sessions, three days and five minutes old; bob has none.
            Sql("INSERT INTO tblStatsPlatformSessions (id, mandator_id, user_id, loginTime, lastAction) VALUES (@a, @m, @ada, @earlier, @earlier), (@b, @m, @ada, @lastLogin, @lastLogin)",
                new { a = Guid.NewGuid(), b = Guid.NewGuid(), m = mandator.Id, ada, earlier = DateTime.Now.AddDays(-3), lastLogin });

            // The times are compared as second-resolution strings, so sub-second parts of
            // DateTime.Now do not affect the result.
            Assert.Equal(lastLogin.ToString("yyyy-MM-dd HH:mm:ss"), BOUser.GetUserLastLoginDate(ada).Value.ToString("yyyy-MM-dd HH:mm:ss"));
            Assert.Null(BOUser.GetUserLastLoginDate(bob));
            Assert.Equal(changed, BOUser.GetUserPasswordChanged(mandator.Id, "ada"));
            Assert.Null(BOUser.GetUserPasswordChanged(mandator.Id, "bob"));
            // Ada, whose latest session's lastAction is five minutes old, is expected to count as
            // logged on and online. Bob, with no session, is not.
            Assert.Equal(1, BOUser.GetCountLoggedOnUsers(mandator.Id));
            Assert.Equal(BOUser.UserLoginStatus.Online, BOUser.IsUserOnline(ada));
            Assert.Equal(BOUser.UserLoginStatus.Offline, BOUser.IsUserOnline(bob));
        }

        [Fact]
        public void FaqEntryIsSavedListedReadBackAndDeleted()
        {
            var mandator = NewMandator();
            var user = AppUser.Get(NewUser(mandator, "editor"), false);

            // A null id creates an entry and returns its new id. Passing that id back updates the
            // same entry and returns it again.
            Guid id = BOFAQEntries.Update(mandator.Id, user, null, null, 1031, "Opening hours", "Mondays to Fridays");
            Guid other = BOFAQEntries.Update(mandator.Id, user, null, null, 1031, "Parking", "In the yard");
            Assert.Equal(id, BOFAQEntries.Update(mandator.Id, user, id, null, 1031, "Opening hours", "Every day"));

            Assert.Equal("Every day", BOFAQEntries.Select(id, 1031)["body"]);
            int total = 0;
            // With TITLE_DESC and the arguments 0 and 1, the single returned row is Parking, which
            // sorts after Opening hours. Total is still set to both entries, 2.
            var page = BOFAQEntries.Select(mandator.Id, user, BOFAQEntries.FAQSortOrder.TITLE_DESC, null, null, 0, 1, ref total);
            Assert.Equal(2, total);
            Assert.Equal(other, Assert.Single(page.Rows.Cast<DataRow>())["id"]);

            // After the physical delete, the single-entry Select returns null and the list keeps
            // only Parking.
            Assert.True(BOFAQEntries.DeleteFAQEntryPhysical(id));
            Assert.Null(BOFAQEntries.Select(id, 1031));
            Assert.Equal(other, Assert.Single(BOFAQEntries.Select(mandator.Id, user).Rows.Cast<DataRow>())["id"]);
        }

        [Fact]
        public void BookmarkIsSavedRenamedReadBackAndDeleted()
        {
            var mandator = NewMandator();
            int userId = NewUser(mandator, "reader");
            var theme = Guid.NewGuid();

            Assert.True(BOBookmarks.New(userId, theme, "sco-1", "Chapter 1"));
            // Select by user and theme gives one row, where GUID_LU holds the SCO id passed to
            // New.
            var bookmark = BOBookmarks.Select(userId, theme);
            Assert.Equal("sco-1", bookmark["GUID_LU"]);
            var id = (Guid)bookmark["GUID_Bookmark"];

            BOBookmarks.Rename(id, "Chapter one");
            Assert.Equal("Chapter one", Assert.Single(BOBookmarks.SelectBookmarksByTheme(mandator.Id, userId, theme).Rows.Cast<DataRow>())["BookmarkTitel"]);

            BOBookmarks.DeleteBookmarkPhysical(id);
            Assert.Null(BOBookmarks.Select(userId, theme));
            // After the delete, the per-user overload returns a DataSet whose first table has no
            // rows.
            Assert.Empty(BOBookmarks.Select(userId).Tables[0].Rows);
        }

        [Fact]
        public void LearnerFavouriteIsSavedListedAndDeleted()
        {
            var mandator = NewMandator();
            int userId = NewUser(mandator, "learner");
            var item = NewItem(mandator, "Fire safety");

            Assert.False(BOLearnerFavorites.UserHasFavorites(userId));
            Assert.True(BOLearnerFavorites.SaveLearnerFavorite(userId, item));
            // Saving a favourite for an item id that has no tblItems row returns false.
            Assert.False(BOLearnerFavorites.SaveLearnerFavorite(userId, Guid.NewGuid()));
            Assert.True(BOLearnerFavorites.IsUserItemFavorite(userId, item));
            Assert.True(BOLearnerFavorites.UserHasFavorites(userId));

            var tile = Assert.Single(BOLearnerFavorites.GetLearnerFavoriteItemsTileEntries(userId, mandator.Id, 0, 10, "/app", new Uri("https://lms.example/"), ItemsSorting.ByTitle, (ItemType)100));
            Assert.Equal(item, tile.ItemId);
            Assert.Equal("Fire safety", tile.Title);
            // An item the user never started shows as ProgressState.Untouched on its tile.
            Assert.Equal(ProgressState.Untouched, tile.Status);

            BOLearnerFavorites.DeleteLearnerFavorite(userId, item);
            Assert.False(BOLearnerFavorites.IsUserItemFavorite(userId, item));
        }

        [Fact]
        public void ContactsAreSavedReadBackDuplicatedAndDeleted()
        {
            var mandator = NewMandator();
            var contact = new BOContacts.Contact { Name = "Eve", Description = "Trainer", Email = "eve@example.com", TelephoneNumber = "123" };

            Guid id = BOContacts.CreateContact(mandator.Id, contact, null, null);
            contact.TelephoneNumber = "456";
            // The update writes the changed telephone number under the same id, and GetContactInfo
            // reads it back.
            BOContacts.UpdateContact(id, contact);
            var read = BOContacts.GetContactInfo(id).Value;
            Assert.Equal("Eve", read.Name);
            Assert.Equal("456", read.TelephoneNumber);
            // DuplicateContact returns a new id whose contact carries the same fields, here
            // checked by the email.
            var copy = BOContacts.DuplicateContact(id).Value;
            Assert.NotEqual(id, copy);
            Assert.Equal("eve@example.com", BOContacts.GetContactInfo(copy).Value.Email);

            var own = Guid.NewGuid();
            BOContacts.CreateVeldabexContact(mandator.Id, own, new BOContacts.Contact { Name = "Helpdesk" });
            Assert.Equal("Helpdesk", Assert.Single(BOContacts.GetVeldabexContacts(mandator.Id).Rows.Cast<DataRow>())["name"]);
            BOContacts.DeleteVeldabexContactPhysical(own);
            Assert.Empty(BOContacts.GetVeldabexContacts(mandator.Id).Rows);
            // After the physical delete, updating that contact id throws DatabaseException.
            Assert.Throws<DatabaseException>(() => BOContacts.UpdateContact(own, contact));
        }

        [Fact]
        public void CategoryIsSavedNamedReadBackAndDeleted()
        {
            var mandator = NewMandator();
            int userId = NewUser(mandator, "editor");

            Guid parent = BOCategories.New(BOCategories.CategoryType.FAQ, BOCategories.CategoryContentType.Topic, mandator.Id, userId);
            // This overload takes the parent id, making the second category a child of the first.
            Guid child = BOCategories.New(BOCategories.CategoryType.FAQ, BOCategories.CategoryContentType.Topic, mandator.Id, parent, userId);
            BOCategories.SetCategoryName(parent, "Safety", 1031, userId);
            BOCategories.SetCategoryName(child, "Fire", 1031, userId);

            Assert.Equal("Safety", BOCategories.SelectById(parent, 1031)[BOCategories.Columns.CategoryTitle]);
            // The path lists the ancestor first, Safety, then the child, Fire.
            Assert.Equal(new[] { "Safety", "Fire" }, BOCategories.SelectCategoryPath(child, 1031).Rows.Cast<DataRow>().Select(r => r["title"].ToString()));
            Assert.Equal(child, Assert.Single(BOCategories.SelectByParentId(BOCategories.CategoryType.FAQ, BOCategories.CategoryContentType.Topic, parent, 1031, mandator.Id).Rows.Cast<DataRow>())[BOCategories.Columns.CategoryId]);

            // The child is tagged to a random library id before the parent is deleted. Delete
            // returns a non-zero count, deleting the parent's library tags afterwards finds none,
            // and the child can no longer be read.
            BOCategories.ApplyTagToLibrary(Guid.NewGuid(), child);
            Assert.NotEqual(0, BOCategories.Delete(parent));
            Assert.Equal(0, BOCategories.DeleteLibraryTagPhysical(parent, 1));
            Assert.Null(BOCategories.SelectById(child, 1031));
        }

        [Fact]
        public void PrintTemplateIsReadFromTheMandatorOrElseTheDefault()
        {
            var mandator = NewMandator();
            var user = AppUser.Get(NewUser(mandator, "printer"), false);
            string code = "Template" + Guid.NewGuid().ToString("N");
            // The template is stored only under the default mandator. RenderTemplate writes the
            // model's Title into the element that carries data-bind text: Title.
            Sql("INSERT INTO tblPrintTemplates (id, mandator_id, code, html) VALUES (@id, @m, @code, '<div><span data-bind=\"text: Title\"></span></div>')",
                new { id = Guid.NewGuid(), m = BOMandator.DefaultMandator.Id, code });

            Assert.Equal("<div><span data-bind=\"text: Title\">Fire safety</span></div>", BOPrintTemplates.RenderTemplate(user, code, new { Title = "Fire safety" }));

            // Once the mandator has its own template with the same code, RenderTemplate uses that
            // one instead of the default.
            Sql("INSERT INTO tblPrintTemplates (id, mandator_id, code, html) VALUES (@id, @m, @code, '<p data-bind=\"text: Title\"></p>')",
                new { id = Guid.NewGuid(), m = mandator.Id, code });
            Assert.Equal("<p data-bind=\"text: Title\">Own</p>", BOPrintTemplates.RenderTemplate(user, code, new { Title = "Own" }));
        }

        [Fact]
        public void SiteTextIsSavedExtendedReadBackAndDeleted()
        {
            var mandator = NewMandator();

            // The text is saved with base path /site and read with /web. "/site/a.png" comes back
            // as "/web/a.png", so paths in the text follow the reader's base path.
            BOText.SaveText(BOText.TextType.InfoText, mandator.Id, 1031, "See /site/a.png", "/site");
            Assert.Equal("See /web/a.png", BOText.GetText(BOText.TextType.InfoText, mandator.Id, 1031, "/web"));
            // The trailing true appends to the stored text, joined by a newline.
            BOText.SaveText(BOText.TextType.InfoText, mandator.Id, 1031, "More", "/site", true);
            Assert.Equal("See /web/a.png\nMore", BOText.GetText(BOText.TextType.InfoText, mandator.Id, 1031, "/web"));
            // A language with no stored text yields an empty string, not null.
            Assert.Equal(string.Empty, BOText.GetText(BOText.TextType.InfoText, mandator.Id, 1033, "/web"));

            BOText.DeleteTextPhysical(BOText.TextType.InfoText, mandator.Id, 1031);
            Assert.Equal(string.Empty, BOText.GetText(BOText.TextType.InfoText, mandator.Id, 1031, "/web"));
        }

        [Fact]
        public void ObjectIsSavedInVersionsReadBackAndDeleted()
        {
            var mandator = NewMandator();
            var user = AppUser.Get(NewUser(mandator, "editor"), false);

            Guid? id = null;
            // With a null id ChangeObject creates the object, sets id through ref, reports version
            // 1 and returns 0. The second call with that id returns 0 again and reports version 2.
            Assert.Equal(0, BOObjects.ChangeObject(BOObjects.ObjectType.MainFocus, ref id, mandator.Id, "Safety", "Safety first", "All about safety", user, out int version));
            Assert.Equal(1, version);
            Assert.Equal(0, BOObjects.ChangeObject(BOObjects.ObjectType.MainFocus, ref id, mandator.Id, "Safety at work", "Safety first", null, user, out version));
            Assert.Equal(2, version);

            var model = BOObjects.MapRowToObject(BOObjects.GetObject(id.Value));
            Assert.Equal("Safety at work", model.Title);
            Assert.Equal(2, model.Version);
            int total = 0;
            var list = BOObjects.GetObjects(BOObjects.ObjectType.MainFocus, mandator.Id, BOObjects.SortSpec.TitleAsc, null, null, null, 0, ref total);
            Assert.Equal(1, total);
            Assert.Equal(id.Value, list.Rows[0]["id"]);

            // DeleteObject takes the object out of GetObjects. GetObject returns null only after
            // DeleteObjectPhysical.
            Assert.True(BOObjects.DeleteObject(id.Value, user));
            Assert.Empty(BOObjects.GetObjects(BOObjects.ObjectType.MainFocus, mandator.Id, BOObjects.SortSpec.TitleAsc, null, null, null, 0, ref total).Rows);
            BOObjects.DeleteObjectPhysical(id.Value);
            Assert.Null(BOObjects.GetObject(id.Value));
        }

        [Fact]
        public void ProtocolTypeIsSavedReadBackAndDeletedWhileNoTrainingTitleUsesIt()
        {
            var mandator = NewMandator();
            var user = AppUser.Get(NewUser(mandator, "editor"), false);
            Guid? used = null, unused = null;
            // Both protocol types are first created as objects, because BOProtocolTypes.Create is
            // given an existing object id.
            BOObjects.ChangeObject(BOObjects.ObjectType.ProtocolType, ref used, mandator.Id, "Minutes", null, null, user, out _);
            BOObjects.ChangeObject(BOObjects.ObjectType.ProtocolType, ref unused, mandator.Id, "Report", null, null, user, out _);
            var model = new ProtocolTypeModel { Id = used.Value, MandatoryMainFocus = true, Pattern = "{date}" };
            BOProtocolTypes.Create(model, user.UserId);
            BOProtocolTypes.Create(new ProtocolTypeModel { Id = unused.Value }, user.UserId);
            Assert.Equal(1, model.MainVersion);
            model.AgendaRequired = true;
            BOProtocolTypes.Save(model, user.UserId);

            var read = BOProtocolTypes.MapDataRowToObject(BOProtocolTypes.Get(used.Value));
            Assert.True(read.AgendaRequired);
            Assert.Equal("{date}", read.Pattern);
            Assert.Equal(new[] { "Minutes", "Report" }, BOProtocolTypes.SelectIdAndTitles(mandator.Id).Select(p => p.Value));

            var title = Guid.NewGuid();
            Sql("INSERT INTO tblTrainingTitles (id, mandator_id, title, protocolType_id) VALUES (@title, @m, 'First aid', @used)", new { title, m = mandator.Id, used });
            // The training title refers to Minutes, whose MandatoryMainFocus is true, so the check
            // for that title is true.
            Assert.True(BOProtocolTypes.IsMandatoryMainFocusForTraining(title));
            // Minutes is in use by the training title and is kept. Only Report is deleted and
            // comes back as the single key.
            var deleted = BOProtocolTypes.DeleteUnassignedProtocolTypes(new List<Guid> { used.Value, unused.Value }, user.UserId);
            Assert.Equal(unused.Value, Assert.Single(deleted).Key);
            Assert.Equal(new[] { "Minutes" }, BOProtocolTypes.SelectIdAndTitles(mandator.Id).Select(p => p.Value));
        }

        [Fact]
        public void TrainingEventCostsAreSetAgainstTheUsersBudget()
        {
            var mandator = NewMandator();
            int userId = NewUser(mandator, "learner");
            var training = Guid.NewGuid();
            // The training begins in 2026, the same year as the budget saved below.
            Sql("INSERT INTO tblTrainings (id, mandator_id, title, beginDate) VALUES (@training, @m, 'First aid', '2026-05-04')", new { training, m = mandator.Id });

            BOBudget.SaveUserBudget(userId, 2026, 1000m);
            BOTrainingEventCosts.Save(training, userId, BOTrainingEventCosts.TrainingEventCostType.Seminar, 300m);
            BOTrainingEventCosts.Save(training, userId, BOTrainingEventCosts.TrainingEventCostType.Full_Travel, 50m);
            // A second Seminar cost replaces the first, so the training keeps two rows: Seminar
            // 250 and Full_Travel 50.
            BOTrainingEventCosts.Save(training, userId, BOTrainingEventCosts.TrainingEventCostType.Seminar, 250m);

            var costs = BOTrainingEventCosts.Select(training);
            Assert.Equal(2, costs.Rows.Count);
            var row = Assert.Single(BOBudget.GetUserBudget(userId, null, null).Rows.Cast<DataRow>());
            // Costs are 250 + 50 = 300, and the remaining budget is 1000 - 300 = 700.
            Assert.Equal(300m, row["costs"]);
            Assert.Equal(1000m, row["budget"]);
            Assert.Equal(700m, row["budgetRemaining"]);

            // Deleting the training's costs removes its row from GetUserBudget, while the user's
            // 1000 budget stays in SelectUserBudget.
            BOTrainingEventCosts.DeleteTrainingEventCostForTrainingEventPhysical(training);
            Assert.Empty(BOBudget.GetUserBudget(userId, null, null).Rows);
            Assert.Equal(1000m, Assert.Single(BOBudget.SelectUserBudget(userId).Rows.Cast<DataRow>())["amount"]);
        }

        [Fact]
        public void ProfilePropertyIsSavedChangedReadBackAndDeleted()
        {
            var mandator = NewMandator();
            int userId = NewUser(mandator, "learner");
            Sql("INSERT INTO tblUserPropertyTypes (mandator_id, codekey) VALUES (@m, 'FreeText')", new { m = mandator.Id });
            // The lookup by mandator alone returns this type, since it is the only one the new
            // mandator has.
            int typeId = Scalar<int>("SELECT id FROM tblUserPropertyTypes WHERE mandator_id = @m", new { m = mandator.Id });

            BOUserProfile.CreateUserProperty(userId, typeId, "Likes hiking", Guid.Empty);
            var row = Assert.Single(BOUserProfile.GetUserPropertiesByType(mandator, userId, BOUserProfile.PropertyType.FreeText).Rows.Cast<DataRow>());
            Assert.Equal("Likes hiking", row["text"]);
            BOUserProfile.UpdateUserProperty((Guid)row["id"], "Likes climbing", Guid.Empty);
            Assert.Equal("Likes climbing", Assert.Single(BOUserProfile.GetUserPropertiesByCategory(mandator.Id, userId, typeId).Rows.Cast<DataRow>())["text"]);

            // A null second argument together with the FreeText type removes the user's free-text
            // property.
            BOUserProfile.DeleteUserPropertiesPhysical(userId, null, BOUserProfile.PropertyType.FreeText);
            Assert.Empty(BOUserProfile.GetUserPropertiesByType(mandator, userId, BOUserProfile.PropertyType.FreeText).Rows);
        }

        [Fact]
        public void OldStatusesArePreDeletedRestoredAndDeletedAndOldLogsAndResignedUsersGo()
        {
            // With these settings the test expects these records to go: the three-year-old status,
            // the one-year-old session and the resigned user. The three-month-old status and the
            // current session are expected to stay.
            var mandator = NewMandator("DeleteAfterYearsDefault", "2", "Jobs.Deletion.Logs.All.TimeFrame", "6", "Jobs.Deletion.Users.Retired.TimeFrame", "12");
            int userId = NewUser(mandator, "learner");
            int resigned = NewUser(mandator, "resigned", (int)AppUser.UserStatus.resign);
            var admin = AppUser.Get(NewUser(mandator, "admin"), false);
            var item = NewItem(mandator, "Fire safety");
            var old = NewStatus(userId, item, DateTime.Now.AddYears(-3));
            var recent = NewStatus(userId, item, DateTime.Now.AddMonths(-3));
            Guid oldSession = Guid.NewGuid(), newSession = Guid.NewGuid();
            Sql("INSERT INTO tblStatsPlatformSessions (id, mandator_id, user_id, loginTime) VALUES (@oldSession, @m, @userId, @old), (@newSession, @m, @userId, @now)",
                new { oldSession, newSession, m = mandator.Id, userId, old = DateTime.Now.AddYears(-1), now = DateTime.Now });

            // Under Mono a TransactionScope around SqlClient connections throws after its commit
            // (mono/mono#16440), so the connections of this job do not enlist in it here.
            string connectionString = Database.SqlConnString;
            // The fixture's connection string is kept in a local and set back in finally, so later
            // tests use it again.
            Database.SetSqlConnectionStringForTesting(connectionString + ";Enlist=false");
            try
            {
                RunRetentionJobs(mandator, admin, userId, resigned, item, old, oldSession);
            }
            finally
            {
                Database.SetSqlConnectionStringForTesting(connectionString);
            }
        }

        private static void RunRetentionJobs(Mandator mandator, AppUser admin, int userId, int resigned, Guid item, Guid old, Guid oldSession)
        {
            // Only the three-year-old status is pre-deleted. Its user_id is then moved away from
            // the learner to another user.
            Assert.Equal(new[] { old }, BOStatusMaintenance.PreDeleteStatuses(mandator));
            int archiveUser = Scalar<int>("SELECT user_id FROM tblUserItemStatus WHERE id = @old", new { old });
            Assert.NotEqual(userId, archiveUser);

            // The restore is keyed by this mandator's latest daily deletion log, and it sets the
            // status back on the learner.
            int dailyLog = Scalar<int>("SELECT MAX(id) FROM tblDailyDeletionLog WHERE mandator_id = @m", new { m = mandator.Id });
            var restored = BOStatusMaintenance.RestoreStatuses(admin, dailyLog, new List<Guid> { old });
            Assert.Equal(new[] { old }, restored.RestoredStatusIds);
            Assert.Equal(userId, Scalar<int>("SELECT user_id FROM tblUserItemStatus WHERE id = @old", new { old }));

            // The status is pre-deleted again and its preDeleted stamp moved a day into the past.
            // PhysicallyDeleteStatuses then removes it, leaving the recent status as the item's
            // only one.
            BOStatusMaintenance.PreDeleteStatuses(mandator);
            Sql("UPDATE tblUserItemStatus SET preDeleted = @past WHERE id = @old", new { past = DateTime.Now.AddDays(-1), old });
            BOStatusMaintenance.PhysicallyDeleteStatuses(mandator);
            Assert.Equal(1, Scalar<int>("SELECT COUNT(*) FROM tblUserItemStatus WHERE item_id = @item", new { item }));

            // Only the one-year-old session is deleted. The resigned user is removed, so loading
            // them throws DatabaseException.
            Assert.Equal(new[] { oldSession }, BOLogDataMaintenance.DeleteLoginData(mandator));
            Assert.Equal(new[] { resigned }, BOResignedUsersMaintenance.DeleteResignedUsers(mandator));
            Assert.Throws<DatabaseException>(() => AppUser.Get(resigned, false));
        }

        [Fact]
        public void YearEndResetFindsPassedStatusesOfYearlyItemsWhenNotificationsAreDue()
        {
            var mandator = NewMandator();
            int userId = NewUser(mandator, "learner");
            var yearly = NewItem(mandator, "Annual briefing", yearlyReset: true);
            var once = NewItem(mandator, "Induction");
            // Both items have a passed status from 1 March 2026, but only the yearly item is
            // expected back.
            NewStatus(userId, yearly, new DateTime(2026, 3, 1));
            NewStatus(userId, once, new DateTime(2026, 3, 1));

            // With arguments 6 and 2, no row is returned on 1 October 2026. The expected
            // notification types are 1 on 25 November, 2 on 24 December and 0 on 2 January 2027.
            Assert.Empty(YearStatusReset.YearStatusReset.GetUsersItemsForStatusReset(mandator.Id, 6, 2, new DateTimeOffset(new DateTime(2026, 10, 1))).Rows);
            var first = Assert.Single(YearStatusReset.YearStatusReset.GetUsersItemsForStatusReset(mandator.Id, 6, 2, new DateTimeOffset(new DateTime(2026, 11, 25))).Rows.Cast<DataRow>());
            Assert.Equal(yearly, first["item_id"]);
            Assert.Equal(1, first["notificationType"]);
            Assert.Equal(2, YearStatusReset.YearStatusReset.GetUsersItemsForStatusReset(mandator.Id, 6, 2, new DateTimeOffset(new DateTime(2026, 12, 24))).Rows[0]["notificationType"]);
            Assert.Equal(0, YearStatusReset.YearStatusReset.GetUsersItemsForStatusReset(mandator.Id, 6, 2, new DateTimeOffset(new DateTime(2027, 1, 2))).Rows[0]["notificationType"]);
        }

        [Fact]
        public void DeletingABookedUserGivesTheSeatToTheFirstWaitingUser()
        {
            var mandator = NewMandator();
            var admin = AppUser.Get(NewUser(mandator, "admin"), false);
            int booked = NewUser(mandator, "booked"), first = NewUser(mandator, "first"), second = NewUser(mandator, "second");
            var training = Guid.NewGuid();
            // One seat with automatic advancement turned on; the booked user fills it.
            Sql("INSERT INTO tblTrainings (id, mandator_id, title, maxParticipants, isWaitingListAutomaticallyAdvanced) VALUES (@training, @m, 'First aid', 1, 1)", new { training, m = mandator.Id });
            // Second is inserted before first, but first has waited longer (two days against one).
            // The advancement below is expected to pick the user by actionTime, not by insert
            // order.
            Sql("INSERT INTO tblTrainingUsers (id, training_id, user_id, statusCode, actionTime) VALUES (UUID(), @training, @booked, 'S30_BOOKED', @t1), (UUID(), @training, @second, 'S27_IS_WAITING', @t3), (UUID(), @training, @first, 'S27_IS_WAITING', @t2)",
                new { training, booked, first, second, t1 = DateTime.Now.AddDays(-3), t2 = DateTime.Now.AddDays(-2), t3 = DateTime.Now.AddDays(-1) });

            // While the seat is taken, ExecuteForNewSeats succeeds but advances nobody.
            Assert.True(WaitingListAdvancementBooking.ExecuteForNewSeats(training, "test", mandator.Id).Success);
            Assert.Equal("S27_IS_WAITING", Scalar<string>("SELECT statusCode FROM tblTrainingUsers WHERE user_id = @first", new { first }));

            // Deleting the booked user frees the seat. First is booked, and second keeps waiting.
            Assert.True(new BOUser().Delete(booked, admin.UserId).Success);
            Assert.Equal("S30_BOOKED", Scalar<string>("SELECT statusCode FROM tblTrainingUsers WHERE user_id = @first", new { first }));
            Assert.Equal("S27_IS_WAITING", Scalar<string>("SELECT statusCode FROM tblTrainingUsers WHERE user_id = @second", new { second }));
        }

        [Fact]
        public void StatisticsCountThemeSessionsPerTargetGroupAndUser()
        {
            var mandator = NewMandator();
            int ada = NewUser(mandator, "ada"), bob = NewUser(mandator, "bob");
            Guid module = Guid.NewGuid(), theme = Guid.NewGuid();
            Sql("INSERT INTO tblModules (id, mandator_id, title) VALUES (@module, @m, 'Safety')", new { module, m = mandator.Id });
            Sql("INSERT INTO tblThemes (id, mandator_id, module_id, title) VALUES (@theme, @m, @module, 'Fire')", new { theme, module, m = mandator.Id });
            // Of the two imports, 5 February 2026 is the later, which LastImportDate is expected
            // to return.
            Sql("INSERT INTO tblThemeImports (id, theme_id, importDate) VALUES (UUID(), @theme, '2026-01-05'), (UUID(), @theme, '2026-02-05')", new { theme });
            // Sessions last 600 s and 1200 s for ada and 300 s for bob.
            Sql("INSERT INTO tblStatsThemeSessions (id, mandator_id, user_id, theme_id, module_id, startTime, duration) VALUES " +
                "(UUID(), @m, @ada, @theme, @module, '2026-03-01 10:00', 600), (UUID(), @m, @ada, @theme, @module, '2026-03-02 10:00', 1200), (UUID(), @m, @bob, @theme, @module, '2026-03-03 10:00', 300)",
                new { m = mandator.Id, ada, bob, theme, module });
            // Bob is in target group 77 from 2 March, so only his 3 March session counts for the
            // group below.
            Sql("INSERT INTO tblTargetGroupUsers (targetGroup_id, user_id, validFrom) VALUES (77, @bob, '2026-03-02')", new { bob });

            using (var stats = new BOThemes(new VOMandator(mandator.Id)))
            {
                var voTheme = new VOTheme(theme.ToString(), ada);
                Assert.Equal(new DateTime(2026, 2, 5), voTheme.LastImportDate);
                Assert.Equal("Safety", voTheme.SeminarTitle);

                stats.GetInvocationsStats(voTheme, null, DateTime.MinValue, DateTime.MaxValue, out int count, out int users, out int avg, out int avgSum);
                // The expected values are 3 sessions and 2 users. 2100 s is 35 minutes: 35 / 3
                // sessions is 11.67, expected as 11, and 35 / 2 users is 17.5, expected as 17.
                Assert.Equal(new[] { 3, 2, 11, 17 }, new[] { count, users, avg, avgSum });
                Assert.Equal(1, stats.GetSeminarInvocationsCount(new VOSeminar(module.ToString()), new VOTargetGroup(77), DateTime.MinValue, DateTime.MaxValue));

                stats.GetUserStats(new VOUser(ada), voTheme, out DateTime firstSession, out DateTime lastSession, out int lastMinutes, out int overallMinutes, out int sessions, out int average);
                Assert.Equal(new DateTime(2026, 3, 2, 10, 0, 0), lastSession);
                // Ada's last session is the 1200 s one, 20 minutes. Overall she has 30 minutes
                // over 2 sessions, an average of 15.
                Assert.Equal(new[] { 20, 30, 2, 15 }, new[] { lastMinutes, overallMinutes, sessions, average });
            }
        }

        [Fact]
        public void DatabaseVersionGateAcceptsTheAssemblysVersionOnly()
        {
            // The expected version string is the version of the assembly that holds CheckDatabase.
            string current = typeof(CheckDatabase).Assembly.GetName().Version.ToString();
            try
            {
                Sql("UPDATE tblDatabaseVersion SET version = @current", new { current });
                CheckDatabase.ReCheck();
                Assert.True(CheckDatabase.DBOk);
                Assert.Equal(current, CheckDatabase.DBVersion);

                Sql("UPDATE tblDatabaseVersion SET version = '0.9.0.0'");
                CheckDatabase.ReCheck();
                Assert.False(CheckDatabase.DBOk);
                Assert.Contains("0.9.0.0", CheckDatabase.FailureReason);
            }
            finally
            {
                // The matching version is written back even after a failed assertion, so later
                // checks in the run see a valid database.
                Sql("UPDATE tblDatabaseVersion SET version = @current", new { current });
            }
        }
    }
}
