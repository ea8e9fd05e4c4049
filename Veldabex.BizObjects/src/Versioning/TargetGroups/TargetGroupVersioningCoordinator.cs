using log4net;
using System;
using System.Collections.Generic;

using Veldabex.Core;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Model.AdminTool.UserManagement;


namespace Veldabex.BizObjects.Versioning.TargetGroups
{
    // Coordinates the version process for Target Groups. Responsible for instantiating TargetGroupVersionEntity, Specialised version entities and running their version comparer methods.
    public class TargetGroupVersioningCoordinator : IVersioningCoordinator<TargetGroupModel>
    {
        private readonly ITargetGroupData _targetGroupDal;
        private readonly VersionCommitManager _commitManager;
        /// <summary>
        /// Collects commit info from every entity, including unmodified ones, so CommitVersion sees
        /// all tables.
        /// </summary>
        private List<VersionCommitInfo> _commitInfo;
        private int? _generatedId;
        private static readonly ILog Log = LogManager.GetLogger(typeof(TargetGroupVersioningCoordinator));

        public int? GeneratedId
        {
            get
            {
                return _generatedId;
            }
        }

        public TargetGroupVersioningCoordinator(
          ITargetGroupData targetGroupDal,
          VersionCommitManager commitManager)
        {
            this._targetGroupDal = targetGroupDal;
            this._commitManager = commitManager;
            this._commitInfo = new List<VersionCommitInfo>();
        }

        // Checks for modifications to TargetGroup and saves new versions if modified
        public Result<bool> SaveVersion(TargetGroupModel originalModel, TargetGroupModel modifiedModel, Guid mandatorId, int currentUserId, bool countAllTrainingTitlesForStatus = false)
        {
            // Checked before any entity is created so nothing is written or rolled back for an
            // invalid request.
            if (!modifiedModel.VersioningId.HasValue || modifiedModel.VersioningId.Value == Guid.Empty)
            {
                return Result.Fail(false, "Modified model must have a valid Id (VersioningId)");
            }

            // create list of all version entities to version
            var versionEntities = new List<IVersionEntity>
      {
        new TargetGroupVersionEntity(_targetGroupDal, _commitManager, originalModel, modifiedModel, mandatorId, currentUserId)
      };
            // OriginalModel may be null for a new group; the null propagates as "no original
            // permissions".
            versionEntities.Add(new TargetGroupOUPermissionsVersionEntity(_targetGroupDal, _commitManager, modifiedModel.VersioningId.Value, originalModel?.Authorization.OrganisationUnitsPermissions, modifiedModel.Authorization.OrganisationUnitsPermissions));
            _commitInfo.Clear();
            var isModified = false;

            // saveversionifmodified on each version entity
            foreach (var versionEntity in versionEntities)
            {
                var commitResult = versionEntity.SaveVersionIfModified();

                // if a commit fails then return the whole coordinator with false.
                // Any versions that were commited will be rolled back because of the rollback set up in the versionEntity
                if (commitResult.Failure)
                {
                    Log.Error(commitResult.Error);
                    return Result.Fail(false, $"Failed to save { versionEntity.CommitInfo.TableName } version.");
                }

                // Only the main record entity supplies the generated id.
                if (versionEntity.GetType() == typeof(TargetGroupVersionEntity))
                {
                    SetGeneratedId(modifiedModel, versionEntity);
                }

                _commitInfo.Add(versionEntity.CommitInfo);
                // Any single entity reporting a save makes the whole edit count as modified.
                isModified |= commitResult.Value;
            }

            // if a versionEntity has been modified then commit temp versions to their tables
            if (isModified)
            {
                // CommitVersion runs only once every entity has succeeded; an unmodified edit
                // commits nothing.
                var commitVersionResult = _commitManager.CommitVersion(modifiedModel.VersioningId.Value, _commitInfo);

                if (commitVersionResult.Failure)
                {
                    return Result.Fail(false, commitVersionResult.Error);
                }
            }

            return Result.Ok(isModified);
        }

        private void SetGeneratedId(TargetGroupModel modifiedModel, IVersionEntity versionEntity)
        {
            // An existing group keeps its id; a new one takes the id produced by its temp insert,
            // which may be null if nothing was saved.
            this._generatedId = modifiedModel.Id.HasValue ? modifiedModel.Id : ((TargetGroupVersionEntity)versionEntity).GeneratedId;
        }
    }
}
