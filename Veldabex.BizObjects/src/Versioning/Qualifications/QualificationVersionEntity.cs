/*
 * Versions one qualification record as a temporary row. Both view models are mapped to DTOs with
 * the same mapper and compared with the qualification data comparer. A temp version is inserted
 * only for a new item or a difference. On success a rollback is registered with the commit manager
 * that other entities share. If the insert fails, every rollback registered so far is run. Invalid
 * ids and mapping failures throw rather than return a failure.
 */
using System;

using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.BizObjects.Mapper.DTO;
using Veldabex.BizObjects.Comparers;
using Veldabex.Core.Constants.Database;

namespace Veldabex.BizObjects.Versioning.Qualifications
{
    /// <summary>
    /// Versions the qualification record; a null original model means a new qualification, always
    /// versioned.
    /// </summary>
    public class QualificationVersionEntity : IVersionEntity
    {

        #region Private Fields

        private readonly IQualificationData _dataAccess;
        private readonly VersionCommitManager _commitManager;
        private readonly QualificationModel _originalModel;
        private readonly QualificationModel _modifiedModel;
        /// <summary>
        /// Exposed through CommitInfo so a coordinator can gather it with the other entities' info
        /// and pass it to CommitVersion after every entity has succeeded.
        /// </summary>
        private readonly VersionCommitInfo _commitInfo;
        #endregion

        #region Properties
        public VersionCommitInfo CommitInfo
        {
            get
            {
                return _commitInfo;
            }
        }

        #endregion

        #region Constructor

        public QualificationVersionEntity(IQualificationData dataAccess,
                                                 VersionCommitManager commitManager,
                                                 QualificationModel originalModel,
                                                 QualificationModel modifiedModel)
        {
            _dataAccess = dataAccess;
            _commitManager = commitManager;
            _originalModel = originalModel;
            _modifiedModel = modifiedModel;
            // Uses the two-argument constructor, so relation and temp-version flags take that
            // constructor's defaults.
            _commitInfo = new VersionCommitInfo(TableConstants.Qualifications, "id");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Order matters: the id is validated first, then the modified model is mapped, and the
        /// original is mapped only when it exists. So a missing original never reaches the mapper.
        /// </summary>
        public Result<bool> SaveVersionIfModified()
        {
            // Throws rather than failing, as it is a programming error.
            if (!_modifiedModel.Id.HasValue || _modifiedModel.Id.Value == Guid.Empty)
            {
                throw new Exception("Modified model must have a valid Id");
            }

            // When this is true, mappedOriginal stays null. The comparison still runs, but its
            // result cannot change the outcome because this flag already forces a version.
            var isVersioningNewItem = _originalModel == null;

            var mappedModifiedModel = MapModifiedModelToDto();

            if (mappedModifiedModel.Failure)
            {
                throw new Exception("Failed to map modified edu offer model.");
            }

            var mappedModified = mappedModifiedModel.Value;
            Veldabex.Core.DTO.Qualification mappedOriginal = null;

            if (!isVersioningNewItem)
            {
                var mappedOriginalModel = MapOriginalModelToDto();

                if (mappedOriginalModel.Failure)
                {
                    // Unlike the target group entity, a failed original mapping throws instead of
                    // returning a failure.
                    throw new Exception("Failed to map original model.");
                }
                mappedOriginal = mappedOriginalModel.Value;
            }


            // Despite the name, true when the mapped records differ.
            var isModfiedEqualToOriginal = !IsModfiedEqualToOriginal(mappedModified, mappedOriginal);

            // Example: original and modified map to equal DTOs, so the comparer returns true, the
            // negated flag is false, and no row is written. Ok(false) is returned.
            if (isVersioningNewItem || isModfiedEqualToOriginal)
            {
                var versionResult = CreateVersion(mappedModified);

                if (versionResult.Failure)
                {
                    return Result.Fail(false, "Failed to save edu offer version");
                }
            }

            // Reports saved on a new item or a difference, matching when a version was written.
            return Result.Ok(isVersioningNewItem || isModfiedEqualToOriginal);
        }

        #endregion

        #region Private Methods

        private Result<Veldabex.Core.DTO.Qualification> CreateVersion(
          Veldabex.Core.DTO.Qualification mappedModified
        )
        {
            // No rollback is registered for a failed insert.
            var createVersionResult = _dataAccess.CreateTempVersion(mappedModified);

            if (createVersionResult.Failure)
            {
                // Undoes temp rows already inserted through the same commit manager, such as ones
                // from entities that ran earlier in a coordinator's list.
                _commitManager.Rollback();
            }
            else
            {
                // The rollback removes the temp version by id and the version number returned from
                // the insert.
                _commitManager.AddRollback(_commitInfo.TableName, () => _dataAccess.RemoveTempVersion(createVersionResult.Value.Id, createVersionResult.Value.Version));
            }

            // The insert result is passed back unchanged; SaveVersionIfModified only reads its
            // Failure flag.
            return createVersionResult;
        }

        private Result<Veldabex.Core.DTO.Qualification> MapOriginalModelToDto()
        {
            // Original and modified go through the same mapping, so any difference seen by the
            // comparer comes from the model data itself.
            return QualificationMapper.MapViewToDto(_originalModel);
        }

        private Result<Veldabex.Core.DTO.Qualification> MapModifiedModelToDto()
        {
            return QualificationMapper.MapViewToDto(_modifiedModel);
        }

        private static bool IsModfiedEqualToOriginal(Veldabex.Core.DTO.Qualification mappedModified, Veldabex.Core.DTO.Qualification mappedOriginal)
        {
            // Only the fields this comparer checks decide whether a new version is written.
            return QualificationComparer.DataComparer.Equals(mappedOriginal, mappedModified);
        }

        #endregion
    }
}
