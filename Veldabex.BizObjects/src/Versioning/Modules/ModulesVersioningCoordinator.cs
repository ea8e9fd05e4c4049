/*
 * Saves one module edit as a versioned set of rows across five tables. These are the item, the
 * module, its assigned items, its recertification excluded target groups and its organisation-unit
 * permissions. SaveVersion builds one version entity per table, all sharing one
 * VersionCommitManager, and hands the list to SaveVersionEntitiesAndCommitVersion. That method
 * runs the entities in order, stops at the first failure and commits only when at least one entity
 * wrote a temp version. The result value tells whether anything changed.
 */
using System;
using System.Collections.Generic;
using log4net;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Mapper.DTO;
using Veldabex.Core;
using Veldabex.Core.Constants.Database;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.Web.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.Versioning.Modules
{
    public class ModulesVersioningCoordinator : IVersioningCoordinator<ModuleModel>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ModulesVersioningCoordinator));

        private readonly IModuleData _moduleDal;
        private readonly IItemData _itemDal;
        private readonly IItemOUPermissionsData _itemOuPermissionsDal;
        private readonly IRecertificationExcludedTargetGroupsData _recertificationExcludedTargetGroupsDal;
        private readonly VersionCommitManager _commitManager;

        private List<VersionCommitInfo> _commitInfo;
        private List<IVersionEntity> _versionEntities;

        public ModulesVersioningCoordinator(IModuleData moduleDal, IItemData itemDal, IItemOUPermissionsData itemOuPermissionsDal, IRecertificationExcludedTargetGroupsData recertificationExcludedTargetGroupsDal, VersionCommitManager commitManager)
        {
            _moduleDal = moduleDal;
            _itemDal = itemDal;
            _itemOuPermissionsDal = itemOuPermissionsDal;
            _recertificationExcludedTargetGroupsDal = recertificationExcludedTargetGroupsDal;
            _commitManager = commitManager;

            _commitInfo = new List<VersionCommitInfo>();
        }

        /// <summary>
        /// Here countAllTrainingTitlesForStatus has no default and is used only by the module
        /// entity's mapping.
        /// </summary>
        public Result<bool> SaveVersion(ModuleModel originalModel, ModuleModel modifiedModel, Guid currentMandatorId, int currentUserId, bool countAllTrainingTitlesForStatus)
        {
            // A missing or empty id becomes a failed result before any entity is built.
            if (!modifiedModel.Id.HasValue || modifiedModel.Id.Value == Guid.Empty)
            {
                return Result.Fail(false, "modifiedModel must have a valid Id");
            }

            // List order is run order: item first, permissions last. A null original passes null
            // for each original collection, so every entity treats its part as new.
            var versionEntities = new List<IVersionEntity>
            {
                new ItemVersionEntity(_itemDal, _commitManager, originalModel, modifiedModel, currentMandatorId, currentUserId),
                new ModuleVersionEntity(_moduleDal, _commitManager, originalModel, modifiedModel, currentMandatorId, countAllTrainingTitlesForStatus),
                new ModuleItemsVersionEntity(_moduleDal, _commitManager, modifiedModel.Id.Value, originalModel?.ItemsAssigned, modifiedModel.ItemsAssigned),
                new RecertificationExcludedTargetGroupsVersionEntity(_recertificationExcludedTargetGroupsDal, _commitManager, modifiedModel.Id.Value, originalModel?.RecertificationExcludedTargetGroups, modifiedModel.RecertificationExcludedTargetGroups),
                new ItemOUPermissionsVersionEntity(_itemOuPermissionsDal, _commitManager, modifiedModel.Id.Value, originalModel?.Authorization.OrganisationUnitsPermissions, modifiedModel.Authorization.OrganisationUnitsPermissions)
            };

            // The modified model's id is the id of the committed version.
            return SaveVersionEntitiesAndCommitVersion(modifiedModel.Id.Value, versionEntities);
        }

        private Result<bool> SaveVersionEntitiesAndCommitVersion(Guid modelId, List<IVersionEntity> versionEntities)
        {
            // Clears the instance-wide list first, so only this call's entries reach
            // CommitVersion.
            _commitInfo.Clear();
            bool hasChanged = false;

            foreach (var entity in versionEntities)
            {
                // Exceptions thrown by an entity, such as a failed mapping, are not caught and
                // leave this method.
                var saveResult = entity.SaveVersionIfModified();

                if (saveResult.Failure)
                {
                    Log.Error(saveResult.Error);
                    // The detailed error goes only to the log; the caller gets the table name.
                    return Result.Fail(false, $"Failed to save {entity.CommitInfo.TableName} version");
                }

                // Added for every successful entity, changed or not, so a commit lists all five
                // tables.
                _commitInfo.Add(entity.CommitInfo);
                // Once any entity reports true the flag stays true; for example false, true,
                // false, false, false gives true.
                hasChanged |= saveResult.Value;
            }

            if (hasChanged)
            {
                // Only reached when something changed; a failed commit returns its error to the
                // caller.
                var commitResult = _commitManager.CommitVersion(modelId, _commitInfo);
                if (commitResult.Failure)
                {
                    if (!commitResult.Success)
                    {
                        return Result.Fail(false, commitResult.Error);
                    }

                    return Result.Ok(hasChanged);
                }
            }

            // With no changes no commit is attempted and false is returned.
            return Result.Ok(hasChanged);
        }
    }
}
