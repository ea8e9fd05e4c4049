/*
 * Saves one versioned edit of a document as a set of per-table temporary versions, and commits
 * them together when any of them changed. SaveVersion builds one version entity per affected table
 * from the original and modified models, runs each in turn and collects their commit info. Every
 * entity shares the same commit manager, which gathers rollback steps as temporary versions are
 * written. The commit is requested only when at least one entity reports a change, and it is keyed
 * by the modified document's Id.
 */
using log4net;
using System;
using System.Collections.Generic;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Mapper.DTO;
using Veldabex.Core;
using Veldabex.Web.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.Versioning
{
    public class DocumentVersioningCoordinator : IVersioningCoordinator<DocumentModel>
    {
        private readonly IDocumentData _documentDal;
        private readonly IItemData _itemDal;
        private readonly IItemContentData _itemContentDal;
        private readonly IRecertificationExcludedTargetGroupsData _recertificationExcludedTargetGroupsDal;
        private readonly IItemOUPermissionsData _itemOuPermissionsData;
        private readonly VersionCommitManager _commitManager;     
        private readonly string _currentDocumentFolder;
        private readonly string _contentTypeFolder;
        private static readonly ILog Log = LogManager.GetLogger(typeof(DocumentVersioningCoordinator));
        private List<IVersionEntity> _versionEntities;
        private List<VersionCommitInfo> _commitInfo;

        public DocumentVersioningCoordinator(IDocumentData documentDal, IItemData itemDal, IItemContentData itemContentDal, IRecertificationExcludedTargetGroupsData recertificationExcludedTargetGroupsDal, IItemOUPermissionsData itemOuPermissionsData, VersionCommitManager commitManager, string currentDocumentFolder, string contentTypeFolder)
        {
            _documentDal = documentDal;
            _itemDal = itemDal;
            _itemContentDal = itemContentDal;
            _recertificationExcludedTargetGroupsDal = recertificationExcludedTargetGroupsDal;
            _itemOuPermissionsData = itemOuPermissionsData;
            _commitManager = commitManager;
            _currentDocumentFolder = currentDocumentFolder;
            _contentTypeFolder = contentTypeFolder;
            _commitInfo = new List<VersionCommitInfo>();
        }

        /// <summary>
        /// Returns Ok(true) after a successful commit and Ok(false) when no table changed. It
        /// returns a failure when the Id is missing, when an entity fails or when the commit fails.
        /// Exceptions thrown by the entities, such as mapping failures, are not caught here and
        /// leave the method.
        /// </summary>
        public Result<bool> SaveVersion(DocumentModel originalModel, DocumentModel modifiedModel, Guid mandatorId, int currentUserId, bool countAllTrainingTitlesForStatus = false)
        {
            if (!modifiedModel.Id.HasValue || modifiedModel.Id.Value == Guid.Empty)
                return Result.Fail(false, "modifiedModel must have a valid Id");

            // The entities run in list order: item, document, item content,
            // recertification-excluded target groups, then OU permissions. All constructors run
            // before any save, so PrepareItemContent is called even if an earlier entity later
            // fails. A null original gives null original collections to the last two entities.
            var versionEntities = new List<IVersionEntity>
            {
                new ItemVersionEntity(_itemDal, _commitManager, originalModel, modifiedModel, mandatorId, currentUserId),
                new DocumentVersionEntity(_documentDal, _commitManager, originalModel, modifiedModel, mandatorId),
                new ItemContentVersionEntity(_itemContentDal, _commitManager, modifiedModel.PrepareItemContent(mandatorId, _contentTypeFolder), _currentDocumentFolder),
                new RecertificationExcludedTargetGroupsVersionEntity(_recertificationExcludedTargetGroupsDal, _commitManager, modifiedModel.Id.Value, originalModel?.RecertificationExcludedTargetGroups, modifiedModel.RecertificationExcludedTargetGroups),
                new ItemOUPermissionsVersionEntity(_itemOuPermissionsData, _commitManager, modifiedModel.Id.Value, originalModel?.Authorization.OrganisationUnitsPermissions, modifiedModel.Authorization.OrganisationUnitsPermissions)
            };

            _commitInfo.Clear();
            var hasChangesToCommit = false;
            foreach (var versionEntity in versionEntities)
            {
                var saveResult = versionEntity.SaveVersionIfModified();
                // The loop stops at the first failed entity. The entities after it are never run,
                // and no commit is made.
                if (saveResult.Failure)
                {
                    Log.Error(saveResult.Error);
                    return Result.Fail(false, $"Failed to save {versionEntity.CommitInfo.TableName} version");
                }
                hasChangesToCommit |= saveResult.Value;
                // Commit info is collected for all parts, changed or not. The list lives on the
                // instance and is cleared at the start of each SaveVersion call.
                _commitInfo.Add(versionEntity.CommitInfo);
            }
            
            // Example: if only the OU permissions changed, the first four entities return false
            // and the last returns true. The commit is then made with all five commit infos.
            if (hasChangesToCommit)
            {
                var commitResult = _commitManager.CommitVersion(modifiedModel.Id.Value, _commitInfo);
                if (commitResult.Failure) return Result.Fail(false, commitResult.Error);
            }

            return Result.Ok(hasChangesToCommit);
        }
    }
}
