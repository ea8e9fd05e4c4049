/*
 * Stages a qualification's target group ids as one temporary version when the modified list
 * differs from the original. SaveVersionIfModified validates the qualification id, refreshes
 * HasRelations, compares the lists and calls CreateVersion on a difference. CreateVersion writes
 * the whole modified list through IQualificationData. A successful write registers a rollback
 * removing that version; a failed one calls the commit manager's Rollback. The result value is
 * true only when a version was written.
 */
using System;
using System.Collections.Generic;

using WELRODOR.Utils;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Constants.Database;
using Veldabex.BizObjects.DataAccess;

namespace Veldabex.BizObjects.Versioning.Qualifications
{
    public class QualificationTargetGroupsVersionEntity : IVersionEntity
    {
        #region Private Fields
        private readonly IQualificationData _dataAccess;
        private readonly VersionCommitManager _commitManager;
        private Guid _qualificationId;
        private readonly List<int> _originalTargetGroups;
        private readonly List<int> _modifiedTargetGroups;
        private readonly VersionCommitInfo _commitInfo;

        #endregion

        public QualificationTargetGroupsVersionEntity(
          IQualificationData dataAccess,
          VersionCommitManager commitManager,
          Guid qualificationId,
          List<int> originalTargetGroups,
          List<int> modifiedTargetGroups)
        {
            _dataAccess = dataAccess;
            _commitManager = commitManager;
            _qualificationId = qualificationId;
            _originalTargetGroups = originalTargetGroups;
            _modifiedTargetGroups = modifiedTargetGroups;
            // Count is read here, so modifiedTargetGroups must be non-null; HasRelations starts as
            // whether any group is assigned.
            _commitInfo = new VersionCommitInfo(TableConstants.QualificationTargetGroups, "qualification_id", true, modifiedTargetGroups.Count > 0);
        }

        #region Properties

        public VersionCommitInfo CommitInfo
        {
            get
            {
                return _commitInfo;
            }
        }
        #endregion

        public Result<bool> SaveVersionIfModified()
        {

            if (_qualificationId == Guid.Empty)
            {
                throw new Exception("qualification ID  must have a valid Id");
            }
            if (_modifiedTargetGroups == null)
            {
                throw new Exception("Modified assigned items cannot be null");
            }
            _commitInfo.HasRelations = _modifiedTargetGroups.Count > 0;
            // Holds true when the lists differ, despite the name.
            var areListsEqual = !ValueEquality.AreListsEqual(_originalTargetGroups, _modifiedTargetGroups);

            var isSaved = false;

            // For example, original [1, 2] and modified [2] differ, so [2] is written as one
            // record with HasRelations true. A null original with modified [] stages nothing.
            if ((_originalTargetGroups != null || _modifiedTargetGroups.Count != 0) && areListsEqual)
            {
                var versionResult = CreateVersion();

                if (versionResult.Failure)
                {
                    return Result.Fail(false, "Failed to save edu offer version");
                }

                isSaved = true;
            }

            return Result.Ok(isSaved);
        }

        /// <summary>
        /// The whole list goes into one record, so one rollback entry undoes it.
        /// </summary>
        private Result<QualificationTargetGroups> CreateVersion()
        {
            var createVersionResult = _dataAccess.CreateTargetGroupsTempVersion(new QualificationTargetGroups()
            {
                QualificationId = _qualificationId,
                TargetGroups = _modifiedTargetGroups
            });

            if (createVersionResult.Failure)
            {
                _commitManager.Rollback();
            }
            else
            {
                _commitInfo.HasTempVersions = true;
                _commitManager.AddRollback(_commitInfo.TableName,
                  () => _dataAccess.RemoveTargetGroupsTempVersion(_qualificationId, createVersionResult.Value.Version));
            }

            return createVersionResult;
        }
    }
}
