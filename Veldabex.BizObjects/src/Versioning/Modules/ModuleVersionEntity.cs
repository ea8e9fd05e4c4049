/*
 * Decides whether a module needs a new temporary version and writes it when it does. Both the
 * modified and the original model are mapped to Module DTOs with the same mandator id and
 * status-count flag. When there is no original or the data comparer finds a difference, a temp
 * version is written through the module data access. A successful write registers an undo step
 * with the shared VersionCommitManager, and a failed write calls its Rollback. CommitInfo names
 * the modules table and its id column for the coordinator.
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

namespace Veldabex.BizObjects.Versioning.Modules
{
    public class ModuleVersionEntity : IVersionEntity
    {
        private readonly IModuleData _dataAccess;
        private readonly VersionCommitManager _commitManager;
        private readonly ModuleModel _originalModel;
        private readonly ModuleModel _modifiedModel;
        private readonly Guid _mandatorId;
        private readonly bool _countAllTrainingTitlesForStatus;
        private readonly VersionCommitInfo _commitInfo;

        public VersionCommitInfo CommitInfo => _commitInfo;

        /// <summary>
        /// mandatorId and countAllTrainingTitlesForStatus are only used as mapping inputs for both
        /// models.
        /// </summary>
        public ModuleVersionEntity(IModuleData dataAccess, VersionCommitManager commitManager, ModuleModel originalModel,
            ModuleModel modifiedModel, Guid mandatorId, bool countAllTrainingTitlesForStatus)
        {
            _dataAccess = dataAccess;
            _commitManager = commitManager;
            _originalModel = originalModel;
            _modifiedModel = modifiedModel;
            _mandatorId = mandatorId;
            _countAllTrainingTitlesForStatus = countAllTrainingTitlesForStatus;
            _commitInfo = new VersionCommitInfo(TableConstants.Modules, "id");
        }

        /// <summary>
        /// True means a version was written. An invalid id, or a failure to map either model,
        /// throws instead of returning a failed result.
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
                throw new Exception("Failed to map module model.");
            }

            var mappedModified = modifiedMapResult.Value;
            Module mappedOriginal = null;

            if (originalModelExists)
            {
                var originalMapResult = MapOriginalModelToDto();
                if (originalMapResult.Failure)
                {
                    throw new Exception("Failed to map original model.");
                }

                mappedOriginal = originalMapResult.Value;
            }

            // Evaluated even without an original, passing null to the comparer. The outcome is
            // then fixed by the missing original, not by this value.
            bool objectsNotEqual = !IsModfiedEqualToOriginal(mappedModified, mappedOriginal);

            if (!originalModelExists || objectsNotEqual)
            {
                var createVersionResult = CreateVersion(mappedModified);

                // A failed write returns here, so a false flag never follows a failed write.
                if (createVersionResult.Failure)
                {
                    return Result.Fail(false, $"Failed to save module version. {createVersionResult.Error}");
                }
            }

            // Repeats the condition above, so true here always means a version was written
            // successfully.
            return Result.Ok(!originalModelExists || objectsNotEqual);
        }

        private Result<Module> CreateVersion(Module mappedModified)
        {
            // On failure the manager shared across this save is told to roll back, and the failure
            // is passed up.
            var createVersionResult = _dataAccess.CreateTempVersion(mappedModified);

            if (createVersionResult.Failure)
            {
                _commitManager.Rollback();
            }
            else
            {
                // The closure captures the written id and version, so the undo step removes
                // exactly this temp version under the modules table name.
                _commitManager.AddRollback(_commitInfo.TableName,
                    () => _dataAccess.RemoveTempVersion(createVersionResult.Value.Id, createVersionResult.Value.Version));
            }

            return createVersionResult;
        }

        private Result<Module> MapOriginalModelToDto()
        {
            // Both models go through the same mapper arguments, so any difference the comparer
            // finds comes from the models themselves.
            return ModuleMapper.MapViewToDto(_originalModel, _mandatorId, _countAllTrainingTitlesForStatus);
        }

        private Result<Module> MapModifiedModelToDto()
        {
            return ModuleMapper.MapViewToDto(_modifiedModel, _mandatorId, _countAllTrainingTitlesForStatus);
        }
        
        private static bool IsModfiedEqualToOriginal(Module mappedModified, Module mappedOriginal)
        {
            // Argument order is original, then modified; with a new record the first argument is
            // null.
            return ModuleComparer.DataComparer.Equals(mappedOriginal, mappedModified);
        }
    }
}
