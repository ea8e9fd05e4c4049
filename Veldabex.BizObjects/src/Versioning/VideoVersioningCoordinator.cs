/*
 * Saves one video edit as a versioned change across four tables: the item, the video record,
 * excluded recertification target groups and organisation unit permissions. Each table is handled
 * by an IVersionEntity, all sharing one VersionCommitManager, and they run in list order. Each
 * entity shown writes a temporary version only when its data changed. When any entity reports a
 * change, all collected commit infos are committed together in one CommitVersion call.
 */
using System;
using System.Collections.Generic;
using log4net;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Web.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.Versioning;

public class VideoVersioningCoordinator : IVersioningCoordinator<VideoModel>
{
	private readonly IVideoData _videoDal;

	private readonly IItemData _itemDal;

	private readonly IRecertificationExcludedTargetGroupsData _recertificationExcludedTargetGroupsDal;

	private readonly IItemOUPermissionsData _itemOuPermissionsDal;

	private readonly VersionCommitManager _commitManager;

	/// <summary>
	/// Cleared and refilled on each SaveVersion call with the commit info of every entity that ran.
	/// </summary>
	private List<VersionCommitInfo> _commitInfo;

	private List<IVersionEntity> _versionEntities;

	private static readonly ILog Log = LogManager.GetLogger(typeof(VideoVersioningCoordinator));

	public VideoVersioningCoordinator(IVideoData videoDal, IItemData itemDal, IRecertificationExcludedTargetGroupsData recertificationExcludedTargetGroupsDal, IItemOUPermissionsData itemOuPermissionsDal, VersionCommitManager commitManager)
	{
		_videoDal = videoDal;
		_itemDal = itemDal;
		_recertificationExcludedTargetGroupsDal = recertificationExcludedTargetGroupsDal;
		_itemOuPermissionsDal = itemOuPermissionsDal;
		_commitManager = commitManager;
		_commitInfo = new List<VersionCommitInfo>();
	}

	public Veldabex.Core.Result<bool> SaveVersion(VideoModel originalModel, VideoModel modifiedModel, Guid mandatorId, int currentUserId, bool countAllTrainingTitlesForStatus = false)
	{
		if (!modifiedModel.Id.HasValue || modifiedModel.Id.Value == Guid.Empty)
		{
			return Veldabex.Core.Result.Fail(value: false, "modifiedModel must have a valid Id");
		}
		List<IVersionEntity> list = new List<IVersionEntity>
		{
			new ItemVersionEntity(_itemDal, _commitManager, originalModel, modifiedModel, mandatorId, currentUserId),
			new VideoVersionEntity(_videoDal, _commitManager, originalModel, modifiedModel, mandatorId)
		};
		// With no original, originalModel?. passes a null list, which the excluded-groups entity
		// treats as having no stored list.
		list.Add(new RecertificationExcludedTargetGroupsVersionEntity(_recertificationExcludedTargetGroupsDal, _commitManager, modifiedModel.Id.Value, originalModel?.RecertificationExcludedTargetGroups, modifiedModel.RecertificationExcludedTargetGroups));
		list.Add(new ItemOUPermissionsVersionEntity(_itemOuPermissionsDal, _commitManager, modifiedModel.Id.Value, originalModel?.Authorization.OrganisationUnitsPermissions, modifiedModel.Authorization.OrganisationUnitsPermissions));
		_commitInfo.Clear();
		bool flag = false;
		foreach (IVersionEntity item in list)
		{
			// Exceptions thrown by an entity, such as mapping failures, are not caught here and
			// skip the commit.
			Veldabex.Core.Result<bool> result = item.SaveVersionIfModified();
			if (result.Failure)
			{
				Log.Error(result.Error);
				// Stops at the first failure; later entities never run. The inner error is only
				// logged, and the caller gets the table name.
				return Veldabex.Core.Result.Fail(value: false, $"Failed to save {item.CommitInfo.TableName} version");
			}
			_commitInfo.Add(item.CommitInfo);
			// Any single change is enough to commit a version that covers all four tables.
			flag |= result.Value;
		}
		if (flag)
		{
			// If the commit fails, the manager has already rolled back the registered temporary
			// versions before this result is returned.
			Veldabex.Core.Result result2 = _commitManager.CommitVersion(modifiedModel.Id.Value, _commitInfo);
			if (result2.Failure)
			{
				return Veldabex.Core.Result.Fail(value: false, result2.Error);
			}
		}
		return Veldabex.Core.Result.Ok(flag);
	}
}
