using System;
using System.Collections.Generic;
using System.Linq;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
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

            Assert.Equal(new[] { id }, BOItems.GetItemByTag(mandator.Id, "SAFE-1"));
            Assert.Equal(new[] { id }, BOItems.GetItemByTitle(mandator.Id, "Safety", ItemType.Link));
            Assert.Equal(mandator.Id, BOItems.GetItemMandatorId(id));
            Assert.False(BOItems.IsUniqueItemTag("SAFE-1", Guid.Empty, mandator.Id));
            Assert.True(BOItems.IsUniqueItemTag("SAFE-1", id, mandator.Id));

            Assert.Equal(id, SaveItem(mandator, userId, "Safety at work", "SAFE-1", id, 1));
            // A save over a version that is no longer the main one is a concurrent edit.
            Assert.Throws<InvalidOperationException>(() => SaveItem(mandator, userId, "Stale", "SAFE-1", id, 1));

            Assert.Equal(new[] { 2, 1 }, BOItems.GetItemVersions(id).Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt32(r["version"])));
            Assert.Equal("Safety at work", BOItems.GetItemTitleById(id));
            Assert.Equal("Safety at work (learners)", BOItems.GetItemTitleForLearnersById(id));
            Assert.Equal("Safety", BOItems.GetItemTitle(id, 1));
            Assert.Equal("Safety", BOItems.GetItemData(id, 1)["title"]);
            Assert.Null(BOItems.GetItemData(id, 3));
            Assert.Equal(2, BOItems.GetLastValidVersion(id, null));

            var user = AppUser.Get(userId, false);
            Assert.True(BOItems.DeleteItem(user, id));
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
            Sql("INSERT INTO tblModuleItems (module_id, item_id, sortOrder, dependsOnPreconditions) VALUES (@module, @first, 0, 0), (@module, @second, 1, 1)", new { module, first, second });
            Sql("INSERT INTO tblModuleItemDependencies (module_id, item_id, requiredItem_id) VALUES (@module, @second, @first)", new { module, first, second });

            Assert.False(BOItems.IsItemBlocked(first, ItemType.Link, userId, module));
            Assert.True(BOItems.IsItemBlocked(second, ItemType.Link, userId, module));
            var reasons = BOItems.GetBlockingReasons(userId, second, module).Value;
            Assert.True(reasons.isBlockedByItemPrecondition);
            Assert.False(reasons.isBlockedByItemTimeRestriction);
            Assert.Equal(ItemType.Link, reasons.ItemType);

            Sql("INSERT INTO tblUserItemStatus (id, user_id, item_id, progressState) VALUES (UUID(), @userId, @first, 4)", new { userId, first });
            Assert.False(BOItems.IsItemBlocked(second, ItemType.Link, userId, module));

            Sql("UPDATE tblModuleItems SET availableFrom = @from WHERE item_id = @first", new { from = DateTime.Now.AddDays(1), first });
            Assert.True(BOItems.IsItemBlocked(first, ItemType.Link, userId, module));
            Assert.True(BOItems.GetBlockingReasons(userId, first, module).Value.isBlockedByItemTimeRestriction);

            Assert.True(BOItems.LockUserItem(userId, 0, first, second));
            Assert.False(BOItems.LockUserItem(userId, 100, second));
            Assert.True(BOItems.UnlockUserItem(userId, first, second));
            Assert.False(BOItems.UnlockUserItem(userId, first));
            Assert.True(BOItems.LockUserItem(userId, second));
        }
            [Fact]
        public void LearnerTilesShowTheAssignedAndBookedItemsWithTheirProgress()
        {
            var mandator = NewMandator();
            int userId = NewUser(mandator, "learner");
            Guid assigned = SaveItem(mandator, userId, "Assigned", null), booked = SaveItem(mandator, userId, "Booked", null);
            Guid requested = SaveItem(mandator, userId, "Requested", null), deleted = SaveItem(mandator, userId, "Deleted", null);
            Sql("INSERT INTO tblUserItemAssignments (user_id, item_id) VALUES (@userId, @assigned), (@userId, @deleted)", new { userId, assigned, deleted });
            Sql("INSERT INTO tblUserItemBookingStatus (user_id, item_id, mandator_id, bookingState) VALUES (@userId, @booked, @mandator, 3), (@userId, @requested, @mandator, 1)",
                new { userId, booked, requested, mandator = mandator.Id });
            Sql("INSERT INTO tblTrainings (id, mandator_id, beginDate, endDate) VALUES (@booked, @mandator, @begin, @begin)", new { booked, mandator = mandator.Id, begin = new DateTime(2030, 5, 6) });
            Sql("UPDATE tblItems SET deleted = NOW() WHERE id = @deleted", new { deleted });
            var uri = new Uri("http://127.0.0.1/learner");

            var tiles = BOItems.GetAssignedItemTileEntries(userId, mandator.Id, 0, 10, "http://127.0.0.1/", uri);
            Assert.Equal(new[] { booked, assigned }, tiles.Select(t => t.ItemId));
            Assert.Equal(new DateTime(2030, 5, 6), tiles[0].StartDate);
            Assert.Equal("Assigned (learners)", tiles[1].Title);

            Assert.Equal(new[] { booked }, BOItems.GetAssignedItemTileEntries(userId, mandator.Id, 0, 10, "http://127.0.0.1/", uri,
                statusFilter: new List<ProgressState> { ProgressState.Booked }).Select(t => t.ItemId));
            Sql("INSERT INTO tblUserItemStatus (id, user_id, item_id, progressState) VALUES (UUID(), @userId, @assigned, 3)", new { userId, assigned });
            Assert.Equal(new[] { assigned }, BOItems.GetAssignedItemTileEntries(userId, mandator.Id, 0, 10, "http://127.0.0.1/", uri,
                statusFilter: new List<ProgressState> { ProgressState.InProgress }).Select(t => t.ItemId));
            Assert.Equal(new[] { assigned }, BOItems.GetAssignedItemTileEntries(userId, mandator.Id, 1, 1, "http://127.0.0.1/", uri).Select(t => t.ItemId));

            var direct = new BOItems().List(new EntitySpec { UserId = userId, MandatorId = mandator.Id }).ToList();
            Assert.Equal(new[] { assigned }, direct.Select(r => (Guid)r.id));
        }
            [Fact]
        public void PassedItemIsAlertedForRecertificationAndExpiresAfterItsSpan()
        {
            var mandator = NewMandator();
            int admin = NewUser(mandator, "admin"), alerted = NewUser(mandator, "alerted"), expired = NewUser(mandator, "expired");
            var item = new Item { ItemTypeId = (int)ItemType.Test, IsAvailableForLearners = 1, Title = "Fire safety", RightGlobal = 1,
                OverrideSpanMonths = 12, OverrideAlertSpanMonths = 2, Override2ndAlertSpanWeeks = 2 };
            Guid id = BOItems.SaveItem(admin, mandator.Id, null, item);
            DateTime alertedPass = DateTime.Now.AddMonths(-11), expiredPass = DateTime.Now.AddMonths(-13);
            Sql("INSERT INTO tblUserItemStatus (id, user_id, item_id, progressState, startDate, endDate) VALUES (UUID(), @alerted, @id, 4, @alertedPass, @alertedPass), (UUID(), @expired, @id, 4, @expiredPass, @expiredPass)",
                new { alerted, expired, id, alertedPass, expiredPass });

            var due = BOExpiredItems.GetItemsForExpiration(mandator, null, null).Rows.Cast<System.Data.DataRow>()
                .ToDictionary(r => Convert.ToInt32(r["user_id"]), r => Convert.ToInt32(r["expirationAction"]));
            Assert.Equal(new Dictionary<int, int> { { alerted, (int)BOExpiredItems.ExpirationAction.SendAlert }, { expired, (int)BOExpiredItems.ExpirationAction.Expire } }, due);
            Assert.Equal(new[] { alerted }, BOExpiredItems.GetUsersItemsForReCertification(mandator.Id, null).Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt32(r["user_id"])));
            Assert.Equal(alertedPass.AddMonths(12).Date, Convert.ToDateTime(BOExpiredItems.GetItemPassedDates(alerted, id)["expirationDate"]).Date);

            BOExpiredItems.ExpireModuleItem(alerted, id, BOExpiredItems.ExpirationAction.SendAlert, false, admin, default(StatusChangeReasons));
            BOExpiredItems.ExpireModuleItem(expired, id, BOExpiredItems.ExpirationAction.Expire, false, admin, default(StatusChangeReasons));
            Assert.Equal(0, BOExpiredItems.GetItemsForExpiration(mandator, id, null).Rows.Count);
            Assert.Equal(1, Convert.ToInt32(BOExpiredItems.GetModuleItemExpiration(alerted, id)["status"]));
            Assert.Equal(0, Convert.ToInt32(BOExpiredItems.GetModuleItemExpiration(expired, id)["status"]));
            // The expired item is open again: the user's newest status is untouched.
            Assert.Equal(1, Scalar<int>("SELECT progressState FROM tblUserItemStatus WHERE user_id = @expired ORDER BY startDate DESC LIMIT 1", new { expired }));

            Assert.False(BOExpiredItems.IsReadyForVoluntaryOverride(alerted, id));
            BOExpiredItems.ActivateReadyForNewScore(alerted, id);
            Assert.True(BOExpiredItems.IsReadyForVoluntaryOverride(alerted, id, out var trigger));
            Assert.Equal(VoluntaryOverrideTrigger.ReadyForNewScore, trigger);
            Assert.False(BOExpiredItems.IsReadyForVoluntaryOverride(expired, id));
        }
    }
}
