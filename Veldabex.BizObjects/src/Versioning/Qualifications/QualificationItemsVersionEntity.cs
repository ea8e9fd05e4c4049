/*
 * Stages a qualification's assigned item ids as one temporary version when the modified id list
 * differs from the original. SaveVersionIfModified checks the qualification id, compares the lists
 * and calls CreateVersion on a difference. CreateVersion writes the whole modified list as a
 * single QualificationItems record through IQualificationData. On success it registers a rollback
 * that removes that version by qualification id and returned version; on failure it calls the
 * commit manager's Rollback.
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
    public class QualificationItemsVersionEntity : IVersionEntity
    {
        #region Private Fields
        private readonly IQualificationData _dataAccess;
        private readonly VersionCommitManager _commitManager;
        private Guid _qualificationId;
        private readonly List<Guid> _originaAssignedItems;
        private readonly List<Guid> _modifiedAssignedItems;
        private readonly VersionCommitInfo _commitInfo;

        #endregion

        public QualificationItemsVersionEntity(
          IQualificationData dataAccess,
          VersionCommitManager commitManager,
          Guid qualificationId,
          List<Guid> originaAssignedItems,
          List<Guid> modifiedAssignedItems)
        {
            _dataAccess = dataAccess;
            _commitManager = commitManager;
            _qualificationId = qualificationId;
            _originaAssignedItems = originaAssignedItems;
            _modifiedAssignedItems = modifiedAssignedItems;
            // The constructor reads Count, so modifiedAssignedItems must be non-null; HasRelations
            // starts as whether any item is assigned.
            _commitInfo = new VersionCommitInfo(TableConstants.QualificationItems, "qualification_id", true, modifiedAssignedItems.Count > 0);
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
            if (_modifiedAssignedItems == null)
            {
                throw new Exception("Modified assigned items cannot be null");
            }
            _commitInfo.HasRelations = _modifiedAssignedItems.Count > 0;
            // Holds true when the two lists are not equal.
            var isModfiedEqualToOriginal = !ValueEquality.AreListsEqual(_originaAssignedItems, _modifiedAssignedItems);

            var isSaved = false;

            // A null original with an empty modified list counts as no change, so nothing is
            // staged and the result value is false.
            if ((_originaAssignedItems != null || _modifiedAssignedItems.Count != 0) && isModfiedEqualToOriginal)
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
        /// Returns the data layer's result unchanged so SaveVersionIfModified only checks Failure.
        /// The rollback lambda keeps that result and reads its Version only when run.
        /// </summary>
        private Result<QualificationItems> CreateVersion()
        {
            var createVersionResult = _dataAccess.CreateAssignedItemsTempVersion(new QualificationItems()
            {
                QualificationId = _qualificationId,
                AssignedItems = _modifiedAssignedItems
            });

            if (createVersionResult.Failure)
            {
                _commitManager.Rollback();
            }
            else
            {
                _commitInfo.HasTempVersions = true;
                _commitManager.AddRollback(_commitInfo.TableName,
                  () => _dataAccess.RemoveAssignedItemsTempVersion(_qualificationId, createVersionResult.Value.Version));
            }

            return createVersionResult;
        }
    }


}
