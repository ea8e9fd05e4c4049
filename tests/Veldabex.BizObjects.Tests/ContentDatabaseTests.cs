/*
 * Each test creates its own mandator and users through NewMandator and NewUser from DatabaseTests,
 * so queries scoped to a mandator see only that test's rows. Tests in the same xUnit collection
 * are not run in parallel with each other. Rows that the business objects under test only read are
 * inserted with raw SQL through Sql. Content that has to pass through versioning is saved through
 * the models or the versioning coordinators. The helpers below build items, status rows and
 * qualifications that several tests combine.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Linker;
using Veldabex.BizObjects.Linker.Generators;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.BizObjects.Versioning;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using Xunit;
using static Veldabex.BizObjects.Tests.DatabaseTests;

namespace Veldabex.BizObjects.Tests
{
    /// <summary>
    /// Documents, links, the library, modules, topic areas, qualifications, curricula, the education card and external
    /// items, run through the business objects and models against the database made from database/*.sql.
    /// </summary>
    [Collection("Database")]
    public class ContentDatabaseTests
    {
        /// <summary>
        /// Saves an item of the mandator that learners can see, and returns the id that SaveItem
        /// reports. Every item gets an education time of 90, which the credit point and validation
        /// tests later read back.
        /// </summary>
        private static Guid NewItem(Mandator mandator, int userId, ItemType type, string title, bool external = false)
        {
            return BOItems.SaveItem(userId, mandator.Id, null, new Item { ItemTypeId = (int)type, IsAvailableForLearners = 1, IsVisibleInEducationCard = 1,
                IsExternal = (byte)(external ? 1 : 0), Title = title, TitleForLearners = title, RightGlobal = 1, EducationTime = 90 });
        }

        /// <summary>
        /// Writes one status row for a user and item. The start is stored as both start and end
        /// date, so a period filter sees the same date either way; score stays null unless given.
        /// </summary>
        private static void NewStatus(int userId, Guid itemId, int progressState, DateTime start, int? score = null)
        {
            Sql("INSERT INTO tblUserItemStatus (id, user_id, item_id, progressState, score, startDate, endDate) VALUES (UUID(), @userId, @itemId, @progressState, @score, @start, @start)",
                new { userId, itemId, progressState, score, start });
        }

        /// <summary>
        /// Inserts the qualification row directly at version 1 and returns its fresh id, without
        /// going through a business object.
        /// </summary>
        private static Guid NewQualification(Mandator mandator, string title)
        {
            var id = Guid.NewGuid();
            Sql("INSERT INTO tblObjects (id, version, mandator_id, objectType_id, title) VALUES (@id, 1, @m, 1, @title)", new { id, m = mandator.Id, title });
            return id;
        }

        /// <summary>
        /// Saves a document through the versioning coordinator and fails the test at once if
        /// SaveVersion does not report success. The folder name is what the import path lookup in
        /// the first test later matches, and the href points at index.html inside that folder.
        /// </summary>
        private static Guid SaveDocument(Mandator mandator, AppUser user, string title, string folder, bool readConfirmation)
        {
            var document = new DocumentModel { Id = Guid.NewGuid(), Title = title, TitleForLearners = title, FolderName = folder, Href = folder + "/index.html",
                ReadConfirmation = readConfirmation, ImportedDate = new DateTime(2026, 3, 4), ImportedByUserId = user.UserId, IsAvailableForLearners = true };
            Assert.True(new DocumentVersioningCoordinator(new BODocuments(), new BOItems(), new BOItemContents(), new BORecertificationExcludedTargetGroups(),
                new DbAuthorizationData(), new VersionCommitManager(new DbVersionData()), "documents/" + folder, "documents").SaveVersion(null, document, mandator.Id, user.UserId).Value);
            return document.Id.Value;
        }

        [Fact]
        public void DocumentsAreListedAndADocumentsStatusAndReadConfirmationGoIntoItsExecuteLink()
        {
            var mandator = NewMandator();
            var user = AppUser.Get(NewUser(mandator, "editor"), false);
            int learner = NewUser(mandator, "learner");
            Guid code = SaveDocument(mandator, user, "Fire code", "firecode", true);
            Guid plan = SaveDocument(mandator, user, "Alarm plan", "alarmplan", false);
            // The learner has a status row on the first document and is assigned to it, but has
            // neither for the second. The accessibility checks at the end of the test rely on that
            // difference.
            NewStatus(learner, code, 4, DateTime.Now.AddDays(-1));
            Sql("INSERT INTO tblUserItemAssignments (user_id, item_id) VALUES (@learner, @code)", new { learner, code });

            int total = 0;
            // Both documents of the fresh mandator are listed, and total receives the overall
            // count, here 2. Ascending title order puts Alarm plan first, and descending order
            // reverses it.
            var list = BODocuments.Select(user, BODocuments.SelectionMode.Edit, null, null, null, BOLibrary.SortSpec.TitleAsc, 0, 10, ref total);
            Assert.Equal(2, total);
            Assert.Equal(new[] { "Alarm plan", "Fire code" }, list.Rows.Cast<DataRow>().Select(r => (string)r["title"]));
            Assert.Equal("Fire code", BODocuments.Select(user, BODocuments.SelectionMode.Edit, null, null, null, BOLibrary.SortSpec.TitleDesc, 0, 10, ref total).Rows[0]["title"]);
            // The search text alarm* matches only the document whose title starts with Alarm, so
            // the match ignores case.
            Assert.Equal(plan, Assert.Single(BODocuments.Select(user, BODocuments.SelectionMode.Edit, "alarm*", null, null, BOLibrary.SortSpec.TitleAsc, 0, 10, ref total).Rows.Cast<DataRow>())["id"]);

            var status = BODocuments.GetDocumentStatusAndReadConfirmationData(learner, code);
            Assert.True(status.ReadConfirmation);
            Assert.Equal(4, status.ItemStatus);
            // The execute link for the document carries the learner's read confirmation flag and
            // status as query values, as the Contains check shows. The last constructor argument
            // passes resource keys through unchanged.
            var spec = new LinkSpecification(ItemLinkType.Execute) { LinkedObjectId = code.ToString(), LinkedObjectType = LinkedObjectType.Document };
            string link = new DocumentLinkGenerator(spec, mandator, learner, new Uri("http://lms.example/app/Desktop.aspx"), "/app", key => key).GenerateLink();
            Assert.Contains("readConfirmation=True&itemStatus=4", link);
            // A user with no status row on a document gets status 0.
            Assert.Equal(0, BODocuments.GetDocumentStatusAndReadConfirmationData(user.UserId, plan).ItemStatus);

            // The lookup finds a document by its folder name within the mandator and reports
            // through accessible whether the learner may open it. Only the document the learner is
            // assigned to comes back as accessible.
            Assert.Equal(code, BODocuments.GetDocumentAccessibileByImportPathAndUser("firecode", mandator.Id, learner, out bool accessible));
            Assert.True(accessible);
            Assert.Equal(plan, BODocuments.GetDocumentAccessibileByImportPathAndUser("alarmplan", mandator.Id, learner, out accessible));
            Assert.False(accessible);
        }

        [Fact]
        public void LinksOfACategoryAreListed()
        {
            var mandator = NewMandator();
            var user = AppUser.Get(NewUser(mandator, "editor"), false);
            Guid safety = Guid.NewGuid(), other = Guid.NewGuid();
            // Two links are saved in different categories, each through its own coordinator call
            // whose success is asserted.
            foreach (var link in new[] { new LinkModel { Id = Guid.NewGuid(), Title = "Intranet", Url = "https://intranet.invalid", CategoryId = safety },
                new LinkModel { Id = Guid.NewGuid(), Title = "Canteen", Url = "https://canteen.invalid", CategoryId = other } })
                Assert.True(new LinkVersioningCoordinator(new BOLinks(), new BOItems(), new DbAuthorizationData(), new VersionCommitManager(new DbVersionData()))
                    .SaveVersion(null, link, mandator.Id, user.UserId).Value);

            // Only the link of the chosen category is returned, with its title and URL.
            var row = Assert.Single(BOLinks.SelectTopicLinks(safety, mandator.Id).Rows.Cast<DataRow>());
            Assert.Equal("Intranet", row["title"]);
            Assert.Equal("https://intranet.invalid", row["url"]);
            Assert.Equal(2, BOLinks.SelectTopicLinks(Guid.Empty, mandator.Id).Rows.Count);
        }

        [Fact]
        public void LibraryEntryIsReadInTheUsersLanguageByUsersOfItsMandator()
        {
            var mandator = NewMandator();
            var user = AppUser.Get(NewUser(mandator, "reader"), false);
            var id = Guid.NewGuid();
            // The library entry and its two language texts are inserted directly.
            Sql("INSERT INTO tblLibrary (id, mandator_id, folderName, href) VALUES (@id, @m, 'rules', 'rules/house/rules.pdf')", new { id, m = mandator.Id });
            Sql("INSERT INTO tblLibraryTexts (library_id, language_id, title) VALUES (@id, 1031, 'Hausordnung'), (@id, 1033, 'House rules')", new { id });

            // With null as the language, the reader picks the user's language, which for this new
            // user yields Hausordnung. An explicit language id overrides that choice.
            var entry = BOLibrary.SelectSingle(id, user, null);
            Assert.Equal("Hausordnung", entry["title"]);
            Assert.Equal("rules/house/rules.pdf", entry["href"]);
            Assert.Equal("House rules", BOLibrary.SelectSingle(id, user, 1033)["title"]);
            // A user of another mandator gets null instead of a row.
            Assert.Null(BOLibrary.SelectSingle(id, AppUser.Get(NewUser(NewMandator(), "stranger"), false), null));
        }

        [Fact]
        public void ModuleIsSavedWithItsItemsReadBackWithItsTitleAndBlocksAnItemUntilItsPreconditionIsPassed()
        {
            var mandator = NewMandator();
            var user = AppUser.Get(NewUser(mandator, "editor"), false);
            int learner = NewUser(mandator, "learner");
            Guid basics = NewItem(mandator, user.UserId, ItemType.Test, "Basics"), exam = NewItem(mandator, user.UserId, ItemType.Test, "Exam");
            // The items are given SortOrder 1 and 2 so the sorted listing below can check their
            // order.
            var module = new ModuleModel { Title = "Fire safety", TitleForLearners = "Fire safety for all",
                ItemsAssigned = new List<ModuleItem> { new ModuleItem { ItemId = basics, SortOrder = 1 }, new ModuleItem { ItemId = exam, SortOrder = 2 } } };
            // Save gives the module its id, which the rest of the test reads from module.Id.
            module.Save(user);

            Guid moduleId = module.Id.Value;
            Assert.Equal("Fire safety", BOModules.Instance.GetModule(moduleId.ToString())["title"]);
            int total = 0;
            // Sorted by SortOrder ascending, the listing returns basics before exam.
            var items = BOModules.Instance.SelectByModule(moduleId, ItemType.AllItemTypes, 1, 10, ref total, BOModules.ItemSortSpec.SortOrder_Asc, user);
            Assert.Equal(new[] { basics, exam }, items.Rows.Cast<DataRow>().Select(r => (Guid)r["item_id"]));

            // The dependency row makes the exam require the basics item.
            Sql("INSERT INTO tblModuleItemDependencies (module_id, item_id, requiredItem_id) VALUES (@moduleId, @exam, @basics)", new { moduleId, exam, basics });
            // While the learner has no status on basics, that item blocks the exam, and the row
            // carries the module's learner title.
            var blocking = Assert.Single(BOModules.Instance.GetBlockingModuleItems(mandator.Id, moduleId, learner, exam).Rows.Cast<DataRow>());
            Assert.Equal(basics, blocking["item_id"]);
            Assert.Equal("Fire safety for all", blocking["moduleTitleForLearners"]);
            // After a status row on basics, the exam is no longer blocked, even with the module id
            // left null in this call.
            NewStatus(learner, basics, 4, DateTime.Now);
            Assert.Empty(BOModules.Instance.GetBlockingModuleItems(mandator.Id, null, learner, exam).Rows);

            // The module is loaded, renamed, stripped of the exam and saved again. The new title
            // is read back for the version that the reloaded model reports.
            var loaded = new ModuleModel { Id = moduleId };
            loaded.InitPageData(user);
            loaded.Title = "Fire drill";
            loaded.ItemsAssigned = loaded.ItemsAssigned.Where(i => i.ItemId == basics).ToList();
            loaded.Save(user);
            var again = new ModuleModel { Id = moduleId };
            again.InitPageData(user);
            Assert.Equal(basics, Assert.Single(again.ItemsAssigned).ItemId);
            Assert.Equal("Fire drill", BOModules.Instance.GetModule(moduleId.ToString(), user, again.Version)["title"]);
            // Saving an empty item list removes every item assignment of the module.
            again.ItemsAssigned = new List<ModuleItem>();
            again.Save(user);
            Assert.Empty(BOModules.Instance.SelectByModule(moduleId, ItemType.AllItemTypes, 1, 10, ref total, BOModules.ItemSortSpec.SortOrder_Asc, user).Rows);
        }

        [Fact]
        public void TopicAreaIsMadeUpdatedAndGivenItemsAndCurricula()
        {
            var mandator = NewMandator();
            var user = AppUser.Get(NewUser(mandator, "editor"), false);
            Guid test = NewItem(mandator, user.UserId, ItemType.Test, "Exam"), video = NewItem(mandator, user.UserId, ItemType.Video, "Film");
            Guid curriculum = NewItem(mandator, user.UserId, ItemType.EduOffer, "Safety path");
            // The mandator name is appended to the tag so it differs from tags made by other
            // tests. The changed flag is set together with the curriculum list that the test
            // expects to read back.
            var area = new TopicAreaModel { Tag = "SAFE" + mandator.Name, IsAssignedCurriculumEduOffersChanged = true };
            area.LocalizedTitles[1031] = "Sicherheit";
            // Items are added out of order with sort values 2 and 1. After reloading they come
            // back by that value, test before video.
            area.ItemsAssigned.Add(new KeyValuePair<Guid, int>(video, 2));
            area.ItemsAssigned.Add(new KeyValuePair<Guid, int>(test, 1));
            area.CurriculumEduOffersAssigned.Add(new KeyValuePair<Guid, int>(curriculum, 1));
            area.Save(user);

            // Reloading by id fills titles, mandator and assignments from the database.
            var loaded = new TopicAreaModel { Id = area.Id };
            loaded.InitPageData(user);
            Assert.Equal("Sicherheit", loaded.LocalizedTitles[1031]);
            Assert.Equal(mandator.Id, loaded.MandatorId);
            Assert.Equal(new[] { test, video }, loaded.ItemsAssigned.Select(p => p.Key));
            Assert.Equal(curriculum, Assert.Single(loaded.CurriculumEduOffersAssigned).Key);
            // A tag in use is reported as not unique. After the rename in the next step, the old
            // tag is reported free again.
            Assert.False(new BOTopicArea().IsTagUnique(Guid.Empty, "SAFE" + mandator.Name).Value);

            loaded.Tag = "FIRE" + mandator.Name;
            loaded.ItemsAssigned.RemoveAll(p => p.Key == video);
            // Saving with the video removed leaves only the test item assigned to the topic area.
            loaded.Save(user);
            Assert.Equal("FIRE" + mandator.Name, new BOTopicArea().GetTopicAreaNonLocalized(area.Id.Value).Value.Tag);
            Assert.Equal(test, Assert.Single(BOTopicArea.GetTopicAreaItems(area.Id.Value, mandator.Id)).Key);
            Assert.True(new BOTopicArea().IsTagUnique(Guid.Empty, "SAFE" + mandator.Name).Value);
        }

        [Fact]
        public void ItemIsAssignedToQualificationsAndRemovedFromOne()
        {
            var mandator = NewMandator();
            int editor = NewUser(mandator, "editor");
            Guid item = NewItem(mandator, editor, ItemType.Test, "Exam");
            Guid fire = NewQualification(mandator, "Fire warden"), aid = NewQualification(mandator, "First aider");

            // Each assignment adds one row to the item's qualification list, and removing one
            // leaves the other.
            BOQualifications.AssignItem(fire, item, editor);
            BOQualifications.AssignItem(aid, item, editor);
            Assert.Equal(new[] { "Fire warden", "First aider" }, BOQualifications.SelectByItem(mandator.Id, item).Rows.Cast<DataRow>().Select(r => (string)r["title"]));
            BOQualifications.RemoveItem(fire, item, editor);
            Assert.Equal(aid, Assert.Single(BOQualifications.SelectByItem(mandator.Id, item).Rows.Cast<DataRow>())["id"]);
            // The lookup is scoped to the mandator, so another mandator sees no rows.
            Assert.Empty(BOQualifications.SelectByItem(NewMandator().Id, item).Rows);
        }

        [Fact]
        public void CreditPointsOfTwoUsersAreTheirPassedItemsOfTheQualificationInThePeriod()
        {
            var mandator = NewMandator();
            int ada = NewUser(mandator, "ada"), bob = NewUser(mandator, "bob");
            // Only counted and external belong to the qualification. The item named other is
            // passed in the same period but lies outside the qualification.
            Guid counted = NewItem(mandator, ada, ItemType.Test, "Exam"), other = NewItem(mandator, ada, ItemType.Test, "Quiz");
            Guid external = NewItem(mandator, ada, ItemType.Course, "Outside course", true);
            Guid qualification = NewQualification(mandator, "Fire warden");
            BOQualifications.AssignItem(qualification, counted, ada);
            BOQualifications.AssignItem(qualification, external, ada);
            // The first user's three status rows fall inside the queried year. The second user's
            // row on counted lies in the year before, and the row on external has state 3.
            NewStatus(ada, counted, 4, new DateTime(2025, 5, 1));
            NewStatus(ada, external, 4, new DateTime(2025, 7, 1));
            NewStatus(ada, other, 4, new DateTime(2025, 5, 1));
            NewStatus(bob, counted, 4, new DateTime(2024, 5, 1));
            NewStatus(bob, external, 3, new DateTime(2025, 5, 1));

            // The first user gets counted and external, each with the education time 90 set by
            // NewItem. The item named other is left out because it is not assigned to the
            // qualification.
            var adas = BOCreditPoints.GetUsersCreditPoints(ada, new DateTime(2025, 1, 1), new DateTime(2026, 1, 1), qualification, false);
            Assert.Equal(new[] { counted, external }, adas.Rows.Cast<DataRow>().Select(r => (Guid)r["item_id"]));
            Assert.Equal(90, Convert.ToInt32(adas.Rows[0]["educationTime"]));
            // With the last argument true, only the external item is returned.
            Assert.Equal(external, Assert.Single(BOCreditPoints.GetUsersCreditPoints(ada, new DateTime(2025, 1, 1), new DateTime(2026, 1, 1), qualification, true).Rows.Cast<DataRow>())["item_id"]);
            // Nothing counts for the second user in this period: counted falls outside it, and the
            // external row with state 3 is not listed. Moving the period a year back finds the
            // counted item.
            Assert.Empty(BOCreditPoints.GetUsersCreditPoints(bob, new DateTime(2025, 1, 1), new DateTime(2026, 1, 1), qualification, false).Rows);
            Assert.Single(BOCreditPoints.GetUsersCreditPoints(bob, new DateTime(2024, 1, 1), new DateTime(2025, 1, 1), qualification, false).Rows);
        }

        [Fact]
        public void CurriculumIsSavedWithItsModulesAndBlockedForUsersItIsNotOpenTo()
        {
            var mandator = NewMandator();
            var user = AppUser.Get(NewUser(mandator, "editor"), false);
            int learner = NewUser(mandator, "learner"), other = NewUser(mandator, "other");
            Guid second = NewItem(mandator, user.UserId, ItemType.Module, "Second"), first = NewItem(mandator, user.UserId, ItemType.Module, "First");
            // The module items also get rows in tblModules at version 1. The availability update
            // at the end of the test changes these rows.
            Sql("INSERT INTO tblModules (id, version, mandator_id) VALUES (@first, 1, @m), (@second, 1, @m)", new { first, second, m = mandator.Id });
            var curriculum = new EduOfferModel { Title = "Safety path", IsAvailableForLearners = true, IsMandatory = MandatorySelection.Mandatory, Weight = 3,
                ModulesAssigned = new Dictionary<Guid, string> { { first, "First" }, { second, "Second" } } };
            curriculum.Save(user);

            Guid id = curriculum.Id.Value;
            var loaded = new EduOfferModel { Id = id };
            loaded.InitPageData(user);
            Assert.Equal(3, loaded.Weight);
            // Modules come back in assignment order, first before second, although second was
            // created first.
            Assert.Equal(new[] { first, second }, loaded.ModulesAssigned.Keys);
            Assert.Equal("Safety path", BOEduOffer.Instance.SelectByID(id.ToString(), user.UserId)["title"]);

            // The learner is assigned to the curriculum and the other user is not, so only the
            // assigned learner starts out unblocked.
            Sql("INSERT INTO tblUserItemAssignments (user_id, item_id) VALUES (@learner, @id)", new { learner, id });
            Assert.False(BOEduOffer.Instance.IsEduOfferBlockedForUser(id, learner));
            Assert.True(BOEduOffer.Instance.IsEduOfferBlockedForUser(id, other));
            // Once the availableTo of both modules lies in the past, the curriculum is blocked for
            // the assigned learner as well.
            Sql("UPDATE tblModules SET availableTo = @past WHERE id IN (@first, @second)", new { past = DateTime.Now.AddDays(-1), first, second });
            Assert.True(BOEduOffer.Instance.IsEduOfferBlockedForUser(id, learner));
        }

        [Fact]
        public void EducationCardCountsItsEntriesForTheGaugeFillsItsTablesAndListsTheValidationData()
        {
            var mandator = NewMandator();
            var user = AppUser.Get(NewUser(mandator, "learner"), false);
            Guid test = NewItem(mandator, user.UserId, ItemType.Test, "Exam"), theme = NewItem(mandator, user.UserId, ItemType.Theme, "Course");
            Guid document = NewItem(mandator, user.UserId, ItemType.Document, "Fire code"), module = NewItem(mandator, user.UserId, ItemType.Module, "Safety");
            // Three items get status rows, the test with score 80. The module has no status of its
            // own but contains the test, and so does the qualification, so each validation list
            // below finds one row.
            NewStatus(user.UserId, test, 4, new DateTime(2026, 2, 1), 80);
            NewStatus(user.UserId, theme, 3, new DateTime(2026, 2, 2));
            NewStatus(user.UserId, document, 4, new DateTime(2026, 2, 3));
            Sql("INSERT INTO tblModuleItems (module_id, item_id) VALUES (@module, @test)", new { module, test });
            Guid qualification = NewQualification(mandator, "Fire warden");
            BOQualifications.AssignItem(qualification, test, user.UserId);

            // With all six flags on, the three items with status are counted. Switching off the
            // second flag leaves 2.
            Assert.Equal(3, BOEducationCard.GetEducationCardForGauge(user.UserId, true, true, true, true, true, true));
            Assert.Equal(2, BOEducationCard.GetEducationCardForGauge(user.UserId, true, false, true, true, true, true));

            // HandleRow fills these empty tables, putting each history row into the table that
            // matches its item type.
            DataTable themes = BOEducationCard.CreateThemesTable(user, false), tests = BOEducationCard.CreateTestTable(user, false),
                trainings = BOEducationCard.CreateSeminarTable(user, false), library = BOEducationCard.CreateLibraryTable(user, false),
                modules = BOEducationCard.CreateModuleTable(user, false), videos = BOEducationCard.CreateVideoTable(user, false);
            var card = BOEducationCard.GetUserHistoryForEducationCardLearner(user.UserId, mandator.Id, 0, ItemType.Unknown, true);
            foreach (DataRow row in card.Rows)
                BOEducationCard.HandleRow(mandator, user, row, themes, tests, trainings, library, modules, videos);
            // The score 80 shows in the test table as the percentage text 80.00%. The document
            // lands in the library table under the column Dokument.
            Assert.Equal("80.00%", Assert.Single(tests.Rows.Cast<DataRow>())["Percentage"]);
            Assert.Equal(theme, Assert.Single(themes.Rows.Cast<DataRow>())["item_id"]);
            Assert.Equal("Fire code", Assert.Single(library.Rows.Cast<DataRow>())["Dokument"]);
            // The admin view, sorted by title descending, returns Fire code, Exam, Course; the
            // module without a status row is not listed.
            Assert.Equal(new[] { "Fire code", "Exam", "Course" }, BOEducationCard.GetUserHistoryForEducationCardAdminUser(user.UserId, mandator.Id,
                new Core.DTO.Filters.SearchOptions(user.UserId, false), null, Core.Enums.Sorting.EducationCard.ByTitleDesc).Rows.Cast<DataRow>().Select(r => (string)r["title"]));

            // The status id of the test's history row is the key for the validation queries below.
            Guid status = (Guid)card.Rows.Cast<DataRow>().Single(r => (Guid)r["id"] == test)["status_id"];
            Assert.Equal(80, Convert.ToInt32(Assert.Single(BOEducationCard.GetValidationData(user.UserId, test, status).Rows.Cast<DataRow>())["score"]));
            Assert.Equal(module, Assert.Single(BOEducationCard.GetValidationModuleList(test, status).Rows.Cast<DataRow>())["module_id"]);
            Assert.Equal(90, Convert.ToInt32(Assert.Single(BOEducationCard.GetValidationQualificationList(test, status).Rows.Cast<DataRow>())["educationTime"]));
            // The user belongs to no target group, so that list is empty.
            Assert.Empty(BOEducationCard.GetValidationTargetGroupList(user.UserId, status).Rows);
            Assert.Equal("Exam", BOEducationCard.GetItemInfoDetails(user.UserId, test, status)["title"]);
        }

        [Fact]
        public void ExternalItemIsListedEnteredForTwoUsersChangedForOneAndDeleted()
        {
            var mandator = NewMandator();
            var admin = AppUser.Get(NewUser(mandator, "admin"), false);
            int ada = NewUser(mandator, "ada"), bob = NewUser(mandator, "bob");
            var unit = Guid.NewGuid();
            Sql("INSERT INTO tblOrganisationUnits (id, mandator_id, name) VALUES (@unit, @m, 'Sales')", new { unit, m = mandator.Id });
            Sql("INSERT INTO tblUserOrganisationUnits (user_id, organisationUnit_id) VALUES (@admin, @unit), (@ada, @unit), (@bob, @unit)", new { admin = admin.UserId, ada, bob, unit });
            var course = new ExternalItemModel { ItemType = ItemType.Course, Title = "First aid", TitleForLearners = "First aid", Organizer = "Red Cross",
                StartDate = new DateTime(2025, 5, 4), EndDate = new DateTime(2025, 5, 5), Location = "Munich" };
            // Save gives the new external item its id.
            BOExternalItems.Save(course, admin);
            Guid id = course.Id.Value;

            int total = 0;
            // A search for aid in the global field, limited to the item's year, finds the one
            // item, so total is 1.
            var list = BOExternalItems.SelectAll(mandator.Id, 1031, BOExternalItems.Field.global, "aid", 0, null, 2025, 0, 10, ref total, admin);
            Assert.Equal(1, total);
            Assert.Equal("Red Cross", Assert.Single(list.Rows.Cast<DataRow>())["organizer"]);
            Assert.Equal("Red Cross", BOExternalItems.SelectItem(id)["organizer"]);
            // The item's year is the only year the filter offers.
            Assert.Equal(2025, Convert.ToInt32(Assert.Single(BOExternalItems.SelectFilterYears(mandator).Rows.Cast<DataRow>())["year"]));

            Assert.True(BOExternalItems.AssignUsers(id, admin, new List<int> { ada, bob }));
            var file = Guid.NewGuid();
            // The update changes only the second user's end date and certificate. The first user
            // keeps the end date taken from the item.
            Assert.True(BOExternalItems.UpdateExternalItemForUser(id, bob, endDate: new DateTime(2025, 5, 6), certificateFileId: file));
            Assert.Equal(new DateTime(2025, 5, 5), BOExternalItems.GetUserExternalItemData(id, ada)["endDate"]);
            Assert.Equal(file, BOExternalItems.GetUserExternalItemData(id, bob)["certificateFileId"]);
            // Both assigned users are listed. The ids are sorted in the test, so the listing's own
            // order is not checked here.
            var users = BOExternalItems.SelectUsers(id, null, true, 0, 0, null, ref total, admin);
            Assert.Equal(new[] { ada, bob }, users.Rows.Cast<DataRow>().Select(r => (int)r["user_id"]).OrderBy(u => u));
            // With this sort argument, the second user comes first.
            Assert.Equal(bob, BOExternalItems.SelectUsers(id, null, true, (int)BOExternalItems.AssignFields.lastname + 1, 0, null, ref total, admin).Rows[0]["user_id"]);
            // The admin was never assigned to the item, so an update for the admin returns false.
            Assert.False(BOExternalItems.UpdateExternalItemForUser(id, admin.UserId, new DateTime(2025, 5, 4)));

#pragma warning disable CS0618
            Assert.True(BOExternalItems.Delete(id, admin));
            Assert.False(BOExternalItems.Delete(id, admin));
#pragma warning restore CS0618
            // With the only item gone, the year filter returns null rather than an empty table.
            Assert.Null(BOExternalItems.SelectFilterYears(mandator));
        }
    }
}
