/*
 * Decides whether an external item needs a new temporary version and writes it when it does.
 * SaveVersionIfModified maps the modified model, and the original when present, to ExternalItem
 * DTOs. A version is written when there is no original or when the data comparer finds a
 * difference. A successful write registers an undo step with the shared VersionCommitManager, and
 * a failed write calls its Rollback. CommitInfo names the external items table and its id column
 * for the coordinator's commit.
 */
using System;
using Veldabex.BizObjects.Comparers;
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
    public class ExternalItemVersionEntity : IVersionEntity
    {
        private readonly IExternalItemData _dataAccess;
        private readonly VersionCommitManager _commitManager;
        private readonly ExternalItemModel _originalModel;
        private readonly ExternalItemModel _modifiedModel;
        private readonly Guid _mandatorId;
        private readonly VersionCommitInfo _commitInfo;

        public VersionCommitInfo CommitInfo => _commitInfo;

        public ExternalItemVersionEntity(IExternalItemData dataAccess, VersionCommitManager commitManager, ExternalItemModel originalModel, ExternalItemModel modifiedModel, Guid mandatorId)
        {
            _dataAccess = dataAccess;
            _commitManager = commitManager;
            _originalModel = originalModel;
            _modifiedModel = modifiedModel;
            _mandatorId = mandatorId;

            _commitInfo = new VersionCommitInfo(TableConstants.ExternalItems, "id");
        }

        /// <summary>
        /// True means a version was written. An invalid id, or a failed mapping of the modified
        /// model, throws. A failed mapping of the original returns a failed result, which the
        /// coordinator logs.
        /// </summary>
        public Result<bool> SaveVersionIfModified()
        {
            if (!_modifiedModel.Id.HasValue || _modifiedModel.Id.Value == Guid.Empty)
            {
                throw new Exception("Modified model must have a valid Id");
            }

            var originalModelExists = _originalModel != null;

            var modifiedMapResult = MapModifiedModelToDto();

            if (modifiedMapResult.Failure)
            {
                throw new Exception("Failed to map modified external item model.");
            }

            var mappedModified = modifiedMapResult.Value;
            ExternalItem mappedOriginal = null;

            if (originalModelExists)
            {
                var originalMapResult = MapOriginalModelToDto();
                if (originalMapResult.Failure)
                {
                    // Returning here writes no version and registers no undo step for this table.
                    return Result.Fail(false, $"Failed to map original model. {originalMapResult.Error}");
                }

                mappedOriginal = originalMapResult.Value;
            }

            // The || short-circuits, so the comparer never sees a null original; a new record
            // always gets a version.
            if (!originalModelExists || !IsModfiedEqualToOriginal(mappedModified, mappedOriginal))
            {
                var createVersionResult = CreateVersion(mappedModified);

                if (createVersionResult.Failure)
                {
                    return Result.Fail(false, $"Failed to save external item version. {createVersionResult.Error}");
                }

                return Result.Ok(true);
            }

            return Result.Ok(false);
        }

        private Result<ExternalItem> CreateVersion(ExternalItem mappedModified)
        {
            // A failed write triggers Rollback on the manager shared with the other entities of
            // the save, and the failure is passed up.
            var createVersionResult = _dataAccess.CreateTempVersion(mappedModified);

            if (createVersionResult.Failure)
            {
                _commitManager.Rollback();
            }
            else
            {
                // The closure captures the id and version of the written row, so the undo step
                // removes exactly this temp version under the external items table name.
                _commitManager.AddRollback(_commitInfo.TableName,
                    () => _dataAccess.RemoveTempVersion(createVersionResult.Value.Id, createVersionResult.Value.Version));
            }

            return createVersionResult;
        }

        private Result<ExternalItem> MapOriginalModelToDto()
        {
            return ExternalItemMapper.MapViewToDto(_originalModel);
        }

        private Result<ExternalItem> MapModifiedModelToDto()
        {
            return ExternalItemMapper.MapViewToDto(_modifiedModel);
        }

        private static bool IsModfiedEqualToOriginal(ExternalItem mappedModified, ExternalItem mappedOriginal)
        {
            // Argument order is original, then modified; this is only reached with a non-null
            // original.
            return ExternalItemComparer.DataComparer.Equals(mappedOriginal, mappedModified);
        }
    }
}
