/*
 * Saves one versioned edit of a link across the item, link and OU permission tables, and commits
 * them together when any of them changed. The three entities share one commit manager and run in
 * that order, each collecting rollback steps as it writes temporary versions. Commit info is
 * gathered from every entity that ran. The commit for the modified link's Id is made only if at
 * least one entity reported a change.
 */
using log4net;
using System;
using System.Collections.Generic;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core;
using Veldabex.Web.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.Versioning
{
    public class LinkVersioningCoordinator : IVersioningCoordinator<LinkModel>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LinkVersioningCoordinator));
        private readonly ILinkData _linkDal;
        private readonly IItemData _itemDal;
        private readonly IItemOUPermissionsData _itemOuPermissionsDal;
        private readonly VersionCommitManager _commitManager;
        private List<VersionCommitInfo> _commitInfo;
        private List<IVersionEntity> _versionEntities;

        public LinkVersioningCoordinator(ILinkData linkDal, IItemData itemDal, IItemOUPermissionsData itemOuPermissionsDal, VersionCommitManager commitManager)
        {
            _linkDal = linkDal;
            _itemDal = itemDal;
            _itemOuPermissionsDal = itemOuPermissionsDal;
            _commitManager = commitManager;
            _commitInfo = new List<VersionCommitInfo>();
        }

        /// <summary>
        /// Returns a failure without running any entity when the modified model has no Id or an
        /// empty one, so the entities' own Id checks are not reached from here.
        /// </summary>
        public Result<bool> SaveVersion(LinkModel originalModel, LinkModel modifiedModel, Guid mandatorId, int currentUserId, bool countAllTrainingTitlesForStatus = false)
        {
            if (!modifiedModel.Id.HasValue || modifiedModel.Id.Value == Guid.Empty)
            {
                return Result.Fail(false, "modifiedModel must have a valid Id");
            }
                
            var versionEntities = new List<IVersionEntity>
            {
                new ItemVersionEntity(_itemDal, _commitManager, originalModel, modifiedModel, mandatorId, currentUserId),
                new LinkVersionEntity(_linkDal, _commitManager, originalModel, modifiedModel, mandatorId),
            };
                
            // The permissions entity takes the item Id and the permission maps from the models'
            // Authorization. A null original gives it a null original map.
            versionEntities.Add(new ItemOUPermissionsVersionEntity(_itemOuPermissionsDal, _commitManager, modifiedModel.Id.Value, originalModel?.Authorization.OrganisationUnitsPermissions, modifiedModel.Authorization.OrganisationUnitsPermissions));

            _commitInfo.Clear();
            var hasChangesToCommit = false;

            foreach (var versionEntity in versionEntities)
            {
                var saveResult = versionEntity.SaveVersionIfModified();
                // The first failure ends the loop, logs the error and reports the failing table.
                // No commit is made, and the remaining entities are not run.
                if (saveResult.Failure)
                {
                    Log.Error(saveResult.Error);
                    return Result.Fail(false, $"Failed to save {versionEntity.CommitInfo.TableName} version");
                }
                // Info for unchanged parts is still collected and committed with the changed ones.
                // The list is kept on the instance and cleared at the start of each call.
                _commitInfo.Add(versionEntity.CommitInfo);
                hasChangesToCommit |= saveResult.Value;
            }
            
            if (hasChangesToCommit)
            {
                var commitResult = _commitManager.CommitVersion(modifiedModel.Id.Value, _commitInfo);
                if (commitResult.Failure) return Result.Fail(false, commitResult.Error);
            }

            return Result.Ok(hasChangesToCommit);
        }
    }
}
