/*
 * Stages a target group's organisation-unit permissions as one temporary version when the modified
 * map of unit id to Right differs from the original. The constructor converts both maps to int
 * values. SaveVersionIfModified compares them and, on a difference, writes the whole modified map
 * as one TargetGroupOUPermission record through ITargetGroupData. A successful write registers a
 * rollback that removes it by the returned ids; a failed one calls the commit manager's Rollback
 * and passes the data layer's error up.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using WELRODOR.Utils;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Constants.Database;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Versioning.TargetGroups
{
    public class TargetGroupOUPermissionsVersionEntity : IVersionEntity
    {
        #region Private Fields

        private readonly ITargetGroupData _dataAccess;
        private readonly VersionCommitManager _commitManager;
        private readonly Dictionary<Guid, int> _originalPermissions;
        private readonly Dictionary<Guid, int> _modifiedPermissions;
        private readonly Guid _targetGroupVersioningId;
        private VersionCommitInfo _commitInfo;

        #endregion

        #region Public Properties

        public VersionCommitInfo CommitInfo
        {
            get
            {
                return _commitInfo;
            }

        }

        #endregion

        public TargetGroupOUPermissionsVersionEntity(
          ITargetGroupData dataAccess,
          VersionCommitManager commitManager,
          Guid targetGroupVersioningId,
          Dictionary<Guid, Right> originalPermissions,
          Dictionary<Guid, Right> modifiedPermissions)
        {
            _dataAccess = dataAccess;
            _commitManager = commitManager;
            _targetGroupVersioningId = targetGroupVersioningId;
            // A null original stays null, while the modified map must be non-null because
            // ToDictionary is called on it directly.
            _originalPermissions = originalPermissions?.ToDictionary(item => item.Key, item => (int)item.Value);
            _modifiedPermissions = modifiedPermissions.ToDictionary(item => item.Key, item => (int)item.Value);
            _commitInfo = new VersionCommitInfo(TableConstants.TargetGroupsOUPermissions, "targetGroupVersioning_id", true, _modifiedPermissions.Count > 0);
        }

        public Result<bool> SaveVersionIfModified()
        {
            if (_targetGroupVersioningId == Guid.Empty)
            {
                throw new Exception("Guid.Empty is not a valid ID (versioning ID) for a target group.");
            }

            _commitInfo.HasRelations = _modifiedPermissions.Count > 0;
            // Holds true when the maps are not equal. If a non-null original has entries and the
            // modified map is empty, an empty permission set is still written and HasRelations is
            // false.
            var isModfiedEqualToOriginal = !ValueEquality.AreDictionariesEqual(_originalPermissions, _modifiedPermissions);

            if ((_originalPermissions != null || _modifiedPermissions.Count != 0) && isModfiedEqualToOriginal)
            {
                var tempVersionResult = CreateTempVersion();

                if (tempVersionResult.Failure)
                {
                    _commitManager.Rollback();
                    return Result.Fail(false, tempVersionResult.Error);
                }

                // Set only after a successful write, so a failed write leaves the flag as it was.
                _commitInfo.HasTempVersions = true;
                _commitManager.AddRollback(_commitInfo.TableName, () => RemoveTempVersion(tempVersionResult.Value));
                return Result.Ok(true);
            }
            return Result.Ok(false);
        }

        #region Private Methods

        private Result<TargetGroupOUPermission> CreateTempVersion()
        {
            return _dataAccess.CreateOUPermissionsTempVersion(new TargetGroupOUPermission()
            {
                TargetGroupVersioningId = _targetGroupVersioningId,
                Permissions = _modifiedPermissions
            });
        }

        /// <summary>
        /// Removes by the versioning id and version of the record the data layer returned, not by
        /// this entity's fields.
        /// </summary>
        private bool RemoveTempVersion(TargetGroupOUPermission targetGroupOUPermission)
        {
            return _dataAccess.RemoveOUPermissionsTempVersion(targetGroupOUPermission.TargetGroupVersioningId, targetGroupOUPermission.Version);
        }

        #endregion
    }
}
