/*
 * Runs item look-ups, access checks, statuses, education-card and assigned-item tiles, OU
 * permissions and corrections through the business objects against the shared test database. Each
 * test makes a fresh mandator and users through DatabaseTests.NewMandator and NewUser, then writes
 * the rows it needs straight into the tables with Sql before calling BOItems, BOCorrections or
 * BOTests. The local NewItem and Status helpers add item rows and user status rows with only the
 * columns a test cares about. Because the "Database" collection shares one database, values that
 * are not scoped to a mandator are made unique per run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Veldabex.Core.Enums;
using Xunit;
using static Veldabex.BizObjects.Tests.DatabaseTests;

namespace Veldabex.BizObjects.Tests
{
    /// <summary>
    /// The item look-ups, a user's access to items, the education card and assigned-items tiles and corrections, run
    /// through the business objects against the database made from database/*.sql, each test with its own mandator.
    /// </summary>
    [Collection("Database")]
    public class ItemsAccessDatabaseTests
    {
        private static Guid NewItem(Mandator mandator, string title, ItemType type, string extra = "", object values = null)
        {
            var id = Guid.NewGuid();
            Sql("INSERT INTO tblItems (id, mandator_id, itemType_id, title, tag) VALUES (@id, @mandator, @type, @title, @title)",
                new { id, mandator = mandator.Id, type = (int)type, title });
            // An empty extra skips the UPDATE entirely, so callers that need no further columns
            // pay for one statement only.
            if (extra != "")
            {
                // A null values object becomes an empty anonymous object, so a fragment without
                // parameters still gets the @id parameter added.
                var parameters = new Dapper.DynamicParameters(values ?? new { });
                parameters.Add("id", id);
                Sql("UPDATE tblItems SET " + extra + " WHERE id = @id", parameters);
            }
            return id;
        }

        /// <summary>
        /// Adds one status row with a database-made id and equal start and end dates, so tests
        /// order statuses only by the start they pass in.
        /// </summary>
        private static void Status(int userId, Guid itemId, int progressState, DateTime start)
        {
            Sql("INSERT INTO tblUserItemStatus (id, user_id, item_id, progressState, startDate, endDate) VALUES (UUID(), @userId, @itemId, @progressState, @start, @start)",
                new { userId, itemId, progressState, start });
        }

        [Fact]
        public void ItemTypesAndLearningTypesAreLookedUp()
        {
            Assert.Contains(ItemType.Test, BOItems.ScorableItemTypes);
            Assert.DoesNotContain(ItemType.Link, BOItems.ScorableItemTypes);
            // The result must be exactly these ids in this order, so an added, dropped or
            // reordered item type fails the test.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 7, 10 }, BOItems.SelectItemTypes(true, true, null).Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["id"])));
            Assert.Contains("Link", BOItems.SearchableItems().Rows.Cast<DataRow>().Select(r => (string)r["codekey"]));

            // tblLearningTypes is filled without a mandator, so a random suffix keeps the codekey
            // unique across runs. With "N" format the GUID is 32 hex characters, and the first 8
            // are used, e.g. "Blended" plus 8 characters.
            string codekey = "Blended" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Sql("INSERT INTO tblLearningTypes (codekey) VALUES (@codekey)", new { codekey });
            int id = Scalar<int>("SELECT id FROM tblLearningTypes WHERE codekey = @codekey", new { codekey });
            Assert.Equal(codekey, BOItems.SelectLearningType(id)["codekey"]);
            Assert.Contains(id, BOItems.SelectLearningTypes().Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["id"])));
            // An id that no row has gives null rather than an empty row.
            Assert.Null(BOItems.SelectLearningType(-1));
        }

        [Fact]
        public void UsersRightOnAnItemAndStatusInItComeFromAssignmentRightsAndStatuses()
        {
            var mandator = NewMandator();
            // The three users reach the item in different ways: learner through a direct
            // assignment, editor through an organisation unit with a permission on the item, and
            // other not at all.
            int learner = NewUser(mandator, "learner"), other = NewUser(mandator, "other"), editor = NewUser(mandator, "editor");
            Guid item = NewItem(mandator, "Fire safety", ItemType.Test);
            Guid unit = Guid.NewGuid();
            Sql("INSERT INTO tblOrganisationUnits (id, mandator_id, name) VALUES (@unit, @mandator, 'Plant')", new { unit, mandator = mandator.Id });
            Sql("INSERT INTO tblUserOrganisationUnits (user_id, organisationUnit_id) VALUES (@editor, @unit)", new { editor, unit });
            // The permission value 2 is written raw to the OU permission row, and the editor's
            // access check below relies on it.
            Sql("INSERT INTO tblItemsOUPermissions (item_id, organisationUnit_id, permission) VALUES (@item, @unit, 2)", new { item, unit });
            Sql("INSERT INTO tblUserItemAssignments (user_id, item_id) VALUES (@learner, @item)", new { learner, item });
            Status(learner, item, 5, DateTime.Now.AddDays(-3));
            // The two statuses differ only in state and start day, three days ago and one day ago.
            // The assertion below expects Passed from them.
            Status(learner, item, 4, DateTime.Now.AddDays(-1));

            Assert.True(BOItems.CanUserAccessItem(mandator.Id, learner, item, ItemType.Test, false, default(ViewModelType)));
            Assert.True(BOItems.CanUserAccessItem(mandator.Id, editor, item, ItemType.Test, false, default(ViewModelType)));
            Assert.False(BOItems.CanUserAccessItem(mandator.Id, other, item, ItemType.Test, false, default(ViewModelType)));
            // Even the assigned learner is refused when the wrong item type is passed, so the type
            // argument takes part in the check.
            Assert.False(BOItems.CanUserAccessItem(mandator.Id, learner, item, ItemType.Link, false, default(ViewModelType)));

            Assert.Equal(ProgressState.Passed, BOItems.GetUserItemStatus(item, learner));
            // A user with no status rows gets None and not an exception.
            Assert.Equal(ProgressState.None, BOItems.GetUserItemStatus(item, other));
        }

        [Fact]
        public void EducationCardTileShowsTheStatusesOfTheKindsTheMandatorDisplays()
        {
            // The mandator is created with this setting set to "false", and the tiles below are
            // expected to leave out the test item.
            var mandator = NewMandator("EducationCardDisplayHistoryOfTest", "false");
            int learner = NewUser(mandator, "learner");
            Guid theme = NewItem(mandator, "Basics", ItemType.Theme, "titleForLearners = 'Basics for you', description = 'Intro'");
            Guid test = NewItem(mandator, "Exam", ItemType.Test);
            Guid document = NewItem(mandator, "Rules", ItemType.Document);
            Status(learner, theme, 4, DateTime.Now.AddDays(-5));
            Status(learner, test, 4, DateTime.Now.AddDays(-4));
            Status(learner, document, 4, DateTime.Now.AddDays(-1));

            // The limit is 10 tiles, and the function passed in returns each string as it is.
            var tiles = BOItems.GetEducationHistoryItemTileEntries(learner, mandator.Id, 10, s => s, "http://127.0.0.1/");
            // Document (status one day ago) comes before theme (five days ago), so the newest
            // status is first, and the test item is absent.
            Assert.Equal(new[] { document, theme }, tiles.Select(t => t.ItemId));
            // The tile title is expected to come from titleForLearners, set through NewItem's
            // extra update, not from the plain title.
            Assert.Equal("Basics for you", tiles[1].Title);
            Assert.Equal(ItemType.Theme, tiles[1].ItemType);
            // With a limit of 1 only one tile is returned, even though two would qualify.
            Assert.Single(BOItems.GetEducationHistoryItemTileEntries(learner, mandator.Id, 1, s => s, "http://127.0.0.1/"));
        }

        [Fact]
        public void OrganisationUnitPermissionsAreSavedAndReadBack()
        {
            var mandator = NewMandator();
            int owner = NewUser(mandator, "owner");
            Guid item = NewItem(mandator, "Forklift", ItemType.Training);
            Guid root = Guid.NewGuid(), plant = Guid.NewGuid(), office = Guid.NewGuid();
            // A three-node tree: Company is the root with a NULL parent, and Plant and Office are
            // its children.
            Sql("INSERT INTO tblOrganisationUnits (id, mandator_id, parent_id, name) VALUES (@root, @m, NULL, 'Company'), (@plant, @m, @root, 'Plant'), (@office, @m, @root, 'Office')",
                new { root, plant, office, m = mandator.Id });
            Sql("INSERT INTO tblUserOrganisationUnits (user_id, organisationUnit_id) VALUES (@owner, @office)", new { owner, office });

            BOItems.SaveItemOUPermissions(item, new Dictionary<Guid, Right> { { plant, Right.Edit }, { office, Right.View } }, mandator.Id);
            // The second save lists only Plant, and the read-back below contains only Plant. A
            // save therefore replaces the earlier set, and Office's View right is gone.
            BOItems.SaveItemOUPermissions(item, new Dictionary<Guid, Right> { { plant, Right.FullAccess } }, mandator.Id);
            var saved = BOItems.GetAssignedItemOrganisationUnitsPermissions(item, null, mandator.Id).Value;
            Assert.Equal(new Dictionary<Guid, Right> { { plant, Right.FullAccess } }, saved);

            // The tree contains every unit of the mandator (3 here), assigned or not, with the
            // saved right on the assigned ones.
            var tree = BOItems.GetItemOrgUnitsAndPermissionsTree(saved, mandator.Id);
            Assert.Equal(3, tree.Count);
            Assert.Equal(Right.FullAccess, tree.Single(n => n.Id == plant).OrganisationUnitPermission);
            Assert.Equal(root, tree.Single(n => n.Id == office).ParentId);
            Assert.False(tree.Single(n => n.Id == office).IsAssigned);

            // The default tree marks the owner's own unit, Office, as assigned with the right
            // passed in, here Edit.
            var defaults = BOItems.GetDefaultItemOrgUnitsAndPermissionsTree(owner, (int)Right.Edit);
            Assert.Equal(new[] { office }, defaults.Where(n => n.IsAssigned).Select(n => n.Id));
            Assert.Equal(Right.Edit, defaults.Single(n => n.Id == office).OrganisationUnitPermission);
        }

        [Fact]
        public void CorrectionRemovesTheUsersLatestStatus()
        {
            var mandator = NewMandator();
            int learner = NewUser(mandator, "learner");
            Guid item = NewItem(mandator, "Microtraining", ItemType.TrainingEvent);
            Status(learner, item, 3, DateTime.Now.AddDays(-2));
            // Two statuses on consecutive days. The history look-up is expected to return the
            // later one (state 4).
            Status(learner, item, 4, DateTime.Now.AddDays(-1));

            DataRow latest = BOCorrections.GetUserItemHistoryStatus(item, learner);
            Assert.Equal(4, Convert.ToInt32(latest["status"]));
            Guid id = (Guid)latest["id"];
            Assert.True(BOCorrections.RemoveUserItemStatus(id));
            // A second removal of the same id returns false, so callers can tell whether a row was
            // actually deleted.
            Assert.False(BOCorrections.RemoveUserItemStatus(id));
            // With the newest row gone, the look-up falls back to the earlier status (state 3).
            Assert.Equal(3, Convert.ToInt32(BOCorrections.GetUserItemHistoryStatus(item, learner)["status"]));
        }

        [Fact]
        public void TestsRowCarriesItsItemsTitleAndPlayer()
        {
            var mandator = NewMandator();
            Guid test = NewItem(mandator, "Fire drill", ItemType.Test, "titleForLearners = 'Drill'");
            // A test row for the item with player id 3, which the Select below is expected to join
            // with the item's titles.
            Sql("INSERT INTO tblTasTests (test_id, mandator_id, player_id) VALUES (@test, @m, 3)", new { test, m = mandator.Id });

            // Language id 1031 is passed along with the test id.
            DataRow row = BOTests.Select(test, 1031);
            Assert.Equal("Fire drill", row["title"]);
            Assert.Equal("Drill", row["titleForLearners"]);
            Assert.Equal(3, Convert.ToInt32(row["player_id"]));
            // An id with no test row gives null.
            Assert.Null(BOTests.Select(Guid.NewGuid(), 1031));
        }

        [Fact]
        public void AssignedItemTilesCarryTheirInfoLinkImageAndTypeTitle()
        {
            // The mandator's texts are read when it is first loaded, so its type title is there before.
            var id = Guid.NewGuid();
            Sql("INSERT INTO tblMandators (id, name) VALUES (@id, @name)", new { id, name = "m" + id.ToString("N").Substring(0, 12) });
            Sql("INSERT INTO tblMandatorLanguages (mandator_id, language_id, sortOrder) VALUES (@id, 1031, 0)", new { id });
            Sql("INSERT INTO tblResources (mandator_id, language_id, codekey, text) VALUES (@id, 1031, 'typeTest', 'Exam type')", new { id });
            var mandator = BOMandator.GetMandator(id);
            int learner = NewUser(mandator, "learner");
            Guid image = Guid.NewGuid();
            // The image file id is set through NewItem's extra update, so the tile's ImageUrl can
            // be checked against BOFiles.GetFileURL for the same base URL.
            Guid test = NewItem(mandator, "Exam", ItemType.Test, "image_file_id = @image", new { image });
            Sql("INSERT INTO tblUserItemAssignments (user_id, item_id) VALUES (@learner, @test)", new { learner, test });

            var tile = BOItems.GetAssignedItemTileEntries(learner, mandator.Id, 0, 10, "http://127.0.0.1/app/", new Uri("http://127.0.0.1/app/desktop")).Single();
            Assert.Equal("Exam type", tile.ItemTypeTitle);
            Assert.Equal(BOFiles.GetFileURL("http://127.0.0.1/app/", image.ToString(), true), tile.ImageUrl);
            // The details URL is only checked to contain the item id, in any letter case.
            Assert.Contains(test.ToString(), tile.DetailsUrl, StringComparison.OrdinalIgnoreCase);

            Guid area = Guid.NewGuid(), title = Guid.NewGuid();
            // The topic area's title is a resource id whose text is stored per language in
            // tblResourceTexts.
            Sql("INSERT INTO tblTopicAreas (id, mandator_id, title_id) VALUES (@area, @id, @title)", new { area, id, title });
            Sql("INSERT INTO tblResourceTexts (resource_id, language_id, text) VALUES (@title, 1031, 'Safety')", new { title });
            Sql("INSERT INTO tblTopicAreaItems (topicArea_id, item_id) VALUES (@area, @test)", new { area, test });
            // The filter maps each topic area of the learner's assigned items to its title, here
            // read for language 1031 with 1033 passed as the second language.
            Assert.Equal(new Dictionary<Guid, string> { { area, "Safety" } }, BOItems.AssignedTopicAreaFilter(learner, 1031, 1033));
            Assert.Single(BOItems.GetAssignedItemTileEntries(learner, mandator.Id, 0, 10, "http://127.0.0.1/app/", new Uri("http://127.0.0.1/app/desktop"), area));
            // A topic area id that no item belongs to filters every tile away.
            Assert.Empty(BOItems.GetAssignedItemTileEntries(learner, mandator.Id, 0, 10, "http://127.0.0.1/app/", new Uri("http://127.0.0.1/app/desktop"), Guid.NewGuid()));
        }

        [Fact]
        public void AdministrationListsAndLearnerReachOfAnItemComeFromItsRows()
        {
            var mandator = NewMandator();
            int admin = NewUser(mandator, "admin"), learner = NewUser(mandator, "learner"), outsider = NewUser(mandator, "outsider");
            // The theme is open to the catalog but restricted by target group, and the admin is
            // its owner. The rows below also make the admin its tutor and put it into a module
            // inside an edu offer.
            Guid wbt = NewItem(mandator, "Safety basics", ItemType.Theme, "isAvailableForEduCatalog = 1, isRestrictedByTargetGroup = 1, owner_id = @admin", new { admin });
            Guid exam = NewItem(mandator, "Safety exam", ItemType.Test, "isAvailableForEduCatalog = 1");
            NewItem(mandator, "Safety link", ItemType.Link, "isAvailableForEduCatalog = 1");
            Guid module = NewItem(mandator, "Safety path", ItemType.Module), offer = NewItem(mandator, "Safety curriculum", ItemType.EduOffer);
            Sql("INSERT INTO tblModules (id, mandator_id, title) VALUES (@module, @m, 'Safety path')", new { module, m = mandator.Id });
            Sql("INSERT INTO tblModuleItems (module_id, item_id) VALUES (@module, @wbt)", new { module, wbt });
            Sql("INSERT INTO tblEduOfferModules (eduOffer_id, module_id) VALUES (@offer, @module)", new { offer, module });
            Sql("INSERT INTO tblItemTutors (item_id, user_id) VALUES (@wbt, @admin)", new { wbt, admin });
            Sql("INSERT INTO tblThemes (id, mandator_id, title, learningObjective) VALUES (@wbt, @m, 'Safety basics', 'Know the exits')", new { wbt, m = mandator.Id });
            // The target group id is derived from the learner's id, so each run inserts a
            // different one into the shared table.
            Sql("INSERT INTO tblTargetGroups (id, versioning_id, mandator_id, title) VALUES (@tg, UUID(), @m, 'Plant')", new { tg = 900000 + learner, m = mandator.Id });
            Sql("INSERT INTO tblTargetGroupUsers (targetGroup_id, user_id) VALUES (@tg, @learner)", new { tg = 900000 + learner, learner });
            Sql("INSERT INTO tblItemEduCatalogTargetGroups (item_id, targetGroup_id) VALUES (@wbt, @tg)", new { wbt, tg = 900000 + learner });
            // The learner is assigned only the module, not the theme itself.
            Sql("INSERT INTO tblUserItemAssignments (user_id, item_id) VALUES (@learner, @module)", new { learner, module });

            int total = 0;
            // Searching "safety" sorted by title descending, page 0 with size 1: total is set to 2
            // through ref, and the single returned row is "Safety exam".
            var page = BOItems.GetItems(mandator.Id, admin, false, ItemType.Unknown, "safety", null, "title desc", 0, 1, ref total, null);
            Assert.Equal(2, total);
            Assert.Equal("Safety exam", page.Rows[0]["title"]);
            // Only Theme items are requested, so the only row is the theme, even though the other
            // items also match "safety".
            var corrections = BOItems.GetAvailableItemsForCorrection(mandator.Id, false, new List<ItemType> { ItemType.Theme }, new List<ItemType>(), "safety", null, null, null, null, ref total);
            Assert.Equal(new[] { wbt }, corrections.Rows.Cast<DataRow>().Select(r => (Guid)r["id"]));
            Assert.Equal(new[] { admin }, BOItems.GetItemTutors(AppUser.Get(admin, false), wbt).Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["user_id"])));

            var adminUser = AppUser.Get(admin, false);
            Assert.Equal(new[] { module }, BOItems.GetAllAssignedModules(wbt, mandator).Rows.Cast<DataRow>().Select(r => (Guid)r["id"]));
            Assert.Equal(new[] { offer }, BOItems.GetAssignedEduOffers(wbt, mandator, adminUser, true).Rows.Cast<DataRow>().Select(r => (Guid)r["id"]));
            Assert.Equal("Know the exits", BOItems.GetItemLearningObjectives(wbt));
            // Asking by the learner's target group id returns the theme, which is the only item
            // linked to that group for the catalog.
            Assert.Equal(new[] { wbt }, BOItems.GetItemsForTgs(new List<Guid>(), false, new List<int> { 900000 + learner }, false, ItemType.Unknown).Keys);
            Assert.Equal(new[] { learner }, BOItems.GetAllUsersIdsAvailableForItem(wbt));
            // The learner reaches the theme both through the module assignment and the target
            // group, while the outsider has neither.
            Assert.True(BOItems.IsWbtOrDocumentConnectedAndNotBlockedForUser(learner, wbt));
            Assert.False(BOItems.IsWbtOrDocumentConnectedAndNotBlockedForUser(outsider, wbt));
            // The catalog opens an item restricted by target group only to the users of its groups.
            Assert.False(BOItems.CanUserAccessItem(mandator.Id, outsider, wbt, ItemType.Theme, false, default(ViewModelType)));
            // The test item has no target-group restriction, so the same outsider who is refused
            // the theme is allowed it.
            Assert.True(BOItems.CanUserAccessItem(mandator.Id, outsider, exam, ItemType.Test, false, default(ViewModelType)));
            Assert.Equal("Safety basics", new BOItems().ItemInfos(wbt, learner, module, offer, null)["title"]);
            // The admin is both owner and tutor of the theme, and the catalog info is expected to
            // flag them as manager with 1.
            Assert.Equal(1, Convert.ToInt32(BOItems.GetEduCatalogItemInfo(wbt, null, admin)["isManager"]));
        }
    }
}
