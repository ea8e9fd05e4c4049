/*
 * Tests staged versioning and item mapping. A version entity compares original and modified data
 * and, when they differ, stages a temp version through its data store. It then exposes a
 * CommitInfo, which VersionCommitManager passes to the store in one commit. If the commit or a
 * post-commit action fails, the manager removes the staged versions again. VersionStore and
 * ItemStore are in-memory fakes that record what the code under test asks of them. Later tests
 * cover ItemMapper and LinkMapper round trips and LinkVersioningCoordinator, which stages only the
 * parts of a link that changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Mapper.DTO;
using Veldabex.BizObjects.Versioning;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    public class VersioningTests
    {
        /// <summary>
        /// Fixed ids keep the item, units and mandator the same across the mapper, the entities and
        /// the expected values.
        /// </summary>
        private static readonly Guid ItemId = new Guid("3b1f8a52-6c0e-4d7a-9f43-2a5e1c7d8b90");
        private static readonly Guid UnitA = new Guid("a1000000-0000-0000-0000-00000000000a");
        private static readonly Guid MandatorId = new Guid("7c9e6679-7425-40de-944b-e07fc1f90ae7");
        private static readonly Guid UnitB = new Guid("b2000000-0000-0000-0000-00000000000b");

        /// <summary>
        /// Keeps staged versions in memory the way the temp-version procedures do: each create
        /// hands out the next version number, each remove drops it again.
        /// </summary>
        private sealed class VersionStore : IVersionData, IItemOUPermissionsData, IRecertificationExcludedTargetGroupsData
        {
            /// <summary>
            /// Entries are "kind:version" strings, so a remove finds exactly the entry its create
            /// added.
            /// </summary>
            public readonly List<string> Staged = new List<string>();
            public readonly List<VersionCommitInfo> Committed = new List<VersionCommitInfo>();
            public bool FailCommit;
            /// <summary>
            /// One counter serves both kinds, so two entities in one test get distinct versions, 7
            /// and 8.
            /// </summary>
            private int _nextVersion = 7;

            /// <summary>
            /// With FailCommit set, nothing is recorded and a failed Result is returned, driving
            /// the manager's rollback path.
            /// </summary>
            public Result CommitVersion(Guid id, List<VersionCommitInfo> commitInfo)
            {
                if (FailCommit)
                    return Result.Fail("commit refused");
                Committed.AddRange(commitInfo);
                return Result.Ok();
            }

            public Result<ItemOUPermissions> CreateOUPermissionsTempVersion(ItemOUPermissions permissions)
            {
                // The version is written into the passed object, which is how the entity learns
                // which version to remove on rollback.
                permissions.Version = _nextVersion++;
                Staged.Add("permissions:" + permissions.Version);
                return Result.Ok(permissions);
            }

            public bool RemoveOUPermissionsTempVersion(Guid itemId, int version)
            {
                // Returns false when that version was never staged or was already removed.
                return Staged.Remove("permissions:" + version);
            }

            public Result<RecertificationExcludedTargetGroups> CreateTempVersion(RecertificationExcludedTargetGroups excluded)
            {
                excluded.Version = _nextVersion++;
                Staged.Add("excluded:" + excluded.Version);
                return Result.Ok(excluded);
            }

            public bool RemoveTempVersion(Guid itemId, int version)
            {
                return Staged.Remove("excluded:" + version);
            }
        }

        /// <summary>
        /// ToDictionary throws on a repeated unit, so each test dictionary has one right per unit.
        /// </summary>
        private static Dictionary<Guid, Right> Permissions(params (Guid unit, Right right)[] entries)
        {
            return entries.ToDictionary(e => e.unit, e => e.right);
        }

        /// <summary>
        /// Both entities differ from their originals (View to Edit on UnitA; groups {3} to {3, 5}).
        /// They share one store and one manager, so a rollback reaches both.
        /// </summary>
        private static List<IVersionEntity> TwoChangedEntities(VersionStore store, VersionCommitManager manager)
        {
            return new List<IVersionEntity>
            {
                new ItemOUPermissionsVersionEntity(store, manager, ItemId, Permissions((UnitA, Right.View)), Permissions((UnitA, Right.Edit))),
                new RecertificationExcludedTargetGroupsVersionEntity(store, manager, ItemId, new List<int> { 3 }, new List<int> { 3, 5 })
            };
        }

        [Fact]
        public void CommitManagerCommitsTheStagedVersionsOfTwoEntities()
        {
            var store = new VersionStore();
            var manager = new VersionCommitManager(store);
            var entities = TwoChangedEntities(store, manager);

            // A true Value means the entity found a change and staged a version.
            Assert.All(entities, e => Assert.True(e.SaveVersionIfModified().Value));
            var result = manager.CommitVersion(ItemId, entities.Select(e => e.CommitInfo).ToList());

            Assert.True(result.Success);
            // Commit infos reach the store in the order of the entity list.
            Assert.Equal(new[] { "tblItemsOUPermissions", "tblRecertificationExcludedTargetGroups" }, store.Committed.Select(c => c.TableName));
            Assert.All(store.Committed, c => Assert.True(c.HasTempVersions && c.IsRelationTable && c.HasRelations));
            // Committed versions stay: a later rollback has nothing left to undo.
            Assert.True(manager.Rollback());
            // Both staged entries remain because the rollback after a successful commit removed
            // nothing.
            Assert.Equal(2, store.Staged.Count);
        }

        [Fact]
        public void FailingPostCommitStepRollsTheStagedVersionsBack()
        {
            var store = new VersionStore();
            var manager = new VersionCommitManager(store);
            var entities = TwoChangedEntities(store, manager);
            entities.ForEach(e => e.SaveVersionIfModified());
            // This action runs after the commit succeeded. Its failure must still undo the staged
            // versions and surface its own error text.
            manager.AddPostCommitAction(() => Result.Fail("requalification reset failed"));

            var result = manager.CommitVersion(ItemId, entities.Select(e => e.CommitInfo).ToList());

            Assert.True(result.Failure);
            Assert.Contains("rollback was successful", result.Error);
            Assert.Contains("requalification reset failed", result.Error);
            // Rollback called RemoveTempVersion and RemoveOUPermissionsTempVersion, emptying the
            // staged list.
            Assert.Empty(store.Staged);
        }

        [Fact]
        public void FailingCommitRollsTheStagedVersionsBack()
        {
            var store = new VersionStore { FailCommit = true };
            var manager = new VersionCommitManager(store);
            var entities = TwoChangedEntities(store, manager);
            entities.ForEach(e => e.SaveVersionIfModified());

            var result = manager.CommitVersion(ItemId, entities.Select(e => e.CommitInfo).ToList());

            // When the store refuses the commit, the manager returns this exact text after undoing
            // both staged versions.
            Assert.Equal("Version creation failed, but rollback was successful.", result.Error);
            Assert.Empty(store.Staged);
        }

        /// <summary>
        /// Each row gives an original (null means a new item), a modified dictionary and whether a
        /// version is expected.
        /// </summary>
        public static IEnumerable<object[]> PermissionChanges()
        {
            // original (null: new item), modified, whether a version is staged
            yield return new object[] { null, Permissions(), false };
            yield return new object[] { null, Permissions((UnitA, Right.View)), true };
            // Same entries in a different insertion order: equality ignores order, so nothing is
            // staged.
            yield return new object[] { Permissions((UnitA, Right.View), (UnitB, Right.Edit)), Permissions((UnitB, Right.Edit), (UnitA, Right.View)), false };
            yield return new object[] { Permissions((UnitA, Right.View)), Permissions((UnitA, Right.FullAccess)), true };
            yield return new object[] { Permissions((UnitA, Right.View)), Permissions((UnitB, Right.View)), true };
            // Removing every entry is a change and is staged, though the result has no relations.
            yield return new object[] { Permissions((UnitA, Right.View)), Permissions(), true };
        }

        [Theory]
        [MemberData(nameof(PermissionChanges))]
        public void OrganisationUnitPermissionsAreVersionedOnlyWhenChanged(Dictionary<Guid, Right> original, Dictionary<Guid, Right> modified, bool staged)
        {
            var store = new VersionStore();
            var entity = new ItemOUPermissionsVersionEntity(store, new VersionCommitManager(store), ItemId, original, modified);

            var result = entity.SaveVersionIfModified();

            Assert.Equal(staged, result.Value);
            Assert.Equal(staged ? 1 : 0, store.Staged.Count);
            Assert.Equal(staged, entity.CommitInfo.HasTempVersions);
            // HasRelations follows whether the modified set has entries, independently of whether
            // a version was staged.
            Assert.Equal(modified.Count > 0, entity.CommitInfo.HasRelations);
        }

        [Fact]
        public void OrganisationUnitPermissionsOfAnItemWithoutIdAreRefused()
        {
            var store = new VersionStore();
            // A Guid.Empty item id with permissions to save must fail.
            var entity = new ItemOUPermissionsVersionEntity(store, new VersionCommitManager(store), Guid.Empty, null, Permissions((UnitA, Right.View)));

            // Assert.Throws matches the exact type, so the entity throws a plain Exception here.
            Assert.Throws<Exception>(() => entity.SaveVersionIfModified());
        }

        [Fact]
        public void ItemModelMapsToTheItemDtoAndBack()
        {
            // Field values are chosen so each expected DTO value can be traced to one model
            // property.
            var model = new LinkModel
            {
                Id = ItemId,
                Title = "Safety rules",
                Tag = "safety",
                CanRescore = true,
                IsAvailableForLearners = true,
                IsVisibleInEducationCard = false,
                RequalificationPeriodType = 2,
                StatusOverrideSpanMonths = 12,
                CertificationType = CertificationType.CalendarYearly,
                CertYearlyInterval = 2,
                Url = "https://intranet.example/safety"
            };
            model.Authorization.OwnerId = 5;
            // NewOwnerId 9 differs from OwnerId 5; the DTO is expected to carry 9.
            model.Authorization.NewOwnerId = 9;
            model.Authorization.Global = Right.Edit;

            var dto = ItemMapper.MapViewToDto(model, MandatorId).Value;

            Assert.Equal((int)ItemType.Link, dto.ItemTypeId);
            Assert.Equal(MandatorId, dto.MandatorId);
            // A mapped model starts the DTO at version 1, whatever the model's own version.
            Assert.Equal(1, dto.Version);
            Assert.Equal((byte)1, dto.CanRescore);
            Assert.Equal((byte)1, dto.IsAvailableForLearners);
            // Booleans become bytes, true to 1 and false to 0.
            Assert.Equal(0, dto.IsVisibleInEducationCard);
            Assert.Equal(12, dto.OverrideSpanMonths);
            Assert.Equal(9, dto.OwnerId);
            Assert.Equal((int)Right.Edit, dto.RightGlobal);

            // A value other than 0 or 1 must map back to false, as asserted below.
            dto.IsVisibleInEducationCard = 2;
            // The URL comes from the Link entity passed in, not from the DTO, as the changed
            // address shows.
            var back = LinkMapper.MapDtoToView(new Link { Id = ItemId, Url = "https://intranet.example/rules" }, dto).Value;

            Assert.Equal(ItemId, back.Id);
            Assert.Equal("Safety rules", back.Title);
            Assert.Equal(ItemType.Link, back.ItemType);
            Assert.True(back.CanRescore);
            Assert.False(back.IsVisibleInEducationCard);
            Assert.Equal(12, back.StatusOverrideSpanMonths);
            Assert.Equal(CertificationType.CalendarYearly, back.CertificationType);
            Assert.Equal(9, back.Authorization.OwnerId);
            Assert.Equal(Right.Edit, back.Authorization.Global);
            Assert.Equal("https://intranet.example/rules", back.Url);
        }

        [Fact]
        public void MappingNeedsAModel()
        {
            // Null inputs produce failed Results instead of exceptions.
            Assert.True(ItemMapper.MapViewToDto(null, MandatorId).Failure);
            Assert.True(LinkMapper.MapDtoToView(null, null).Failure);
        }

        /// <summary>
        /// Records what the item and link stores are asked to stage and reset.
        /// </summary>
        private sealed class ItemStore : IItemData, ILinkData, IItemOUPermissionsData
        {
            /// <summary>
            /// Log of every staging and reset call, in order, so tests can assert exactly which
            /// parts were touched.
            /// </summary>
            public readonly List<string> Calls = new List<string>();

            public Result<Item> CreateTempVersion(Item item, int currentUserId)
            {
                Calls.Add("item:" + item.Title);
                // Raising the version stands in for the store assigning a new temp version.
                item.Version++;
                return Result.Ok(item);
            }

            public bool RemoveTempVersion(Guid id, int version)
            {
                Calls.Add("remove:" + version);
                return true;
            }

            public Result ResetItemRequalification(Guid itemId)
            {
                Calls.Add("reset requalification");
                return Result.Ok();
            }

            public Result ClearCalendarYearlyNotificationDates(Guid item_id)
            {
                Calls.Add("clear notification dates");
                return Result.Ok();
            }

            public LinkModel GetLink(Guid id, Core.Interfaces.IAppUser appUser) => null;

            public LinkModel GetLinkWithoutPermissionCheck(Guid id, Core.Interfaces.IAppUser appUser) => null;

            public Result<Link> CreateTempVersion(Link link)
            {
                Calls.Add("link:" + link.Url);
                return Result.Ok(link);
            }

            public Result<ItemOUPermissions> CreateOUPermissionsTempVersion(ItemOUPermissions permissions)
            {
                Calls.Add("permissions");
                return Result.Ok(permissions);
            }

            public bool RemoveOUPermissionsTempVersion(Guid itemId, int version) => true;
        }

        private static LinkModel SavedLink()
        {
            // Stored version 3 with one unit permission and a requalification period, so the test
            // can clear the period later.
            var link = new LinkModel { Id = ItemId, Version = 3, Title = "Safety rules", Url = "https://intranet.example/safety", RequalificationPeriodType = 2 };
            link.Authorization.OrganisationUnitsPermissions = Permissions((UnitA, Right.View));
            return link;
        }

        [Fact]
        public void LinkCoordinatorCommitsOnlyTheChangedParts()
        {
            var original = SavedLink();
            // The deep copy starts the modified link equal to the original while allowing
            // independent changes.
            var modified = WELRODOR.Utils.DeepCopy.Clone(original);
            var store = new ItemStore();
            var versions = new VersionStore();

            // Identical original and modified links: false, with no store call and no commit.
            var unchanged = new LinkVersioningCoordinator(store, store, store, new VersionCommitManager(versions)).SaveVersion(original, modified, MandatorId, 7);

            Assert.False(unchanged.Value);
            Assert.Empty(store.Calls);
            Assert.Empty(versions.Committed);

            modified.Title = "Safety rules 2025";
            // Clearing the requalification period is expected to trigger ResetItemRequalification.
            modified.RequalificationPeriodType = null;
            var changed = new LinkVersioningCoordinator(store, store, store, new VersionCommitManager(versions)).SaveVersion(original, modified, MandatorId, 7);

            Assert.True(changed.Value);
            // Only the item is staged. The URL and permissions did not change, so no link or
            // permissions temp version is created.
            Assert.Equal(new[] { "item:Safety rules 2025", "reset requalification" }, store.Calls);
            // The commit still lists item, link and permission tables, in this order.
            Assert.Equal(new[] { "tblItems", "tblLinks", "tblItemsOUPermissions" }, versions.Committed.Select(c => c.TableName));
        }

        [Fact]
        public void LinkCoordinatorNeedsAnId()
        {
            var store = new ItemStore();
            // A null original with a new LinkModel that has no id fails before any store is
            // called.
            var result = new LinkVersioningCoordinator(store, store, store, new VersionCommitManager(new VersionStore())).SaveVersion(null, new LinkModel(), MandatorId, 7);

            Assert.True(result.Failure);
            Assert.Empty(store.Calls);
        }
    }
}
