/*
 * Saves one edu offer edit as a versioned set of rows across the item, edu offer and
 * organisation-unit permission tables. SaveVersion builds one version entity per table, all
 * sharing the same VersionCommitManager, runs them in order and stops at the first failed result.
 * When at least one entity wrote a temp version, the collected commit infos go to CommitVersion
 * for the modified model's id. Otherwise nothing is committed and false is returned.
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

namespace Veldabex.BizObjects.Versioning.EduOffers
{
    public class EduOffersVersioningCoordinator : IVersioningCoordinator<EduOfferModel>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(EduOffersVersioningCoordinator));

        private readonly IEduOfferData _eduOfferDal;
        private readonly IItemData _itemDal;
        private readonly IItemOUPermissionsData _itemOuPermissionsDal;
        private readonly VersionCommitManager _commitManager;

        /// <summary>
        /// Holds the commit infos gathered by the current SaveVersion call; each call starts a new
        /// list.
        /// </summary>
        private List<VersionCommitInfo> _commitInfo;
        private List<IVersionEntity> _versionEntities;

        public EduOffersVersioningCoordinator(IEduOfferData externalItemDal,
            IItemData itemDal, IItemOUPermissionsData itemOuPermissionsDal, VersionCommitManager commitManager)
            {
            _eduOfferDal = externalItemDal;
            _itemDal = itemDal;
            _itemOuPermissionsDal = itemOuPermissionsDal;
            _commitManager = commitManager;
            _commitInfo = new List<VersionCommitInfo>();
        }

        public Result<bool> SaveVersion(EduOfferModel originalModel, EduOfferModel modifiedModel, Guid mandatorId, int currentUserId, bool countAllTrainingTitlesForStatus = false)
        {
            // Returns a failed result rather than throwing, so a missing id never reaches the
            // entities, whose own check throws.
            if (!modifiedModel.Id.HasValue || modifiedModel.Id.Value == Guid.Empty)
            {
                return Result.Fail(false, "modifiedModel must have a valid Id");
            }

            bool hasChanged = false;

            _commitInfo = new List<VersionCommitInfo>();

            var versionEntities = new List<IVersionEntity>();

            versionEntities.Add(new ItemVersionEntity(_itemDal, _commitManager, originalModel, modifiedModel, mandatorId, currentUserId));

            versionEntities.Add(new EduOfferVersionEntity(_eduOfferDal, _commitManager, originalModel, modifiedModel, mandatorId));

            // A null original (a new record) passes null as the original permissions. The modified
            // model's Authorization is dereferenced without a check.
            versionEntities.Add(new ItemOUPermissionsVersionEntity(_itemOuPermissionsDal, _commitManager, modifiedModel.Id.Value, originalModel?.Authorization.OrganisationUnitsPermissions, modifiedModel.Authorization.OrganisationUnitsPermissions));

            // Entities run in list order: item, edu offer, permissions. An exception thrown by an
            // entity is not caught here.
            foreach (var entity in versionEntities)
            {
                var saveResult = entity.SaveVersionIfModified();

                if (saveResult.Failure)
                {
                    Log.Error(saveResult.Error);
                    // The detailed error goes only to the log; the caller learns just the table
                    // name.
                    return Result.Fail(false, $"Failed to save {entity.CommitInfo.TableName} version");
                }

                // OR keeps true once any entity wrote a version; for example false, true, false
                // gives true.
                hasChanged |= saveResult.Value;
                // Added for unchanged entities too, so a commit lists all three tables.
                _commitInfo.Add(entity.CommitInfo);
            }

            if (hasChanged)
            {
                var commitResult = _commitManager.CommitVersion(modifiedModel.Id.Value, _commitInfo);

                if (commitResult.Failure)
                {
                    return Result.Fail(false, commitResult.Error);
                }
            }

            return Result.Ok(hasChanged);
        }
    }
}
