/*
 * Runs the item lifecycle against the shared test database through the business objects: saving
 * and versioning items, blocking and locking, learner tiles, expiry and recertification, versioned
 * saves of links, documents, themes, external items and target groups, deep links, info tabs and
 * assignment rules. Each test makes its own mandator and users with DatabaseTests.NewMandator and
 * NewUser. Items are mostly created through BOItems.SaveItem, and the rows a test needs beyond
 * that are written with Sql. Results are read back through the same business objects, and in
 * places checked with Scalar queries on the tables directly. The versioned saves go through
 * coordinators that combine item data, authorization data and a VersionCommitManager, and the
 * tests check that no temporary version rows are left afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Linker;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.BizObjects.Model.AdminTool.UserManagement;
using Veldabex.BizObjects.ViewModelManager;
using Veldabex.BizObjects.Versioning;
using Veldabex.BizObjects.Versioning.Themes;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using Veldabex.Web.UI.ViewModel;
using Veldabex.Web.UI.ViewModel.Tabs;
using Xunit;
using static Veldabex.BizObjects.Tests.DatabaseTests;

namespace Veldabex.BizObjects.Tests
{
    /// <summary>
    /// The items' jobs run through the business objects against the database made from database/*.sql,
    /// each test with its own mandator.
    /// </summary>
    [Collection("Database")]
    public class ItemsDatabaseTests
    {
        /// <summary>
        /// Saves a Link item through BOItems.SaveItem and returns its id. The learner title is the
        /// title plus " (learners)", e.g. "Safety" gives "Safety (learners)". With id and version
        /// null a new item is created. With both given, the save is made over that version of the
        /// existing item.
        /// </summary>
        private static Guid SaveItem(Mandator mandator, int userId, string title, string tag, Guid? id = null, int? version = null)
        {
            var item = new Item { ItemTypeId = (int)ItemType.Link, IsAvailableForLearners = 1, Title = title, TitleForLearners = title + " (learners)", Tag = tag, RightGlobal = 1 };
            return BOItems.SaveItem(userId, mandator.Id, id, item, version);
        }

        [Fact]
        public void ItemIsSavedFoundVersionedAndDeleted()
        {
            var mandator = NewMandator();
            int userId = NewUser(mandator, "author");
            Guid id = SaveItem(mandator, userId, "Safety", "SAFE-1");

            // The tag and the title (with item type) each find exactly the one saved item.
            Assert.Equal(new[] { id }, BOItems.GetItemByTag(mandator.Id, "SAFE-1"));
            Assert.Equal(new[] { id }, BOItems.GetItemByTitle(mandator.Id, "Safety", ItemType.Link));
            Assert.Equal(mandator.Id, BOItems.GetItemMandatorId(id));
            // With Guid.Empty no item is excluded, so the tag already in use counts as taken.
            // Passing the item's own id excludes it, and the same tag then counts as unique.
            Assert.False(BOItems.IsUniqueItemTag("SAFE-1", Guid.Empty, mandator.Id));
            Assert.True(BOItems.IsUniqueItemTag("SAFE-1", id, mandator.Id));

            // Saving over version 1 keeps the id and makes version 2, as the version list below
            // shows.
            Assert.Equal(id, SaveItem(mandator, userId, "Safety at work", "SAFE-1", id, 1));
            // A save over a version that is no longer the main one is a concurrent edit.
            Assert.Throws<InvalidOperationException>(() => SaveItem(mandator, userId, "Stale", "SAFE-1", id, 1));

            // Versions are listed newest first.
            Assert.Equal(new[] { 2, 1 }, BOItems.GetItemVersions(id).Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt32(r["version"])));
            Assert.Equal("Safety at work", BOItems.GetItemTitleById(id));
            Assert.Equal("Safety at work (learners)", BOItems.GetItemTitleForLearnersById(id));
            // Reading by version still gives the old title of version 1, while the plain look-ups
            // above give the newest.
            Assert.Equal("Safety", BOItems.GetItemTitle(id, 1));
            Assert.Equal("Safety", BOItems.GetItemData(id, 1)["title"]);
            // Version 3 was never saved, so the data look-up gives null.
            Assert.Null(BOItems.GetItemData(id, 3));
            Assert.Equal(2, BOItems.GetLastValidVersion(id, null));

            var user = AppUser.Get(userId, false);
            Assert.True(BOItems.DeleteItem(user, id));
            // Deleting again returns false, and afterwards the tag is free for a new item.
            Assert.False(BOItems.DeleteItem(user, id));
            Assert.Empty(BOItems.GetItemByTag(mandator.Id, "SAFE-1"));
            Assert.True(BOItems.IsUniqueItemTag("SAFE-1", Guid.Empty, mandator.Id));
        }

        [Fact]
        public void ItemIsBlockedByAPreconditionUntilPassedAndLockedOnceForAUser()
        {
            var mandator = NewMandator();
            int userId = NewUser(mandator, "learner");
            Guid first = SaveItem(mandator, userId, "Basics", null), second = SaveItem(mandator, userId, "Advanced", null);
            var module = Guid.NewGuid();
            Sql("INSERT INTO tblModules (id, mandator_id, title) VALUES (@module, @mandator, 'Path')", new { module, mandator = mandator.Id });
            // The second item depends on preconditions (flag 1), and the dependency row below
            // names the first item as required for it.
            Sql("INSERT INTO tblModuleItems (module_id, item_id, sortOrder, dependsOnPreconditions) VALUES (@module, @first, 0, 0), (@module, @second, 1, 1)", new { module, first, second });
            Sql("INSERT INTO tblModuleItemDependencies (module_id, item_id, requiredItem_id) VALUES (@module, @second, @first)", new { module, first, second });

            Assert.False(BOItems.IsItemBlocked(first, ItemType.Link, userId, module));
            // Only the dependent item is blocked while the learner has no status in the required
            // one.
            Assert.True(BOItems.IsItemBlocked(second, ItemType.Link, userId, module));
            var reasons = BOItems.GetBlockingReasons(userId, second, module).Value;
            Assert.True(reasons.isBlockedByItemPrecondition);
            Assert.False(reasons.isBlockedByItemTimeRestriction);
            Assert.Equal(ItemType.Link, reasons.ItemType);

            // One status row for the first item (state 4) is enough for the test to expect the
            // second item unblocked.
            Sql("INSERT INTO tblUserItemStatus (id, user_id, item_id, progressState) VALUES (UUID(), @userId, @first, 4)", new { userId, first });
            Assert.False(BOItems.IsItemBlocked(second, ItemType.Link, userId, module));

            // availableFrom is set one day ahead, so the first item is blocked by time, and the
            // blocking reasons report that.
            Sql("UPDATE tblModuleItems SET availableFrom = @from WHERE item_id = @first", new { from = DateTime.Now.AddDays(1), first });
            Assert.True(BOItems.IsItemBlocked(first, ItemType.Link, userId, module));
            Assert.True(BOItems.GetBlockingReasons(userId, first, module).Value.isBlockedByItemTimeRestriction);

            // The first lock call covers both items and succeeds. A later lock on the already
            // locked second item fails.
            Assert.True(BOItems.LockUserItem(userId, 0, first, second));
            Assert.False(BOItems.LockUserItem(userId, 100, second));
            // Unlocking both succeeds, but unlocking the first again fails because it is no longer
            // locked.
            Assert.True(BOItems.UnlockUserItem(userId, first, second));
            Assert.False(BOItems.UnlockUserItem(userId, first));
            // After the unlock, the second item can be locked again through the overload without
            // the numeric argument.
            Assert.True(BOItems.LockUserItem(userId, second));
        }
            [Fact]
        public void LearnerTilesShowTheAssignedAndBookedItemsWithTheirProgress()
        {
            var mandator = NewMandator();
            int userId = NewUser(mandator, "learner");
            Guid assigned = SaveItem(mandator, userId, "Assigned", null), booked = SaveItem(mandator, userId, "Booked", null);
            // Four items: two assigned (one later marked deleted) and two with booking rows in
            // states 3 and 1. Only the booked item (state 3) and the live assignment are expected
            // as tiles.
            Guid requested = SaveItem(mandator, userId, "Requested", null), deleted = SaveItem(mandator, userId, "Deleted", null);
            Sql("INSERT INTO tblUserItemAssignments (user_id, item_id) VALUES (@userId, @assigned), (@userId, @deleted)", new { userId, assigned, deleted });
            Sql("INSERT INTO tblUserItemBookingStatus (user_id, item_id, mandator_id, bookingState) VALUES (@userId, @booked, @mandator, 3), (@userId, @requested, @mandator, 1)",
                new { userId, booked, requested, mandator = mandator.Id });
            // The booked item's training row gives the tile its StartDate.
            Sql("INSERT INTO tblTrainings (id, mandator_id, beginDate, endDate) VALUES (@booked, @mandator, @begin, @begin)", new { booked, mandator = mandator.Id, begin = new DateTime(2030, 5, 6) });
            Sql("UPDATE tblItems SET deleted = NOW() WHERE id = @deleted", new { deleted });
            var uri = new Uri("http://127.0.0.1/learner");

            var tiles = BOItems.GetAssignedItemTileEntries(userId, mandator.Id, 0, 10, "http://127.0.0.1/", uri);
            // The booked item comes before the assigned one.
            Assert.Equal(new[] { booked, assigned }, tiles.Select(t => t.ItemId));
            Assert.Equal(new DateTime(2030, 5, 6), tiles[0].StartDate);
            // Tile titles come from the learner title that SaveItem builds.
            Assert.Equal("Assigned (learners)", tiles[1].Title);

            Assert.Equal(new[] { booked }, BOItems.GetAssignedItemTileEntries(userId, mandator.Id, 0, 10, "http://127.0.0.1/", uri,
                statusFilter: new List<ProgressState> { ProgressState.Booked }).Select(t => t.ItemId));
            // A status row (state 3) for the assigned item makes the InProgress filter return it.
            Sql("INSERT INTO tblUserItemStatus (id, user_id, item_id, progressState) VALUES (UUID(), @userId, @assigned, 3)", new { userId, assigned });
            Assert.Equal(new[] { assigned }, BOItems.GetAssignedItemTileEntries(userId, mandator.Id, 0, 10, "http://127.0.0.1/", uri,
                statusFilter: new List<ProgressState> { ProgressState.InProgress }).Select(t => t.ItemId));
            // Page 1 with page size 1 returns the second tile, the assigned item.
            Assert.Equal(new[] { assigned }, BOItems.GetAssignedItemTileEntries(userId, mandator.Id, 1, 1, "http://127.0.0.1/", uri).Select(t => t.ItemId));

            // The List call by EntitySpec returns only the assigned item and not the booked one.
            var direct = new BOItems().List(new EntitySpec { UserId = userId, MandatorId = mandator.Id }).ToList();
            Assert.Equal(new[] { assigned }, direct.Select(r => (Guid)r.id));
        }
            [Fact]
        public void PassedItemIsAlertedForRecertificationAndExpiresAfterItsSpan()
        {
            var mandator = NewMandator();
            int admin = NewUser(mandator, "admin"), alerted = NewUser(mandator, "alerted"), expired = NewUser(mandator, "expired");
            // The certificate lasts 12 months and the alert starts 2 months before its end.
            var item = new Item { ItemTypeId = (int)ItemType.Test, IsAvailableForLearners = 1, Title = "Fire safety", RightGlobal = 1,
                OverrideSpanMonths = 12, OverrideAlertSpanMonths = 2, Override2ndAlertSpanWeeks = 2 };
            Guid id = BOItems.SaveItem(admin, mandator.Id, null, item);
            // Passed 11 months ago, the alerted user's certificate ends in one month, inside the
            // 2-month alert window. Passed 13 months ago, the expired user's certificate ended a
            // month ago.
            DateTime alertedPass = DateTime.Now.AddMonths(-11), expiredPass = DateTime.Now.AddMonths(-13);
            Sql("INSERT INTO tblUserItemStatus (id, user_id, item_id, progressState, startDate, endDate) VALUES (UUID(), @alerted, @id, 4, @alertedPass, @alertedPass), (UUID(), @expired, @id, 4, @expiredPass, @expiredPass)",
                new { alerted, expired, id, alertedPass, expiredPass });

            var due = BOExpiredItems.GetItemsForExpiration(mandator, null, null).Rows.Cast<System.Data.DataRow>()
                .ToDictionary(r => Convert.ToInt32(r["user_id"]), r => Convert.ToInt32(r["expirationAction"]));
            // Each due user is mapped to the action expected for it: an alert for the first and
            // expiry for the second.
            Assert.Equal(new Dictionary<int, int> { { alerted, (int)BOExpiredItems.ExpirationAction.SendAlert }, { expired, (int)BOExpiredItems.ExpirationAction.Expire } }, due);
            Assert.Equal(new[] { alerted }, BOExpiredItems.GetUsersItemsForReCertification(mandator.Id, null).Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt32(r["user_id"])));
            // The expiration date is the pass date plus the 12-month span, compared by day only.
            Assert.Equal(alertedPass.AddMonths(12).Date, Convert.ToDateTime(BOExpiredItems.GetItemPassedDates(alerted, id)["expirationDate"]).Date);

            BOExpiredItems.ExpireModuleItem(alerted, id, BOExpiredItems.ExpirationAction.SendAlert, false, admin, default(CreatedReason));
            BOExpiredItems.ExpireModuleItem(expired, id, BOExpiredItems.ExpirationAction.Expire, false, admin, default(CreatedReason));
            // After both actions are carried out, no user is due anymore for this item.
            Assert.Equal(0, BOExpiredItems.GetItemsForExpiration(mandator, id, null).Rows.Count);
            Assert.Equal(1, Convert.ToInt32(BOExpiredItems.GetModuleItemExpiration(alerted, id)["status"]));
            Assert.Equal(0, Convert.ToInt32(BOExpiredItems.GetModuleItemExpiration(expired, id)["status"]));
            // The expired item is open again: the user's newest status is untouched.
            Assert.Equal(1, Scalar<int>("SELECT progressState FROM tblUserItemStatus WHERE user_id = @expired ORDER BY startDate DESC LIMIT 1", new { expired }));

            // The alerted user is not ready for a voluntary override until
            // ActivateReadyForNewScore has run. After that the out parameter reports
            // ReadyForNewScore as the trigger.
            Assert.False(BOExpiredItems.IsReadyForVoluntaryOverride(alerted, id));
            BOExpiredItems.ActivateReadyForNewScore(alerted, id);
            Assert.True(BOExpiredItems.IsReadyForVoluntaryOverride(alerted, id, out var trigger));
            Assert.Equal(VoluntaryOverrideTrigger.ReadyForNewScore, trigger);
            Assert.False(BOExpiredItems.IsReadyForVoluntaryOverride(expired, id));
        }
            [Fact]
        public void WebLinkIsSavedAsACommittedVersionAndReadBack()
        {
            var mandator = NewMandator();
            var user = AppUser.Get(NewUser(mandator, "editor"), false);
            // The coordinator combines the link and item business objects, authorization data and
            // a version commit manager over the version data.
            var coordinator = new LinkVersioningCoordinator(new BOLinks(), new BOItems(), new DbAuthorizationData(), new VersionCommitManager(new DbVersionData()));
            var link = new LinkModel { Id = Guid.NewGuid(), Title = "Intranet", TitleForLearners = "Our intranet", Url = "https://intranet.invalid/safety" };

            // A null previous model makes this a first save.
            Assert.True(coordinator.SaveVersion(null, link, mandator.Id, user.UserId).Value);
            var saved = new BOLinks().GetLink(link.Id.Value, user);
            Assert.Equal("https://intranet.invalid/safety", saved.Url);
            Assert.Equal("Intranet", saved.Title);
            Assert.Equal("https://intranet.invalid/safety", BOLinks.GetInfoDetails(link.Id.Value)["url"]);

            var changed = new LinkModel { Id = link.Id, Title = "Intranet", TitleForLearners = "Our intranet", Url = "https://intranet.invalid/fire" };
            // A second save passes the saved link as the previous model, and a new coordinator is
            // used for it.
            Assert.True(new LinkVersioningCoordinator(new BOLinks(), new BOItems(), new DbAuthorizationData(), new VersionCommitManager(new DbVersionData()))
                .SaveVersion(link, changed, mandator.Id, user.UserId).Value);
            Assert.Equal("https://intranet.invalid/fire", new BOLinks().GetLink(link.Id.Value, user).Url);
            // Afterwards there is still one link row for the id and no temporary item version, so
            // the change was committed in place of a second row.
            Assert.Equal(1, Scalar<int>("SELECT COUNT(*) FROM tblLinks WHERE id = @id", new { id = link.Id }));
            Assert.Equal(0, Scalar<int>("SELECT COUNT(*) FROM tblItems WHERE id = @id AND isTempVersion = 1", new { id = link.Id }));
        }
            [Fact]
        public void DocumentIsSavedAsACommittedVersionAndReadBack()
        {
            var mandator = NewMandator();
            var user = AppUser.Get(NewUser(mandator, "editor"), false);
            // The excluded target groups are given in the order 5, 3.
            var document = new DocumentModel { Id = Guid.NewGuid(), Title = "Fire code", TitleForLearners = "The fire code", FolderName = "firecode",
                Href = "firecode/index.html", ReadConfirmation = true, ImportedDate = new DateTime(2026, 3, 4), ImportedByUserId = user.UserId,
                RecertificationExcludedTargetGroups = new List<int> { 5, 3 } };
            // The last two arguments are two folder paths given to the coordinator.
            var coordinator = new DocumentVersioningCoordinator(new BODocuments(), new BOItems(), new BOItemContents(), new BORecertificationExcludedTargetGroups(),
                new DbAuthorizationData(), new VersionCommitManager(new DbVersionData()), "documents/firecode", "documents");

            Assert.True(coordinator.SaveVersion(null, document, mandator.Id, user.UserId).Value);
            var saved = new BODocuments().GetDocument(document.Id.Value, mandator.Id, user.UserId);
            Assert.Equal("firecode/index.html", saved.Href);
            Assert.Equal("Fire code", saved.Title);
            Assert.True(saved.ReadConfirmation);
            Assert.Equal(new DateTime(2026, 3, 4), saved.ImportedDate);
            Assert.Equal(document.Id, new BODocuments().GetDocument(null, "firecode", mandator.Id, user.UserId).Id);
            // The excluded groups are read back as 3, 5, sorted ascending.
            Assert.Equal(new[] { 3, 5 }, new BORecertificationExcludedTargetGroups().GetExcludedTargetGroups(document.Id.Value, null));
            // A document of one mandator is not found when asked for under another mandator.
            Assert.Null(new BODocuments().GetDocument(document.Id.Value, NewMandator().Id, user.UserId));
        }
            /// <summary>
            /// Builds a new theme coordinator on each call. The same BOTheme instance fills two of
            /// its constructor arguments.
            /// </summary>
            private static ThemeVersioningCoordinator ThemeCoordinator()
        {
            var theme = new BOTheme();
            return new ThemeVersioningCoordinator(theme, new BOItems(), new BOItemContents(), theme, new BORecertificationExcludedTargetGroups(),
                new DbAuthorizationData(), new VersionCommitManager(new DbVersionData()));
        }

        [Fact]
        public void ThemeVersionIsCommittedAndAFailingOneRolledBack()
        {
            var mandator = NewMandator();
            var user = AppUser.Get(NewUser(mandator, "editor"), false);
            var theme = new ThemeModel { Id = Guid.NewGuid(), Title = "Evacuation", TitleForLearners = "Evacuation", FolderName = "evacuation", ThemeWidth = 800 };

            // The first save commits version 1, whose folder name and title are read back below.
            Assert.True(ThemeCoordinator().SaveVersion(null, theme, mandator.Id, user.UserId).Value);
            Assert.Equal("evacuation", BOTheme.SelectByID(theme.Id.Value, user.UserId)["folderName"]);
            Assert.Equal("Evacuation", BOItems.GetItemTitleById(theme.Id.Value));

            // The theme's part fails (its folder name is too long for the table), so the item's new version goes too.
            var changed = new ThemeModel { Id = theme.Id, Title = "Evacuation drill", TitleForLearners = "Evacuation", FolderName = new string('f', 500), ThemeWidth = 800 };
            // The failed save is reported through Failure on the result rather than by an
            // exception.
            Assert.True(ThemeCoordinator().SaveVersion(theme, changed, mandator.Id, user.UserId).Failure);
            Assert.Equal("Evacuation", BOItems.GetItemTitleById(theme.Id.Value));
            Assert.Equal(new[] { 1 }, BOItems.GetItemVersions(theme.Id.Value).Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt32(r["version"])));
            // Neither the items table nor the themes table keeps a temporary version row after the
            // rollback.
            Assert.Equal(0, Scalar<int>("SELECT (SELECT COUNT(*) FROM tblItems WHERE id = @id AND isTempVersion = 1) + (SELECT COUNT(*) FROM tblThemes WHERE id = @id AND isTempVersion = 1)", new { id = theme.Id }));
        }
            [Fact]
        public void DeepLinkOpensForAUserTheItemIsAssignedToAndNotForAnother()
        {
            var mandator = NewMandator();
            int assignedUser = NewUser(mandator, "assigned"), otherUser = NewUser(mandator, "other");
            // IsLinkGenerated is set, so the item can be reached by its tag "DOC-FIRE".
            var item = new Item { ItemTypeId = (int)ItemType.Document, IsAvailableForLearners = 1, Title = "Fire code", Tag = "DOC-FIRE", RightGlobal = 1, IsLinkGenerated = true };
            Guid id = BOItems.SaveItem(assignedUser, mandator.Id, null, item);
            Sql("INSERT INTO tblUserItemAssignments (user_id, item_id) VALUES (@assignedUser, @id)", new { assignedUser, id });

            Assert.True(BOLinks.TryGetLinkDetailsByTag("DOC-FIRE", mandator.Id, assignedUser, false, out var details));
            Assert.Equal(id, details.LinkedObjectId);
            Assert.Equal(LinkedObjectType.Document, details.LinkedObjectType);
            // The accessor built for the assigned user lets the link open.
            Assert.True(LinkerFactory.CreateLinkAccessor(details, AppUser.Get(assignedUser, false)).IsLinkAccessible());

            // A user who is not assigned still gets the link details, but the accessor built for
            // them refuses access.
            Assert.True(BOLinks.TryGetLinkDetailsByTag("DOC-FIRE", mandator.Id, otherUser, false, out details));
            Assert.False(LinkerFactory.CreateLinkAccessor(details, AppUser.Get(otherUser, false)).IsLinkAccessible());
            // Under a different mandator the tag is not found at all.
            Assert.False(BOLinks.TryGetLinkDetailsByTag("DOC-FIRE", NewMandator().Id, otherUser, false, out details));
        }
            [Fact]
        public void DetailInfoTabShowsTheItemsTrainerInfoAndCode()
        {
            var mandator = NewMandator();
            int userId = NewUser(mandator, "author");
            // The trainer info and the tag are what the detail tab below shows as TrainerInfo and
            // CodeKey.
            var item = new Item { ItemTypeId = (int)ItemType.Theme, IsAvailableForLearners = 1, Title = "Evacuation", Tag = "EVAC", RightGlobal = 1, TrainerInfo = "Bring a helmet" };
            Guid id = BOItems.SaveItem(userId, mandator.Id, null, item);

            var props = new BaseDetailItemProperties();
            LoadBaseDetailItemProperties.Load(id, null, props);
            Assert.Equal("Bring a helmet", props.TrainerInfo.Value);
            Assert.Equal("EVAC", props.CodeKey.Value);
            var missing = new BaseDetailItemProperties();
            // For an id with no item, Load leaves CodeKey without a value instead of throwing.
            LoadBaseDetailItemProperties.Load(Guid.NewGuid(), null, missing);
            Assert.False(missing.CodeKey.HasValue);
        }
            [Fact]
        public void EducationCardListsTheLearnersStatusesInItemsShownOnIt()
        {
            var mandator = NewMandator();
            int userId = NewUser(mandator, "learner"), otherId = NewUser(mandator, "other");
            // Only this item is visible in the education card. The hidden item, with the same kind
            // of status, is expected to stay off the card.
            Guid shown = BOItems.SaveItem(userId, mandator.Id, null, new Item { ItemTypeId = (int)ItemType.Test, IsAvailableForLearners = 1, IsVisibleInEducationCard = 1, Title = "Exam", RightGlobal = 1 });
            Guid hidden = BOItems.SaveItem(userId, mandator.Id, null, new Item { ItemTypeId = (int)ItemType.Test, IsAvailableForLearners = 1, Title = "Hidden", RightGlobal = 1 });
            // The other user's status in the shown item is expected not to appear on the learner's
            // card.
            Sql("INSERT INTO tblUserItemStatus (id, user_id, item_id, progressState) VALUES (UUID(), @userId, @shown, 4), (UUID(), @userId, @hidden, 4), (UUID(), @otherId, @shown, 3)",
                new { userId, otherId, shown, hidden });

            var card = BOEducationCard.GetUserHistoryForEducationCardLearner(userId, mandator.Id, 0, ItemType.Unknown, true);
            var row = Assert.Single(card.Rows.Cast<System.Data.DataRow>());
            Assert.Equal(shown, row["id"]);
            Assert.Equal(4, Convert.ToInt32(row["status"]));
            // Filtering on Document gives an empty card, since the learner's only shown item is a
            // test.
            Assert.Empty(BOEducationCard.GetUserHistoryForEducationCardLearner(userId, mandator.Id, 0, ItemType.Document, true).Rows);
        }
        /// <summary>
        /// Each case loads one info tab for the same saved item, so every case shares the setup
        /// below.
        /// </summary>
        [Theory]
        [InlineData("certification")]
        [InlineData("costs")]
        [InlineData("module")]
        [InlineData("theme")]
        [InlineData("educationTime")]
        [InlineData("trainingMaterials")]
        [InlineData("tutors")]
        [InlineData("ratingCategories")]
        [InlineData("categoryRatings")]
        public void InfoTabOfEachLoaderKindIsLoadedForAnItem(string kind)
        {
            var mandator = NewMandator();
            int userId = NewUser(mandator, "learner"), otherId = NewUser(mandator, "other");
            // The item has a 12-month certificate with a 2-month alert span, 90 minutes of
            // education time, a 24-month requalification span, costs and a cancellation policy,
            // and each info tab reads its part of this.
            var item = new Item { ItemTypeId = (int)ItemType.Document, IsAvailableForLearners = 1, Title = "Fire code", RightGlobal = 1, TrainerInfo = "Bring a helmet",
                CertificationType = CertificationType.DateSpan, OverrideSpanMonths = 12, OverrideAlertSpanMonths = 2, EducationTime = 90,
                RequalificationPeriodType = (int)EduRecertificationPeriodType.NEW_CREDITS_FOR_ALL_ASSIGNMENTS, RequalificationSpanMonths = 24, Costs = 120.5m, CancellationPolicy = "Free until a week before" };
            Guid id = BOItems.SaveItem(userId, mandator.Id, null, item);
            // The pass date is March 10 of last year. Day 10 exists in every month, so the
            // AddMonths values compared below keep that day.
            DateTime passed = new DateTime(DateTime.Now.Year - 1, 3, 10);
            Sql("INSERT INTO tblUserItemStatus (id, user_id, item_id, progressState, startDate, endDate) VALUES (UUID(), @userId, @id, 4, @passed, @passed)", new { userId, id, passed });
            // The assignment is dated five days before the pass, and the certification tab reports
            // that as AssignedDate.
            Sql("INSERT INTO tblUserItemAssignments (user_id, item_id, created) VALUES (@userId, @id, @assigned)", new { userId, id, assigned = passed.AddDays(-5) });
            var category = Guid.NewGuid();
            Sql("INSERT INTO tblRatingCategories (id, mandator_id, titleForLearners_id, isCommentPossible) VALUES (@category, @mandator, @category, 1)", new { category, mandator = mandator.Id });
            Sql("INSERT INTO tblResourceTexts (resource_id, language_id, text) VALUES (@category, 1031, 'Verständlichkeit')", new { category });
            Sql("INSERT INTO tblRatingCategoryItemTypes (ratingCategory_id, itemType_id) VALUES (@category, 5)", new { category });
            // Two ratings, 4 with a comment and 1 without one, so the overview's average is (4 +
            // 1) / 2 = 2.5 over 2 ratings.
            Sql("INSERT INTO tblUserItemRatings (user_id, item_id, ratingCategory_id, rating, comment) VALUES (@userId, @id, @category, 4, 'Clear'), (@otherId, @id, @category, 1, NULL)",
                new { userId, otherId, id, category });

            switch (kind)
            {
                case "certification":
                    var certification = new CertificationItemInfoTab.Properties();
                    LoadCertificationItemProperties.Load(id, userId, null, certification, "yyyy-MM-dd");
                    Assert.Equal(passed.AddDays(-5), certification.AssignedDate.Value);
                    Assert.Equal(passed.AddMonths(12), certification.ExpirationDate.Value);
                    // The processing period runs from 10 months after the pass, the 12-month span
                    // minus the 2-month alert span, to 12 months after the pass, joined by " - ".
                    Assert.Equal(passed.AddMonths(10).ToString("yyyy-MM-dd") + " - " + passed.AddMonths(12).ToString("yyyy-MM-dd"), certification.ProcessingPeriod.Value);
                    // A user in a target group the item excludes from recertification keeps no expiry.
                    Sql("INSERT INTO tblRecertificationExcludedTargetGroups (item_id, version, isTempVersion, targetGroup_id) VALUES (@id, 1, 0, 77)", new { id });
                    Sql("INSERT INTO tblTargetGroupUsers (targetGroup_id, user_id) VALUES (77, @userId)", new { userId });
                    var excluded = new CertificationItemInfoTab.Properties();
                    LoadCertificationItemProperties.Load(id, userId, null, excluded, "yyyy-MM-dd");
                    Assert.False(excluded.ExpirationDate.HasValue);
                    break;
                case "costs":
                    var costs = new CostsTab.Properties();
                    LoadCostProperties.Load(id, CultureInfo.InvariantCulture, costs);
                    // With the invariant culture the costs are formatted as "€ 120.50" from 120.5.
                    Assert.Equal("€ 120.50", costs.Costs.Value);
                    Assert.Equal("Free until a week before", costs.Cancelation.Value);
                    break;
                case "module":
                    Sql("INSERT INTO tblModules (id, mandator_id, title, target, trainers) VALUES (@id, @mandator, 'Fire code', 'Know the exits', 'Fire brigade')", new { id, mandator = mandator.Id });
                    var module = new DetailModuleInfoTab.Properties();
                    LoadDetailModuleInfoProperties.Load(id, null, module);
                    Assert.Equal("Know the exits", module.LearningTarget.Value);
                    Assert.Equal("Fire brigade", module.Trainers.Value);
                    // The module row has no participants value, and the tab leaves it unset.
                    Assert.False(module.Participants.HasValue);
                    Assert.Equal("Bring a helmet", module.TrainerInfo.Value);
                    break;
                case "theme":
                    Sql("INSERT INTO tblThemes (id, mandator_id, title, folderName, learningObjective) VALUES (@id, @mandator, 'Fire code', 'firecode', 'Leave the building safely')", new { id, mandator = mandator.Id });
                    var theme = new DetailThemeInfoTab.Properties();
                    LoadDetailThemeInfoProperties.Load(id, userId, null, theme);
                    Assert.Equal("Leave the building safely", theme.LearningObjective.Value);
                    break;
                case "educationTime":
                    var educationTime = new EducationTimeItemInfoTab.Properties();
                    LoadEducationTimeItemInfoProperties.Load(id, userId, null, educationTime);
                    Assert.Equal(90, educationTime.AvailableEducationTime.Value);
                    // The last score date is the pass date, and readiness for new education time
                    // is that date plus the 24-month requalification span.
                    Assert.Equal(24, educationTime.ReQualificationMonths);
                    Assert.Equal(passed, educationTime.LastScoreDate);
                    Assert.Equal(passed.AddMonths(24), educationTime.ReadyForEducationTime);
                    Assert.False(educationTime.HasOnlyModuleScoring);
                    break;
                case "trainingMaterials":
                    Guid agenda = Guid.NewGuid(), slides = Guid.NewGuid();
                    BOAnnotations.SaveAnnotation(userId, mandator.Id, agenda, "Agenda", null, null, BOAnnotations.AnnotationType.Agenda, null);
                    BOAnnotations.SaveAnnotation(userId, mandator.Id, slides, "Slides", null, null, BOAnnotations.AnnotationType.Presentation, null);
                    BOAnnotations.AssignAnnotationToItem(id, agenda);
                    BOAnnotations.AssignAnnotationToItem(id, slides);
                    var notBooked = new List<TrainingMaterialsTab.Properties>();
                    // Without a booking the learner sees no materials.
                    LoadTrainingMaterialsProperties.Load(mandator, id, BOAnnotations.AnnotationType.Agenda, userId, notBooked);
                    Assert.Empty(notBooked);
                    Sql("INSERT INTO tblUserItemBookingStatus (user_id, item_id, mandator_id, bookingState) VALUES (@userId, @id, @mandator, 3)", new { userId, id, mandator = mandator.Id });
                    var materials = new List<TrainingMaterialsTab.Properties>();
                    LoadTrainingMaterialsProperties.Load(mandator, id, BOAnnotations.AnnotationType.Agenda, userId, materials);
                    // After booking, only the annotation of the requested Agenda type is listed,
                    // not the presentation.
                    Assert.Equal(new[] { "Agenda" }, materials.Select(m => m.Title.Value));
                    break;
                case "tutors":
                    Sql("INSERT INTO tblItemTutors (item_id, user_id) VALUES (@id, @otherId)", new { id, otherId });
                    var tutors = new List<TutorItemInfoTab.Properties>();
                    LoadTutorItemInfoProperties.Load(id, mandator.Id, tutors);
                    Assert.Equal(otherId, Assert.Single(tutors).UserId.Value);
                    // The tutor row gives the other user, who is reported as not online.
                    Assert.False(tutors[0].IsOnline.Value);
                    break;
                case "ratingCategories":
                    var overview = new ItemRatingCategoriesTab.Properties();
                    LoadItemRatingCategoriesProperties.Load(id, 1031, overview);
                    var row = Assert.Single(overview.ItemRatingCategoryOverviews);
                    Assert.Equal("Verständlichkeit", row.Title);
                    Assert.Equal(2.5m, row.AverageRating);
                    Assert.Equal(2, row.NumberOfRatings);
                    // Once the category is excluded for the item, the overview is empty.
                    BOItems.SaveExcludedRatingCategories(id, new List<Guid> { category });
                    var withoutExcluded = new ItemRatingCategoriesTab.Properties();
                    LoadItemRatingCategoriesProperties.Load(id, 1031, withoutExcluded);
                    Assert.Empty(withoutExcluded.ItemRatingCategoryOverviews);
                    break;
                case "categoryRatings":
                    var ratings = new ItemCategoryRatingsTab.Properties();
                    LoadItemCategoryRatingsProperties.Load(id, userId, 1031, ratings);
                    var rating = Assert.Single(ratings.ItemCategoryRatings);
                    Assert.Equal(4, rating.Rating);
                    Assert.Equal("Clear", rating.Comment);
                    var unrated = new ItemCategoryRatingsTab.Properties();
                    LoadItemCategoryRatingsProperties.Load(id, NewUser(mandator, "unrated"), 1031, unrated);
                    // A user without a rating still gets one entry for the category, with a null
                    // Rating.
                    Assert.Null(Assert.Single(unrated.ItemCategoryRatings).Rating);
                    break;
            }
        }
        [Fact]
        public void TargetGroupRuleIsSavedReadBackAndEvaluatedToItsUsers()
        {
            var mandator = NewMandator();
            int admin = NewUser(mandator, "admin"), lovelace = NewUser(mandator, "Lovelace"), turing = NewUser(mandator, "Turing"), hopper = NewUser(mandator, "Hopper");
            // Every user of the mandator gets division "Research" except Hopper, who gets "Navy".
            // Turing and Hopper are put into the target group "Pilots".
            Sql("UPDATE tblUsers SET division = IF(user_id = @hopper, 'Navy', 'Research') WHERE mandator_id = @mandator", new { hopper, mandator = mandator.Id });
            Sql("INSERT INTO tblTargetGroups (id, versioning_id, mandator_id, title) VALUES (901, UUID(), @mandator, 'Pilots')", new { mandator = mandator.Id });
            Sql("INSERT INTO tblUsersTargetGroups (UserCn, targetGroup_id) VALUES (@turing, 901), (@hopper, 901)", new { turing, hopper });
            var user = AppUser.Get(admin, false);

            // The rule selects division = Research AND (last name like "Love" OR target group like
            // "Pilots"). That gives Lovelace by name and Turing by group, while Hopper is not in
            // Research and admin matches neither branch.
            var root = new QueryTree(new List<UserCondition> { new UserCondition(Guid.NewGuid(), "division", FieldType.String, "=", "Research", null, null) }, Guid.NewGuid(), LogicOperator.and);
            root.AddChildNode(new List<UserCondition>
            {
                new UserCondition(Guid.NewGuid(), "nachname", FieldType.String, "like", "Love", null, null),
                new UserCondition(Guid.NewGuid(), "targetgroup", FieldType.Assignment, "like", "Pilots", null, null)
            }, Guid.NewGuid(), LogicOperator.or);
            var rule = new AssignmentRuleModel { Title = "Research pilots", IsEnabled = true, RootQuery = root };
            // The target group condition ends at field 3, which the reloaded rule must keep as
            // FieldEnd.
            rule.TargetGroups.Add(new Model.AdminTool.ContentManagement.TargetGroup(new List<TargetGroupCondition> { new TargetGroupCondition(Guid.NewGuid(), null, "division", 1, 3) }, Guid.NewGuid()));
            rule.Save(user);

            var loaded = new AssignmentRuleModel { Id = rule.Id };
            loaded.InitPageData(user);
            Assert.Equal("Research pilots", loaded.Title);
            Assert.True(loaded.IsEnabled);
            Assert.Equal(3, Assert.Single(Assert.Single(loaded.TargetGroups).Conditions).FieldEnd);
            Assert.Equal(2, Assert.Single(loaded.RootQuery.Children).Conditions.Count);
            Assert.True(loaded.CheckQuery(mandator.Id));

            string sql = loaded.RootQuery.GetSql(mandator.Id);
            // Sorted by lastname ascending, page 0 with size 10: Lovelace, then Turing, with a
            // count of 2.
            var users = BOTargetGroup.GetTargetGroupAssignmentRulePreview(mandator.Id, sql, null, null, null, null, "lastname", true, 0, 10, out int count);
            Assert.Equal(new[] { lovelace, turing }, users.Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt32(r["user_id"])));
            Assert.Equal(2, count);
            // Sorted descending, the order is Turing, Lovelace, and page 1 with size 1 returns
            // Lovelace. The count still reports all 2 matches.
            users = BOTargetGroup.GetTargetGroupAssignmentRulePreview(mandator.Id, sql, null, null, null, null, "lastname", false, 1, 1, out count);
            Assert.Equal(new[] { lovelace }, users.Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt32(r["user_id"])));
            Assert.Equal(2, count);
            // The search text "Tur" narrows the same query to Turing alone.
            BOTargetGroup.GetTargetGroupAssignmentRulePreview(mandator.Id, sql, null, "Tur", null, null, null, true, 0, 10, out count);
            Assert.Equal(1, count);

            // A saved rule keeps only its current tree: a condition taken away no longer selects.
            loaded.RootQuery.Children.First.Value.Conditions.RemoveAt(1);
            loaded.Title = "Research";
            loaded.Save(user);
            var again = new AssignmentRuleModel { Id = rule.Id };
            again.InitPageData(user);
            BOTargetGroup.GetTargetGroupAssignmentRulePreview(mandator.Id, again.RootQuery.GetSql(mandator.Id), null, null, null, null, null, true, 0, 10, out count);
            Assert.Equal(1, count);
            // A rule whose tree has no conditions fails the query check.
            Assert.False(new AssignmentRuleModel { RootQuery = new QueryTree(new List<UserCondition>(), Guid.NewGuid(), LogicOperator.and) }.CheckQuery(mandator.Id));
        }
        [Fact]
        public void ExternalItemIsSavedAsACommittedVersionAndReadBack()
        {
            var mandator = NewMandator();
            var user = AppUser.Get(NewUser(mandator, "editor"), false);
            var course = new ExternalItemModel { ItemType = ItemType.Course, Title = "First aid", TitleForLearners = "First aid course", Tag = "EXT-AID",
                StartDate = new DateTime(2026, 5, 4), EndDate = new DateTime(2026, 5, 5), LearningTarget = "Help the injured", Organizer = "Red Cross",
                CourseUnits = "16", Location = "Munich" };
            // The first save creates the course, and the reload by Id below must give back every
            // field.
            course.Save(user);

            var loaded = new ExternalItemModel { Id = course.Id };
            loaded.InitPageData(user);
            Assert.Equal("First aid", loaded.Title);
            Assert.True(loaded.IsExternal);
            Assert.Equal(new DateTime(2026, 5, 5), loaded.EndDate);
            Assert.Equal("Help the injured", loaded.LearningTarget);
            Assert.Equal("Red Cross", loaded.Organizer);
            Assert.Equal("Munich", loaded.Location);

            loaded.Location = "Berlin";
            // Saving the changed location makes version 2, while the untouched course units stay
            // "16".
            loaded.Save(user);
            var changed = new ExternalItemModel { Id = course.Id };
            changed.InitPageData(user);
            Assert.Equal("Berlin", changed.Location);
            Assert.Equal("16", changed.CourseUnits);
            // No row for the id may be temporary or have any version other than 2.
            Assert.Equal(0, Scalar<int>("SELECT COUNT(*) FROM tblExternalItems WHERE id = @id AND (isTempVersion = 1 OR version <> 2)", new { id = course.Id }));
        }
        [Fact]
        public void TargetGroupIsSavedAsACommittedVersionWithItsManagersAndReadBack()
        {
            var mandator = NewMandator();
            int admin = NewUser(mandator, "admin"), manager = NewUser(mandator, "manager");
            var user = AppUser.Get(admin, false);
            var unit = Guid.NewGuid();
            var group = new TargetGroupModel(mandator) { Title = "Pilots", Description = "Everyone who flies", AuthorizedUsersIds = new List<int> { manager } };
            // The group gives the Edit right to one organisation unit and names one manager
            // through AuthorizedUsersIds.
            group.Authorization.OrganisationUnitsPermissions = new Dictionary<Guid, Right> { { unit, Right.Edit } };
            group.Save(user);

            // The group is reloaded by its versioning id, which must lead back to the same Id.
            var loaded = new TargetGroupModel { VersioningId = group.VersioningId };
            loaded.InitPageData(user);
            Assert.Equal(group.Id, loaded.Id);
            Assert.Equal("Everyone who flies", loaded.Description);
            Assert.Equal(new[] { manager }, loaded.AuthorizedUsersIds);
            Assert.Equal(Right.Edit, loaded.Authorization.OrganisationUnitsPermissions[unit]);
            Assert.Equal("Pilots", BOTargetGroup.SelectByID(group.Id.ToString())["Title"]);
            // The name count excludes the group with the id passed in: with 0 the saved group
            // counts once, with its own id it counts 0.
            Assert.Equal(1, BOTargetGroup.GetTargetGroupCount4Name(mandator.Id, 0, "Pilots"));
            Assert.Equal(0, BOTargetGroup.GetTargetGroupCount4Name(mandator.Id, group.Id.Value, "Pilots"));

            loaded.Title = "Glider pilots";
            loaded.AuthorizedUsersIds = new List<int>();
            // Saving with an empty manager list removes the manager, and the rename makes version
            // 2.
            loaded.Save(user);
            var changed = new TargetGroupModel { VersioningId = group.VersioningId };
            changed.InitPageData(user);
            Assert.Equal("Glider pilots", changed.Title);
            Assert.Equal(2, changed.Version);
            Assert.Empty(changed.AuthorizedUsersIds);
            // One row remains per versioning id after the new version, and the old name "Pilots"
            // no longer counts.
            Assert.Equal(1, Scalar<int>("SELECT COUNT(*) FROM tblTargetGroups WHERE versioning_id = @id", new { id = group.VersioningId }));
            Assert.Equal(0, BOTargetGroup.GetTargetGroupCount4Name(mandator.Id, 0, "Pilots"));
        }
        [Fact]
        public void CurriculumIsAssignedToTargetGroupsAndTakenFromThem()
        {
            var mandator = NewMandator();
            int admin = NewUser(mandator, "admin");
            var user = AppUser.Get(admin, false);
            Guid curriculum = BOItems.SaveItem(admin, mandator.Id, null, new Item { ItemTypeId = (int)ItemType.EduOffer, IsAvailableForLearners = 1, Title = "Safety path", RightGlobal = 1 });
            // Three target groups with fixed ids. Only Crew has globalRight 1.
            Sql("INSERT INTO tblTargetGroups (id, versioning_id, mandator_id, title, globalRight) VALUES (911, UUID(), @mandator, 'Pilots', 0), (912, UUID(), @mandator, 'Crew', 1), (913, UUID(), @mandator, 'Ground', 0)",
                new { mandator = mandator.Id });

            // The third argument adds groups 911 and 912, and the call is expected to return 0.
            Assert.Equal(0, BOTargetGroup.ApplyTargetGroupsToCurriculum(curriculum.ToString(), "", "911,912"));
            // The assigned groups come back sorted by title, Crew before Pilots.
            Assert.Equal(new[] { "Crew", "Pilots" }, BOTargetGroup.SelectByEduOfferID(curriculum.ToString(), true, user, false).Rows.Cast<System.Data.DataRow>().Select(r => (string)r["title"]));
            // The second argument removes 911, so only 912 stays assigned.
            Assert.Equal(0, BOTargetGroup.ApplyTargetGroupsToCurriculum(curriculum.ToString(), "911", ""));
            Assert.Equal(new[] { 912 }, BOTargetGroup.SelectByEduOfferID(curriculum.ToString(), true, user, false).Rows.Cast<System.Data.DataRow>().Select(r => (int)r["id"]));
            // Not assigned, the admin sees the groups open to all, or with allTargetGroups every one.
            Assert.Equal(new[] { 912 }, BOTargetGroup.SelectByEduOfferID(curriculum.ToString(), false, user, false).Rows.Cast<System.Data.DataRow>().Select(r => (int)r["id"]));
            // With allTargetGroups true all three groups of the mandator are returned.
            Assert.Equal(3, BOTargetGroup.SelectByEduOfferID(curriculum.ToString(), false, user, true).Rows.Count);

            // An unknown group id returns 1, and an unknown curriculum id returns 2. Neither call
            // changes the one assignment left, as the final check shows.
            Assert.Equal(1, BOTargetGroup.ApplyTargetGroupsToCurriculum(curriculum.ToString(), "", "999"));
            Assert.Equal(2, BOTargetGroup.ApplyTargetGroupsToCurriculum(Guid.NewGuid().ToString(), "", "911"));
            Assert.Single(BOTargetGroup.SelectByEduOfferID(curriculum.ToString(), true, user, false).Rows);
        }
    }
}
