/*
 * Versions a qualification by running four version entities in order: the object record, the
 * qualification record, its assigned item ids and its target group ids. Each entity stages temp
 * versions and registers rollbacks on the shared VersionCommitManager. SaveVersion stops at the
 * first failing entity, logs its error and names that entity's table. Otherwise it collects every
 * CommitInfo and, if any entity reported a change, has the commit manager commit the staged
 * versions under the qualification id.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

using Veldabex.Core;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.Versioning.Qualifications
{
    public class QualificationsVersioningCoordinator : IVersioningCoordinator<QualificationModel>
    {
        private readonly IQualificationData _qualificationDal;
        private readonly IObjectData _objectDal;
        private readonly VersionCommitManager _commitManager;
        /// <summary>
        /// Cleared at the start of each SaveVersion call, so it only holds the current call's
        /// entries.
        /// </summary>
        private List<VersionCommitInfo> _commitInfo;
        private List<IVersionEntity> _versionEntities;
        private static readonly ILog Log = LogManager.GetLogger(typeof(QualificationsVersioningCoordinator));

        public QualificationsVersioningCoordinator(
          IQualificationData qualificationDal,
          IObjectData objectDal,
          VersionCommitManager commitManager)
        {
            this._qualificationDal = qualificationDal;
            this._objectDal = objectDal;
            this._commitManager = commitManager;
            this._commitInfo = new List<VersionCommitInfo>();
        }

        // Checks for modifications to qualifications and saves new versions if modified
        public Result<bool> SaveVersion(
          QualificationModel originalModel,
          QualificationModel modifiedModel,
          Guid mandatorId,
          int currentUserId, bool countAllTrainingTitlesForStatus = false)
        {
            // Only the modified model is checked; originalModel may be null, and the list entities
            // then receive a null original.
            if (!modifiedModel.Id.HasValue || modifiedModel.Id.Value == Guid.Empty)
            {
                return Result.Fail(false, "modifiedModel must have a valid Id");
            }

            var versionEntities = new List<IVersionEntity>
      {
        new ObjectVersionEntity(_objectDal, _commitManager, originalModel, modifiedModel, mandatorId,  currentUserId),
        new QualificationVersionEntity(this._qualificationDal, this._commitManager, originalModel, modifiedModel)
      };
            // Only the Guid keys of the assigned pairs are versioned, so changing just the string
            // values is not seen as a change.
            versionEntities.Add((IVersionEntity)new QualificationItemsVersionEntity(_qualificationDal, _commitManager, modifiedModel.Id.Value, originalModel != null ? originalModel.ItemsAssigned.Select<KeyValuePair<Guid, string>, Guid>((Func<KeyValuePair<Guid, string>, Guid>)(pair => pair.Key)).ToList<Guid>() : (List<Guid>)null, modifiedModel.ItemsAssigned.Select<KeyValuePair<Guid, string>, Guid>((Func<KeyValuePair<Guid, string>, Guid>)(pair => pair.Key)).ToList<Guid>()));
            versionEntities.Add((IVersionEntity)new QualificationTargetGroupsVersionEntity(_qualificationDal, _commitManager, modifiedModel.Id.Value, originalModel != null ? originalModel.AssignedTargetGroups : null, modifiedModel.AssignedTargetGroups));
            _commitInfo.Clear();
            bool isModified = false;

            // saveversionifmodified on each version entity
            foreach (IVersionEntity versionEntity in versionEntities)
            {
                Result<bool> result = versionEntity.SaveVersionIfModified();

                // if a commit fails then return the whole coordinator with false.
                // Any versions that were commited will be rolled back because of the rollback set up in the versionEntity
                if (result.Failure)
                {
                    Log.Error((object)result.Error);
                    return Result.Fail(false, string.Format("Failed to save {0} version", (object)versionEntity.CommitInfo.TableName));
                }
                // Every entity's CommitInfo is added, changed or not, so CommitVersion receives
                // all four.
                _commitInfo.Add(versionEntity.CommitInfo);
                // A single changed entity is enough to trigger the commit for all of them.
                isModified |= result.Value;
            }

            // if a versionEntity has been modified then commit temp versions to their tables
            if (isModified)
            {
                Result commitVersionResult = _commitManager.CommitVersion(modifiedModel.Id.Value, _commitInfo);

                if (commitVersionResult.Failure)
                {
                    return Result.Fail(false, commitVersionResult.Error);
                }
            }

            return Result.Ok(isModified);
        }


    }
}
