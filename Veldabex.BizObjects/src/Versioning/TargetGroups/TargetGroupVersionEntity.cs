/*
 * Decides whether a target group's own record changed and, if so, writes it as a temporary version
 * through ITargetGroupData. SaveVersionIfModified maps the modified model, and the original if
 * present, to TargetGroup DTOs using the mandator and user ids. It compares them with
 * TargetGroupComparer.DataComparer and calls CreateVersion for a new or changed group.
 * CreateVersion keeps the created record's Id in GeneratedId and registers a rollback on the
 * shared commit manager. The target group coordinator reads GeneratedId when the modified model
 * has no Id yet.
 */
using System;

using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Constants.Database;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Model.AdminTool.UserManagement;
using Veldabex.BizObjects.Mapper.DTO;
using Veldabex.BizObjects.Comparers;
using Veldabex.BizObjects.Versioning;

namespace Veldabex.BizObjects.Versioning.TargetGroups
{
    public class TargetGroupVersionEntity : IVersionEntity
    {
        #region Private Fields

        private readonly ITargetGroupData _dataAccess;
        private readonly VersionCommitManager _commitManager;
        private readonly TargetGroupModel _originalModel;
        private readonly TargetGroupModel _modifiedModel;
        private readonly Guid _mandatorId;
        private readonly int _currentUserId;
        private readonly VersionCommitInfo _commitInfo;
        /// <summary>
        /// Remains null unless CreateVersion succeeds, so it is null whenever nothing was written.
        /// </summary>
        private int? _generatedId;

        #endregion

        #region Public Properties

        public VersionCommitInfo CommitInfo
        {
            get
            {
                return _commitInfo;
            }
        }

        public int? GeneratedId
        {
            get
            {
                return _generatedId;
            }
        }

        #endregion

        #region Constructor

        public TargetGroupVersionEntity(
          ITargetGroupData dataAccess,
          VersionCommitManager commitManager,
          TargetGroupModel originalModel,
          TargetGroupModel modifiedModel,
          Guid mandatorId,
          int currentUserId
        )
        {
            _dataAccess = dataAccess;
            _commitManager = commitManager;
            _originalModel = originalModel;
            _modifiedModel = modifiedModel;
            _mandatorId = mandatorId;
            _currentUserId = currentUserId;
            // Built with HasRelations false; this entity does not change that flag.
            _commitInfo = new VersionCommitInfo(TableConstants.TargetGroup, "versioning_id", false, false);
        }

        #endregion

        #region Public Methods

        public Result<bool> SaveVersionIfModified()
        {
            if (!_modifiedModel.VersioningId.HasValue || _modifiedModel.VersioningId.Value == Guid.Empty)
            {
                throw new Exception("Unable to create a new version for a target group which has an invalid VersioningId.");
            }

            // A null original marks a new target group: no comparison is made and a version is
            // always written.
            var isVersioningNewItem = _originalModel == null;

            var mappedModifiedModel = MapModifiedModelToDto();

            if (mappedModifiedModel.Failure)
            {
                // A mapping failure on the modified model throws, whereas one on the original
                // returns a failed Result, so callers face two different failure paths.
                throw new Exception("Failed to map modified model.");
            }

            var mappedModified = mappedModifiedModel.Value;
            TargetGroup mappedOriginal = null;

            if (!isVersioningNewItem)
            {
                var mappedOriginalModel = MapOriginalModelToDto();

                if (mappedOriginalModel.Failure)
                {
                    return Result.Fail(false, "Failed to map original model.");
                }
                mappedOriginal = mappedOriginalModel.Value;
            }

            var isSaved = false;
            // If both models map to DTOs the comparer finds equal, this is true and no version is
            // written. Any difference the comparer detects gives false and a version is written.
            var isModfiedEqualToOriginal = isVersioningNewItem ? false : IsModfiedEqualToOriginal(mappedModified, mappedOriginal);

            if (isVersioningNewItem || !isModfiedEqualToOriginal)
            {
                var versionResult = CreateVersion(mappedModified);

                if (versionResult.Failure)
                {
                    return Result.Fail(false, "Failed to save version");
                }

                isSaved = true;
            }

            return Result.Ok(isSaved);
        }

        #endregion

        #region Private Methods

        private Result<TargetGroup> CreateVersion(
          TargetGroup mappedModified
        )
        {
            var createVersionResult = _dataAccess.CreateTempVersion(mappedModified);

            if (createVersionResult.Failure)
            {
                // Asks the commit manager to roll back everything registered so far before the
                // failed result is returned.
                _commitManager.Rollback();

                return createVersionResult;
            }

            this._generatedId = createVersionResult.Value.Id;
            // The lambda keeps the create result; RemoveTempVersion reads VersioningId.Value from
            // it, so the returned record must carry a VersioningId.
            _commitManager.AddRollback(_commitInfo.TableName, () => RemoveTempVersion(createVersionResult));

            return createVersionResult;
        }

        private Result<TargetGroup> MapOriginalModelToDto()
        {
            return TargetGroupMapper.MapViewToDto(_originalModel, _mandatorId, _currentUserId);
        }

        private Result<TargetGroup> MapModifiedModelToDto()
        {
            return TargetGroupMapper.MapViewToDto(_modifiedModel, _mandatorId, _currentUserId);
        }

        private static bool IsModfiedEqualToOriginal(TargetGroup mappedModified, TargetGroup mappedOriginal)
        {
            return TargetGroupComparer.DataComparer.Equals(mappedOriginal, mappedModified);
        }

        private bool RemoveTempVersion(Result<TargetGroup> createVersionResult)
        {
            return _dataAccess.RemoveTempVersion(createVersionResult.Value.VersioningId.Value, createVersionResult.Value.Version);
        }

        #endregion
    }
}
