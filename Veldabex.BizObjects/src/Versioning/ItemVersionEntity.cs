/*
 * Versions the core item record shared by documents and links. The modified item model is mapped
 * to an item DTO with the mandator id, and so is the original when it has an Id; the two are
 * compared with the item data comparer. When something changed, or the original is missing, a
 * temporary version is written under the current user's id. Besides the usual rollback step, it
 * can queue post-commit actions on the shared commit manager that reset requalification or clear
 * calendar-yearly notification dates when the certification settings change in particular ways.
 */
using Veldabex.Web.Model.AdminTool.ContentManagement;
using Veldabex.BizObjects.Comparers;
using Veldabex.Core;
using System;

using log4net;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core.DTO;
using Veldabex.BizObjects.Mapper.DTO;

namespace Veldabex.BizObjects.Versioning
{
    public class ItemVersionEntity : IVersionEntity
    {
        private readonly IItemData _dataAccess;
        private readonly VersionCommitManager _commitManager;
        private readonly ItemModel _originalModel;
        private readonly ItemModel _modifiedModel;
        private readonly Guid _mandatorId;
        private readonly int _currentUserId;
        private VersionCommitInfo _commitInfo;

        public VersionCommitInfo CommitInfo => _commitInfo;

        public ItemVersionEntity(IItemData dataAccess, VersionCommitManager commitManager, ItemModel originalModel, ItemModel modifiedModel, Guid mandatorId, int userId)
        {
            _dataAccess = dataAccess;
            _commitManager = commitManager;
            _originalModel = originalModel;
            _modifiedModel = modifiedModel;
            _mandatorId = mandatorId;
            _currentUserId = userId;
            _commitInfo = new VersionCommitInfo("tblItems", "id", false, false, false);
        }

        public Result<bool> SaveVersionIfModified()
        {
            if (!_modifiedModel.Id.HasValue || _modifiedModel.Id.Value == Guid.Empty) throw new Exception("modifiedModel must have a valid Id");
            // An original that is null or has no Id is treated as new. It is not mapped, a version
            // is always written, and no post-commit actions are queued.
            var originalModelIsEmpty = _originalModel is null || !_originalModel.Id.HasValue;
            var modifiedItemResult = ItemMapper.MapViewToDto(_modifiedModel, _mandatorId);

            // Mapping failures throw instead of returning a failed result, so they leave the
            // coordinator's loop as exceptions.
            if (modifiedItemResult.Failure) throw new Exception($"Failed to map modified item model. {modifiedItemResult.Error}");

            var item = modifiedItemResult.Value;
            Core.DTO.Item originalItem = null;

            if (!originalModelIsEmpty)
            {
                var originalItemResult = ItemMapper.MapViewToDto(_originalModel, _mandatorId);
                if (originalItemResult.Failure) throw new Exception($"Failed to map original item model. {originalItemResult.Error}");
                originalItem = originalItemResult.Value;
            }

            if (originalModelIsEmpty || !ItemComparer.DataComparer.Equals(originalItem, item))
            {
                if (modifiedItemResult.Failure) return Result.Fail(false, $"Failed to map modified item model. {modifiedItemResult.Error}");
                
                var itemVersionResult = _dataAccess.CreateTempVersion(modifiedItemResult.Value, _currentUserId);
                
                if (itemVersionResult.Failure) 
                {
                    _commitManager.Rollback();
                    return Result.Fail(false, itemVersionResult.Error);
                }
                
                _commitManager.AddRollback(_commitInfo.TableName, () => _dataAccess.RemoveTempVersion(itemVersionResult.Value.Id, itemVersionResult.Value.Version));
                // Requalification is reset after the commit only when an existing item had a
                // requalification period type and the modified item has none.
                if (!originalModelIsEmpty && _originalModel.RequalificationPeriodType.HasValue && !_modifiedModel.RequalificationPeriodType.HasValue) _commitManager.AddPostCommitAction(() => _dataAccess.ResetItemRequalification((Guid)_modifiedModel.Id));
                // Both post-commit checks run only after a temporary version was written. They
                // read the view models directly rather than the mapped DTOs.
                if (!originalModelIsEmpty)
                {
                    bool certificationTypeHasModified = _originalModel.CertificationType != _modifiedModel.CertificationType;
                    bool certificationTypeChangedToNonYearly = false;
                    bool yearlyIntervalHasBeenModified = _originalModel.CertYearlyInterval != _modifiedModel.CertYearlyInterval;
                    bool currentCertificationTypeIsYearly = _modifiedModel.CertificationType == Core.Enums.CertificationType.CalendarYearlyPeriodic || _modifiedModel.CertificationType == Core.Enums.CertificationType.CalendarYearlyFix;
                    bool originalCertificationTypeIsYearly = _originalModel.CertificationType == Core.Enums.CertificationType.TargetGroupDependendBasedOnCreationDate || _originalModel.CertificationType == Core.Enums.CertificationType.TargetGroupDependendBasedOnTargetGroupDefinition;
                    bool modifiedCertificationTypeIsNonYearly = _modifiedModel.CertificationType == Core.Enums.CertificationType.TargetGroupDependendBasedOnCreationDate || _modifiedModel.CertificationType == Core.Enums.CertificationType.TargetGroupDependendBasedOnTargetGroupDefinition;
                    // The clear is queued in two cases: the type moves from a TargetGroupDependend
                    // type to CalendarYearlyPeriodic or CalendarYearlyFix, or both types are
                    // TargetGroupDependend types and CertYearlyInterval changed. Example: an
                    // original of TargetGroupDependendBasedOnCreationDate and a modified type of
                    // CalendarYearlyFix give a changed type, a yearly current type and a matching
                    // original type, so the first clause is true.
                    if ((certificationTypeHasModified & currentCertificationTypeIsYearly & originalCertificationTypeIsYearly) | (modifiedCertificationTypeIsNonYearly & originalCertificationTypeIsYearly & yearlyIntervalHasBeenModified)) 
                    {
                        _commitManager.AddPostCommitAction(() => _dataAccess.ClearCalendarYearlyNotificationDates((Guid)_modifiedModel.Id));
                    }
                }

                return Result.Ok(true);    
            } 
            
            return Result.Ok(false);  
        }
    }
}
