/*
 * Decides whether an edu offer needs a new temporary version and writes it when it does.
 * SaveVersionIfModified maps the modified model, and the original when there is one, to EduOffer
 * DTOs and compares them with the data comparer. A temp version is written when they differ, when
 * there is no original, or when the modified model reports a mandatory change by config. A
 * successful write registers an undo step with the shared VersionCommitManager; a failed write
 * calls its Rollback. CommitInfo names the edu offers table and its id column for the
 * coordinator's commit.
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

namespace Veldabex.BizObjects.Versioning.EduOffers
{
    public class EduOfferVersionEntity : IVersionEntity
    {
        private readonly IEduOfferData _dataAccess;
        private readonly VersionCommitManager _commitManager;
        private readonly EduOfferModel _originalModel;
        private readonly EduOfferModel _modifiedModel;
        private readonly Guid _mandatorId;
        private readonly VersionCommitInfo _commitInfo;

        public VersionCommitInfo CommitInfo => _commitInfo;

        public EduOfferVersionEntity(IEduOfferData dataAccess, VersionCommitManager commitManager, EduOfferModel originalModel, EduOfferModel modifiedModel, Guid mandatorId)
        {
            _dataAccess = dataAccess;
            _commitManager = commitManager;
            _originalModel = originalModel;
            _modifiedModel = modifiedModel;
            _mandatorId = mandatorId;

            // Built once per entity. The coordinator hands it to CommitVersion whether or not this
            // entity wrote a version.
            _commitInfo = new VersionCommitInfo(TableConstants.EduOffers, "id");
        }

        /// <summary>
        /// Returns true when a version was written and false when nothing changed. An invalid id or
        /// a failed mapping throws instead of returning a failed result.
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
                throw new Exception("Failed to map modified edu offer model.");
            }

            var mappedModified = modifiedMapResult.Value;
            EduOffer mappedOriginal = null;

            if (originalModelExists)
            {
                var originalMapResult = MapOriginalModelToDto();
                if (originalMapResult.Failure)
                {
                    throw new Exception("Failed to map original model.");
                }

                mappedOriginal = originalMapResult.Value;
            }

            // The comparer also runs when there is no original, with a null first argument. Its
            // answer does not matter then, because the missing original alone forces a version.
            bool objectsAreNotEqual = !IsModfiedEqualToOriginal(mappedModified, mappedOriginal);
            // IsMandatoryChangedByConfig forces a version even when the mapped data compare equal.
            if (!originalModelExists || objectsAreNotEqual || _modifiedModel.IsMandatoryChangedByConfig)
            {
                var createVersionResult = CreateVersion(mappedModified);

                if (createVersionResult.Failure)
                {
                    return Result.Fail(false, $"Failed to save edu offer version. {createVersionResult.Error}");
                }

                return Result.Ok(true);
            }

            return Result.Ok(false);
        }

        private Result<EduOffer> CreateVersion(EduOffer mappedModified)
        {
            // A failed write triggers Rollback on the manager shared with the other entities of
            // the same save, then returns the failure to the caller.
            var createVersionResult = _dataAccess.CreateTempVersion(mappedModified);

            if (createVersionResult.Failure)
            {
                _commitManager.Rollback();
            }
            else
            {
                // The closure captures the returned id and version, so the undo step removes
                // exactly this temp version under the edu offers table name.
                _commitManager.AddRollback(_commitInfo.TableName,
                    () => _dataAccess.RemoveTempVersion(createVersionResult.Value.Id, createVersionResult.Value.Version));
            }

            return createVersionResult;
        }

        private Result<EduOffer> MapOriginalModelToDto()
        {
            return EduOfferMapper.MapViewToDto(_originalModel);
        }

        private Result<EduOffer> MapModifiedModelToDto()
        {
            return EduOfferMapper.MapViewToDto(_modifiedModel);
        }

        private static bool IsModfiedEqualToOriginal(EduOffer mappedModified, EduOffer mappedOriginal)
        {
            // Argument order is original, then modified; with a new record the first argument is
            // null.
            return EduOfferComparer.DataComparer.Equals(mappedOriginal, mappedModified);
        }
    }
}
