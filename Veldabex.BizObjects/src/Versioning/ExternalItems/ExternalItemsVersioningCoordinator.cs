/*
 * Saves one external item edit as a versioned set of rows across the item, external item and
 * organisation-unit permission tables. SaveVersion builds one version entity per table, all
 * sharing one VersionCommitManager, and runs them in list order. It stops at the first failed
 * result and returns a failure naming the table. If any entity wrote a temp version, the collected
 * commit infos are passed to CommitVersion under the modified model's id. Otherwise nothing is
 * committed and false is returned.
 */
using System;
using System.Collections.Generic;
using log4net;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Mapper.DTO;
using Veldabex.Core;
using Veldabex.Core.Constants.Database;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.Versioning.ExternalItems
{
    public class ExternalItemsVersioningCoordinator : IVersioningCoordinator<ExternalItemModel>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ExternalItemsVersioningCoordinator));

        private readonly IExternalItemData _externalItemDal;
        private readonly IItemData _itemDal;
        private readonly IItemOUPermissionsData _itemOuPermissionsDal;
        private readonly VersionCommitManager _commitManager;

        /// <summary>
        /// Created once per instance and cleared at the start of each save, so only the current
        /// call's commit infos are committed.
        /// </summary>
        private List<VersionCommitInfo> _commitInfo;
        private List<IVersionEntity> _versionEntities;

        public ExternalItemsVersioningCoordinator(IExternalItemData externalItemDal, IItemData itemDal, IItemOUPermissionsData itemOuPermissionsDal, VersionCommitManager commitManager)
        {
            _externalItemDal = externalItemDal;
            _itemDal = itemDal;
            _itemOuPermissionsDal = itemOuPermissionsDal;
            _commitManager = commitManager;

            _commitInfo = new List<VersionCommitInfo>();
        }

        public Result<bool> SaveVersion(ExternalItemModel originalModel, ExternalItemModel modifiedModel, Guid mandatorId, int currentUserId, bool countAllTrainingTitlesForStatus = false)
        {
            // Checked here so a missing id becomes a failed result instead of the exception each
            // entity would throw.
            if (!modifiedModel.Id.HasValue || modifiedModel.Id.Value == Guid.Empty)
            {
                return Result.Fail(false, "modifiedModel must have a valid Id");
            }

            // The item entity runs first and the permissions entity last; an exception from any
            // entity propagates out of this method.
            var versionEntities = new List<IVersionEntity>
            {
                new ItemVersionEntity(_itemDal, _commitManager, originalModel, modifiedModel, mandatorId, currentUserId),
                new ExternalItemVersionEntity(_externalItemDal, _commitManager, originalModel, modifiedModel, mandatorId)
            };

            // With a null original (a new record) the original permissions are null. The modified
            // model's Authorization is used without a null check.
            versionEntities.Add(new ItemOUPermissionsVersionEntity(_itemOuPermissionsDal, _commitManager, modifiedModel.Id.Value, originalModel?.Authorization.OrganisationUnitsPermissions, modifiedModel.Authorization.OrganisationUnitsPermissions));

            bool hasChanged = false;
            _commitInfo.Clear();

            foreach (var entity in versionEntities)
            {
                var saveResult = entity.SaveVersionIfModified();

                if (saveResult.Failure)
                {
                    Log.Error(saveResult.Error);
                    // The entity's detailed error is logged; the returned message carries only the
                    // table name.
                    return Result.Fail(false, $"Failed to save {entity.CommitInfo.TableName} version");
                }

                // Recorded for every entity that succeeded, changed or not. After a failure the
                // partial list stays until the next call clears it.
                _commitInfo.Add(entity.CommitInfo);
                // Once any entity reports true the flag stays true; for example false, false, true
                // gives true.
                hasChanged |= saveResult.Value;
            }

            if (hasChanged)
            {
                // Only reached when at least one table changed; the commit covers every table in
                // the list.
                var commitResult = _commitManager.CommitVersion(modifiedModel.Id.Value, _commitInfo);
                if (commitResult.Failure)
                {
                    return Result.Fail(false, commitResult.Error);
                }
            }

            return Result.Ok(hasChanged);
        }
    }
}
