/*
 * Database-backed checks of recertification, education-time tiles, excluded target groups,
 * requalification and the expiry and assignment jobs. Each test creates its own mandator and users
 * through the DatabaseTests helpers, saves items through BOItems.SaveItem, and writes passes,
 * assignments and target-group rows with raw SQL. It then calls BOItems and BOExpiredItems and
 * checks the rows they return. Pass dates are set relative to DateTime.Now, so each expected
 * expiry state follows from how many months lie between the pass and now, measured against the
 * item's span. The "Database" collection keeps these tests from running in parallel with the other
 * classes in that collection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Xunit;
using static Veldabex.BizObjects.Tests.DatabaseTests;

namespace Veldabex.BizObjects.Tests
{
    /// <summary>
    /// Recertification of items (tiles, gauge, excluded target groups) and the expiry and assignment jobs of
    /// BOExpiredItems, against the database made from database/*.sql, each test with its own mandator.
    /// </summary>
    [Collection("Database")]
    public class ItemsExpiryDatabaseTests
    {
        /// <summary>
        /// Request URI handed to the tile queries together with the base URL string; the assertions
        /// never read the links built from it.
        /// </summary>
        private static readonly Uri Url = new Uri("http://127.0.0.1/learner");

        /// <summary>
        /// Saves a learner-visible item with the global right for the mandator and returns the id
        /// from SaveItem. A non-null spanMonths also sets an alert span of 2, and null leaves both
        /// spans unset. With the default of 12, a pass 11 months ago lies inside the last two
        /// months and one 13 months ago lies past the span, which the first test relies on.
        /// </summary>
        private static Guid NewItem(Mandator mandator, int userId, string title, ItemType type = ItemType.Test, int? spanMonths = 12, int educationTime = 0)
        {
            var item = new Item { ItemTypeId = (int)type, IsAvailableForLearners = 1, Title = title, RightGlobal = 1, EducationTime = educationTime,
                OverrideSpanMonths = spanMonths, OverrideAlertSpanMonths = spanMonths == null ? (int?)null : 2 };
            return BOItems.SaveItem(userId, mandator.Id, null, item);
        }

        /// <summary>
        /// Writes the user's status row with a fresh UUID, progressState 4 and equal start and end
        /// dates. This is the only way these tests create a pass, and its date is what the expiry
        /// queries measure from.
        /// </summary>
        private static void Pass(int userId, Guid itemId, DateTime date)
        {
            Sql("INSERT INTO tblUserItemStatus (id, user_id, item_id, progressState, startDate, endDate) VALUES (UUID(), @userId, @itemId, 4, @date, @date)",
                new { userId, itemId, date });
        }

        /// <summary>
        /// Lets LINQ, Assert.Single and Assert.Empty work on the untyped DataTable rows.
        /// </summary>
        private static IEnumerable<DataRow> Rows(DataTable table) => table.Rows.Cast<DataRow>();

        [Fact]
        public void RecertificationTilesAndGaugeShowTheUsersPassesByExpirationState()
        {
            // The mandator has recertification enabled; the second mandator further down leaves it
            // off and gets an empty gauge.
            var mandator = NewMandator("Feature.Recertification.Enabled", "true");
            int userId = NewUser(mandator, "learner"), other = NewUser(mandator, "other");
            // The three items use the 12-month span with a 2-month alert, and their passes 1, 11
            // and 13 months back give three different states.
            Guid valid = NewItem(mandator, userId, "Valid"), alerted = NewItem(mandator, userId, "Alerted"), expired = NewItem(mandator, userId, "Expired");
            Pass(userId, valid, DateTime.Now.AddMonths(-1));
            Pass(userId, alerted, DateTime.Now.AddMonths(-11));
            Pass(userId, expired, DateTime.Now.AddMonths(-13));
            // A span of 0 means the item has no certification, so its recent pass must not show up
            // in the gauge or the tiles.
            Pass(userId, NewItem(mandator, userId, "No certification", spanMonths: 0), DateTime.Now.AddMonths(-1));
            // Both users are assigned the alerted item but only userId passed it, which the single
            // tile below reports as 2 assigned and 1 completed.
            Sql("INSERT INTO tblUserItemAssignments (user_id, item_id) VALUES (@userId, @alerted), (@other, @alerted)", new { userId, other, alerted });

            // Each pair holds one of the states 1, 2 and 4 that the tiles report, with a count of
            // 1; the zero-span item adds nothing.
            Assert.Equal(new[] { (1, 1), (2, 1), (4, 1) }, BOItems.GetRecertififcationDataForGauge(userId));
            // With 0 as the argument after the paging values, all tiles come back, ordered by
            // expiration state from highest to lowest: expired (4), alerted (2), valid (1).
            var tiles = BOItems.GetRecertificationItemTileEntries(userId, mandator.Id, 0, 10, 0, "http://127.0.0.1/", Url);
            Assert.Equal(new[] { expired, alerted, valid }, tiles.Select(t => t.ItemId));
            Assert.Equal(new[] { 4, 2, 1 }, tiles.Select(t => t.ExpirationState));
            // With that argument set to 2, only the tile in state 2 is returned.
            var tile = Assert.Single(BOItems.GetRecertificationItemTileEntries(userId, mandator.Id, 0, 10, 2, "http://127.0.0.1/", Url));
            Assert.Equal((alerted, 2, 1), (tile.ItemId, tile.NumberAssigned, tile.NumberCompeletedUsers));

            // Without the recertification feature no certification type is allowed.
            var off = NewMandator();
            int offUser = NewUser(off, "learner");
            Pass(offUser, NewItem(off, offUser, "Valid"), DateTime.Now.AddMonths(-1));
            Assert.Empty(BOItems.GetRecertififcationDataForGauge(offUser));
        }

        [Fact]
        public void EducationTimeTilesShowTheItemsThatCountLearningTime()
        {
            // Only the saved Test item is listed below; the item with no education time and the
            // Link item with 30 minutes are left out.
            var mandator = NewMandator("AvailableItemTypesForQualifications", "2");
            int userId = NewUser(mandator, "learner");
            Guid test = NewItem(mandator, userId, "Fire drill", educationTime: 90);
            NewItem(mandator, userId, "No time");
            NewItem(mandator, userId, "Intranet", ItemType.Link, null, 30);
            // A 12-month new-score span on the Test item controls when its pass can count again,
            // as checked at the end.
            Sql("UPDATE tblItems SET newCreditPointsSpanMonths = 12 WHERE id = @test", new { test });

            // The 90 minutes are split into 1 hour and 30 minutes. The identity translator returns
            // the type's resource key "typeTest" unchanged.
            var tile = Assert.Single(BOItems.GetEducationTimeItemTileEntries(userId, mandator.Id, 0, 10, ItemType.AllItemTypes, null, 1, s => s, "http://127.0.0.1/", Url));
            Assert.Equal((test, 1, 30, "typeTest"), (tile.ItemId, tile.PresentationHours, tile.PresentationMinutes, tile.ItemTypeTitle));
            // For a qualification, only the items that count towards it.
            Guid qualification = Guid.NewGuid();
            // Linking the item to a fresh qualification id makes it the only item counting towards
            // that qualification; an unknown qualification id yields no tiles.
            Sql("INSERT INTO tblQualificationItems (qualification_id, item_id) VALUES (@qualification, @test)", new { qualification, test });
            Assert.Single(BOItems.GetEducationTimeItemTileEntries(userId, mandator.Id, 0, 10, ItemType.AllItemTypes, qualification, 1, s => s, "http://127.0.0.1/", Url));
            Assert.Empty(BOItems.GetEducationTimeItemTileEntries(userId, mandator.Id, 0, 10, ItemType.AllItemTypes, Guid.NewGuid(), 1, s => s, "http://127.0.0.1/", Url));
            // Passed a month ago, it can be scored anew only after twelve months.
            Pass(userId, test, DateTime.Now.AddMonths(-1));
            // With the same arguments as before, the passed item drops out.
            Assert.Empty(BOItems.GetEducationTimeItemTileEntries(userId, mandator.Id, 0, 10, ItemType.AllItemTypes, null, 1, s => s, "http://127.0.0.1/", Url));
            // With the type narrowed to Test and 0 instead of 1 before the translator, the item is
            // listed again. Its ValidFrom is the pass date plus the 12-month span, that is, one
            // month back plus 12 equals 11 months from now.
            Assert.Equal(DateTime.Now.AddMonths(11).Date, Assert.Single(BOItems.GetEducationTimeItemTileEntries(userId, mandator.Id, 0, 10, ItemType.Test, null, 0,
                s => s, "http://127.0.0.1/", Url)).ValidFrom.Value.Date);
        }

        [Fact]
        public void TargetGroupsExcludedFromRecertificationArePreviewedAppliedAndRemoved()
        {
            var mandator = NewMandator();
            int lovelace = NewUser(mandator, "Lovelace"), turing = NewUser(mandator, "Turing"), hopper = NewUser(mandator, "Hopper");
            Guid item = NewItem(mandator, lovelace, "Fire safety");
            // Group 921 "Pilots" and group 922 "Crew": lovelace is in both, turing only in 921,
            // and hopper in neither, so hopper never appears.
            Sql("INSERT INTO tblTargetGroups (id, versioning_id, mandator_id, title) VALUES (921, UUID(), @mandator, 'Pilots'), (922, UUID(), @mandator, 'Crew')",
                new { mandator = mandator.Id });
            Sql("INSERT INTO tblTargetGroupUsers (targetGroup_id, user_id) VALUES (921, @lovelace), (922, @lovelace), (921, @turing)", new { lovelace, turing });

            int count = 0;
            // Previews the users the two groups would exclude, sorted by last name descending, and
            // sets count through ref to 2. A user in several groups appears once, with the group
            // titles joined in one entry ("Crew, Pilots").
            var users = BOItems.GetRecertificationExcludedUsers(item, new List<int> { 921, 922 }, null, BOUser.SortSpec.LastNameDesc, null, null, ref count);
            Assert.Equal(new int?[] { turing, lovelace }, users.Select(u => u.UserId));
            Assert.Equal("Crew, Pilots", users[1].TargetGroups[0].TargetGroupTitle);
            Assert.Equal(2, count);
            // The "tur" search with paging 0 and 5 narrows the preview to turing.
            Assert.Equal(new int?[] { turing }, BOItems.GetRecertificationExcludedUsers(item, new List<int> { 921, 922 }, "tur", BOUser.SortSpec.LastNameAsc, 0, 5, ref count)
                .Select(u => u.UserId));

            // Applying succeeds for the saved item and returns false for an unknown item id.
            Assert.True(BOItems.ApplyRecertificationExcludedTargetGroups(item, new List<int> { 921, 922 }));
            Assert.False(BOItems.ApplyRecertificationExcludedTargetGroups(Guid.NewGuid(), new List<int> { 921 }));
            // Once both groups are excluded, turing's status reads -1. After 921 is removed,
            // turing reads 0, while lovelace, still in 922, keeps -1.
            Assert.Equal(-1, BOExpiredItems.GetUserItemExpirationStatusLD(turing, item));
            BOItems.RemoveRecertificationExcludedTargetGroups(item, new List<int> { 921 });
            Assert.Equal(new[] { 922 }, new BORecertificationExcludedTargetGroups().GetExcludedTargetGroups(item, null));
            Assert.Equal(0, BOExpiredItems.GetUserItemExpirationStatusLD(turing, item));
            Assert.Equal(-1, BOExpiredItems.GetUserItemExpirationStatusLD(lovelace, item));
        }

        [Fact]
        public void RequalificationIsResetAndAlertsAreSentAnew()
        {
            var mandator = NewMandator();
            int userId = NewUser(mandator, "learner");
            Guid item = NewItem(mandator, userId, "Fire safety");
            // A 6-month new-score span combined with a pass 11 months back makes the pair due for
            // requalification.
            Sql("UPDATE tblItems SET newCreditPointsSpanMonths = 6 WHERE id = @item", new { item });
            Pass(userId, item, DateTime.Now.AddMonths(-11));

            var requalification = Assert.Single(Rows(BOExpiredItems.GetUsersItemsForReQualification(mandator.Id, null)));
            Assert.Equal(userId, Convert.ToInt32(requalification["user_id"]));
            // Marking the user and item ready for a new score takes them off the requalification
            // list.
            BOExpiredItems.ActivateReadyForNewScore(userId, item);
            Assert.Empty(Rows(BOExpiredItems.GetUsersItemsForReQualification(mandator.Id, null)));
            Assert.True(new BOItems().ResetItemRequalification(item).Success);
            Assert.False(BOExpiredItems.IsReadyForVoluntaryOverride(userId, item));

            // Sending the alert records it, so the item is not offered for expiration again. Only
            // clearing the calendar-yearly notification dates brings back the row with SendAlert.
            BOExpiredItems.ExpireModuleItem(userId, item, BOExpiredItems.ExpirationAction.SendAlert, false, userId, default(CreatedReason));
            Assert.Empty(Rows(BOExpiredItems.GetItemsForExpiration(mandator, item, userId)));
            Assert.True(new BOItems().ClearCalendarYearlyNotificationDates(item).Success);
            Assert.Equal((int)BOExpiredItems.ExpirationAction.SendAlert, Convert.ToInt32(Assert.Single(Rows(BOExpiredItems.GetItemsForExpiration(mandator, item, userId)))["expirationAction"]));
        }

        [Fact]
        public void ExpiryJobExpiresTheDuePassAlertsTheOtherAndCountsThem()
        {
            var mandator = NewMandator();
            int due = NewUser(mandator, "due"), notDue = NewUser(mandator, "notdue");
            Guid item = NewItem(mandator, due, "Fire safety");
            // Kept to compute the scheduled recertification date expected for notDue.
            DateTime notDuePass = DateTime.Now.AddMonths(-11);
            // Against the default 12-month span, due's pass 13 months back is past it, and
            // notDue's 11 months back is inside the 2-month alert window.
            Pass(due, item, DateTime.Now.AddMonths(-13));
            Pass(notDue, item, notDuePass);
            Sql("INSERT INTO tblTargetGroups (id, versioning_id, mandator_id, title) VALUES (931, UUID(), @mandator, 'Pilots')", new { mandator = mandator.Id });
            Sql("INSERT INTO tblTargetGroupUsers (targetGroup_id, user_id) VALUES (931, @due), (931, @notDue)", new { due, notDue });

            // Both users come back in creation order, and their lowest and highest ids bound the
            // range query below.
            var users = Rows(BOExpiredItems.GetAllUserIDs(mandator.Id)).Select(r => Convert.ToInt32(r["user_id"])).ToList();
            Assert.Equal(new[] { due, notDue }, users);
            // The period job runs before the history job. Afterwards only notDue is listed for a
            // notification, with character 1 and a date of pass plus 12 months.
            BOExpiredItems.JobUpdateUserItemCertificationPeriod(mandator.Id);
            BOExpiredItems.JobUpdateUserItemCertificationHistory(mandator.Id);
            var notification = Assert.Single(Rows(BOExpiredItems.GetUsersItemsForRecertificationNotification(mandator.Id)));
            Assert.Equal((notDue, 1, notDuePass.AddMonths(12).Date), (Convert.ToInt32(notification["user_id"]), Convert.ToInt32(notification["character"]),
                Convert.ToDateTime(notification["scheduledRecertificationDate"]).Date));

            // For each row in the user-id range, applies the action the row carries. After that,
            // neither the range nor the notification list has anything left, and due's status
            // reads 1.
            foreach (var row in Rows(BOExpiredItems.GetItemsForExpirationRange(mandator, users.Min(), users.Max())))
                BOExpiredItems.ExpireModuleItem(Convert.ToInt32(row["user_id"]), item, (BOExpiredItems.ExpirationAction)Convert.ToInt32(row["expirationAction"]), false, 0, default(CreatedReason));
            Assert.Empty(Rows(BOExpiredItems.GetItemsForExpirationRange(mandator, users.Min(), users.Max())));
            Assert.Empty(Rows(BOExpiredItems.GetUsersItemsForRecertificationNotification(mandator.Id)));
            Assert.Equal(1, BOExpiredItems.GetUserItemExpirationStatusLD(due, item));

            // The stats row for Test items counts due as expired and notDue as alerted, out of 2
            // in total.
            var stats = Assert.Single(Rows(BOExpiredItems.GetExpiredItemStats(mandator.Id, ItemType.Test)));
            Assert.Equal((1, 1, 2), (Convert.ToInt32(stats["expiredCount"]), Convert.ToInt32(stats["alertCount"]), Convert.ToInt32(stats["totalCount"])));
            // Group 931 is listed with one user, and that user is due; notDue has no expired item
            // in the group.
            Assert.Equal(1, Convert.ToInt32(Assert.Single(Rows(BOExpiredItems.GetTargetGroupsWithExpiredItems(mandator.Id, null, null)))["usersCount"]));
            Assert.Equal(new[] { due }, Rows(BOExpiredItems.GetUsersWithExpiredItemsForTargetGroup(0, mandator.Id, new List<int> { 931 }, new List<Guid>(), false, true, null,
                BOExpiredItems.UserSortSpec.LastNameAsc)).Select(r => Convert.ToInt32(r["user_id"])));
            Assert.Equal(item, (Guid)Assert.Single(Rows(BOExpiredItems.GetExpiredItemsForUserAndTargetGroup(mandator.Id, due, 931, ItemType.Test)))["item_id"]);
            Assert.Empty(Rows(BOExpiredItems.GetExpiredItemsForUserAndTargetGroup(mandator.Id, notDue, 931, null)));

            // A period set anew for the expired user holds against the job, which counts from the last pass.
            BOExpiredItems.UpdateUserItemCertificationPeriod(due, item, DateTime.Today, false, default(CertificationPeriodActionType), notDue);
            // Rerunning the job after the period is set by hand leaves the date at today plus the
            // 12-month span.
            BOExpiredItems.JobUpdateUserItemCertificationPeriod(mandator.Id);
            Assert.Equal(DateTime.Today.AddMonths(12), Scalar<DateTime>("SELECT scheduledRecertificationDate FROM tblUserItemCertifications WHERE user_id = @due", new { due }));
        }

        [Fact]
        public void AssignmentJobAssignsTheCurriculaOfTheUsersTargetGroupsAndCountsTheirQuota()
        {
            var mandator = NewMandator();
            int member = NewUser(mandator, "member"), direct = NewUser(mandator, "direct");
            // A curriculum (EduOffer) with no span; member gets it through group 941 and direct
            // through a row of its own.
            Guid curriculum = NewItem(mandator, member, "Safety path", ItemType.EduOffer, null);
            Sql("INSERT INTO tblTargetGroups (id, versioning_id, mandator_id, title) VALUES (941, UUID(), @mandator, 'Pilots')", new { mandator = mandator.Id });
            Sql("INSERT INTO tblTargetGroupUsers (targetGroup_id, user_id) VALUES (941, @member)", new { member });
            Sql("INSERT INTO tblEduOfferTargetGroups (eduOffer_id, targetGroup_id) VALUES (@curriculum, 941)", new { curriculum });
            Sql("INSERT INTO tblUserItemAssignments (user_id, item_id) VALUES (@direct, @curriculum)", new { direct, curriculum });
            // Joins the assigned user ids in id order. The expected "member,direct" string
            // therefore relies on member having the lower id.
            Func<string> assigned = () => Scalar<string>("SELECT GROUP_CONCAT(user_id ORDER BY user_id) FROM tblUserItemAssignments WHERE item_id = @curriculum", new { curriculum });

            // The jobs run in order: start, remove duplicates, process, unassign. Afterwards both
            // the group member and the direct user hold the assignment.
            BOExpiredItems.JobStartUserItemAssignment(mandator.Id);
            BOExpiredItems.JobRemoveDuplicatesUserItemAssignment(mandator.Id);
            BOExpiredItems.JobProcessUserItemAssignment();
            BOExpiredItems.JobUnassignUserItemAssignment(mandator.Id);
            Assert.Equal($"{member},{direct}", assigned());

            // One of the two assigned users has passed, so the quota is 50.
            Pass(member, curriculum, DateTime.Now.AddDays(-1));
            BOExpiredItems.UpdateQuotaCalculation();
            Assert.Equal(50m, Scalar<decimal>("SELECT quota FROM tblStatsLearningStatusQuota WHERE item_id = @curriculum", new { curriculum }));

            // Out of the target group, the member loses the curriculum; the direct assignment stays.
            Sql("DELETE FROM tblTargetGroupUsers WHERE targetGroup_id = 941");
            // The batch covers the user-id range from member to direct, and the finish step
            // applies its result.
            BOExpiredItems.UpdateUserItemAssignmentBatch_Old(member, direct, mandator.Id);
            BOExpiredItems.UpdateUserItemAssignmentFinish_Old(mandator.Id);
            Assert.Equal($"{direct}", assigned());
        }
    }
}
