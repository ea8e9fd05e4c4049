/*
 * Runs course-package import and virtual-classroom code against the shared test database. The
 * first two tests write ThemeImportTests.LomManifest to disk, once into a temp folder and once
 * below a mandator's material folder, and check what ThemeManifestV1P1 and BOThemeManifest store
 * and read back. The last two start a ViteroServer on a local URL and point a mandator's Netucate
 * settings at it. Through VirtualClassRoomAPIFactory they then check that user sync and a training
 * booking reach that server. Each test creates its own theme, mandator or folder, so no test
 * relies on rows or files of another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Dapper;
using Veldabex.BizObjects.ThemeImport;
using Veldabex.BizObjects.VirtualClassRoom;
using Veldabex.DataAccess;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using ViteroServerStandIn;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    /// <summary>
    /// Joining the "Database" collection gives these tests the shared DatabaseFixture, and xUnit
    /// does not run them in parallel with the other tests of that collection.
    /// </summary>
    [Collection("Database")]
    public class CourseImportAndClassroomDatabaseTests
    {
        [Fact]
        public void CoursePackageIsImportedAsATheme()
        {
            // The theme row must exist before SaveMetaData, which gets only its id. It is created
            // under the default mandator.
            var themeId = Guid.NewGuid();
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                connection.Execute("INSERT INTO tblThemes (id, mandator_id, title) VALUES (@themeId, @mandator, 'Fire safety')",
                    new { themeId, mandator = BOMandator.DefaultMandator.Id });
            }
            // The folder name carries the theme id in N format (32 hex digits, no dashes), so each
            // run writes its own folder.
            var folder = Path.Combine(Path.GetTempPath(), "veldabex-import-" + themeId.ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "imsmanifest.xml");
            File.WriteAllText(path, ThemeImportTests.LomManifest);
            // The same parser instance is handed to both manifest objects below, so saving and
            // reloading read language strings the same way.
            var parser = new LangStringParser("de", CultureInfo.GetCultureInfo("de-DE"), "unknown");
            try
            {
                var import = new ThemeManifestV1P1(new ImsManifestValidator(null), path, parser, key => key, new Dictionary<string, string>());
                // If the save fails, GetAllMessages joins its messages with "; " into the
                // assertion message, so they appear in the test output.
                var saved = import.SaveMetaData(themeId, "Fire safety", BOTheme.TrackableHandling.All);
                Assert.True(saved.Successful, saved.GetAllMessages("; "));

                var structure = new BOTheme().GetThemeStructure(themeId, null);
                // Rows come back organisation first, then its item. Row 1 is therefore the item,
                // whose parent is ORG-1 and whose Href is the resource path from the manifest.
                Assert.Equal(new[] { "ORG-1", "ITEM-1" }, structure.Rows.Select(r => r.Identifier));
                Assert.Equal("ORG-1", structure.Rows[1].ParentIdentifier);
                Assert.Equal("lesson1/index.html", structure.Rows[1].Href);

                // A fresh manifest object is used, so the values asserted below come from
                // LoadMetaData's read and not from the object that did the saving.
                var loaded = new ThemeManifestV1P1(new ImsManifestValidator(null), path, parser, key => key, new Dictionary<string, string>());
                Assert.True(loaded.LoadMetaData(themeId).Successful);
                Assert.Equal("Fire safety", loaded.Title);
                Assert.Equal("Verhalten im Brandfall", loaded.Description);
                Assert.Equal("2.1", loaded.WbtVersion);
                Assert.Equal(90, loaded.LearningDuration);
            }
            finally
            {
                // The recursive delete sits in finally, so the temp manifest is removed even when
                // an assertion fails.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ManifestIsReadFromAPackageFolderBelowTheMandatorsThemes()
        {
            var mandator = DatabaseTests.NewMandator();
            var user = AppUser.Get(DatabaseTests.NewUser(mandator, "ada"), false);
            // The package goes into the subfolder forklift of the mandator's material folder,
            // which GetThemeManifestFromFile is given as the relative path "/forklift".
            var folder = Path.Combine(BOTheme.GetMaterialFolderAsUnc(mandator.Id), "forklift");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "imsmanifest.xml"), ThemeImportTests.LomManifest);
            try
            {
                var manifest = BOThemeManifest.GetThemeManifestFromFile(user, "/forklift", null);
                Assert.IsType<ThemeManifestV1P1>(manifest);
                Assert.True(manifest.Parse().Successful);
                // Parsing yields the manifest's own title, Brandschutz, whereas the first test
                // stores the title passed to SaveMetaData.
                Assert.Equal("Brandschutz", manifest.Title);
            }
            finally
            {
                // The whole material folder of this mandator is removed, not only the package
                // subfolder.
                Directory.Delete(BOTheme.GetMaterialFolderAsUnc(mandator.Id), true);
            }
        }

        [Fact]
        public void ClassroomUserSyncCreatesTheMandatorsUsersThere()
        {
            // The registrar name, password and customer id 7 given to the server are the same
            // values the mandator settings below carry.
            using (var server = new ViteroServer("registrar", "secret", new[] { 7 }, new[] { 10 }))
            {
                server.Start();
                var mandatorId = Guid.NewGuid();
                // The mandator name is m plus the first 12 hex digits of its id. The synced user
                // name asserted below starts with it.
                string name = "m" + mandatorId.ToString("N").Substring(0, 12);
                using (var connection = Database.CreateConnection())
                {
                    connection.Open();
                    connection.Execute("INSERT INTO tblMandators (id, name) VALUES (@mandatorId, @name)", new { mandatorId, name });
                    foreach (var setting in new Dictionary<string, string> { { "NetucateAPIUrl", server.Url }, { "NetucateRegistrarName", "registrar" },
                        { "NetucateRegistrarPassword", "secret" }, { "NetucateCustomerId", "7" } })
                        connection.Execute("INSERT INTO tblMandatorSettings (mandator_id, codekey, value) VALUES (@mandatorId, @key, @value)", new { mandatorId, key = setting.Key, value = setting.Value });
                    // Two users are added: ada with name, email and language 1031, and nameless
                    // with NULL name and email. The assertions expect only ada on the server.
                    connection.Execute("INSERT INTO tblUsers (mandator_id, descUserCn, firstname, lastname, email, Language_ID) VALUES (@mandatorId, 'ada', 'Ada', 'Lovelace', 'ada@example.org', 1031), (@mandatorId, 'nameless', NULL, NULL, NULL, 1033)", new { mandatorId });
                }

                // The mandator is loaded after the inserts, so it carries the settings written
                // above.
                var api = VirtualClassRoomAPIFactory.CreateAPI(BOMandator.GetMandator(mandatorId));
                api.SyncUsers();

                // Single() fails if nameless was synced as well. The server's user name is
                // mandator name, underscore and login, for example m1a2b3c4d5e6f_ada, and language
                // 1031 is expected as locale de.
                var user = api.GetUsersList().Single();
                Assert.Equal(name + "_ada", user.UserName);
                Assert.Equal("ada@example.org", user.Email);
                Assert.Equal("de", user.Locale);
            }
        }

        [Fact]
        public void ViteroBookingOfAVirtualTrainingEventIsStoredWithTheEvent()
        {
            using (var server = new ViteroServer("registrar", "secret", new[] { 7 }, new[] { 10 }))
            {
                server.Start();
                var mandator = DatabaseTests.NewMandator("NetucateAPIUrl", server.Url, "NetucateRegistrarName", "registrar",
                    "NetucateRegistrarPassword", "secret", "NetucateCustomerId", "7");
                var admin = AppUser.Get(DatabaseTests.NewUser(mandator, "admin"), false);
                // INSERT IGNORE adds the CREATE mail template for training titles unless that row
                // already exists. The title save below runs with the template in place.
                DatabaseTests.Sql("INSERT IGNORE INTO tblMailTemplates (id, mandator_id, codekey, category_id) VALUES (UUID(), @m, 'AdminTool.Inhalt.Trainings.TrainingTitle.CREATE', 1)", new { m = mandator.Id });
                var title = new TrainingTitleModel { Title = "Sales", TitleForLearners = "Sales", CurrentWorkflow = BOTraining.WorkflowType.Pull };
                title.Save(admin);
                // The event starts at 09:00 thirty days from today, lasts three hours and has ten
                // seats.
                var start = DateTime.Today.AddDays(30).AddHours(9);
                var training = new TrainingEventModel { TrainingTitleID = title.Id.Value, Title = "Sales online", TitleForLearners = "Sales", IsVirtual = true,
                    StartDate = start, EndDate = start.AddHours(3), RoomSize = 10 };

                // The classroom booking comes before Save, so the ActivityId and
                // VirtualSessionCode it puts on the model are stored with the event.
                var booked = training.SaveVirtualTrainingData(admin);
                Assert.True(booked.Success, booked.Error);
                training.Save(admin);

                // A new model holding only the id is filled by InitPageData, so the values
                // compared below are the stored ones.
                var read = new TrainingEventModel { Id = training.Id };
                read.InitPageData(admin);
                Assert.NotNull(read.ActivityId);
                Assert.Equal(training.ActivityId, read.ActivityId);
                Assert.Equal(training.VirtualSessionCode, read.VirtualSessionCode);
                // The activity is fetched from the server by its id, and its start must equal the
                // start of the event.
                var activity = VirtualClassRoomAPIFactory.CreateAPI(mandator).GetActivity(read.ActivityId.ToString());
                Assert.Equal(start, activity.Start);
            }
        }
    }
}
