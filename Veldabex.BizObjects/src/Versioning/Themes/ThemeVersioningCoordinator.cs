/*
 * Saves one theme edit as a versioned change across six tables: the item, the theme record,
 * excluded recertification target groups, organisation unit permissions, the theme structure and
 * the item content. Each table is handled by an IVersionEntity, and all of them share one
 * VersionCommitManager; they run in list order. The entities shown write a temporary version only
 * when their data changed and register how to remove it. If any entity reports a change, the
 * collected commit infos go to CommitVersion in one call, and the manager rolls back registered
 * versions when the commit fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Web.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.Versioning.Themes;

public class ThemeVersioningCoordinator : IVersioningCoordinator<ThemeModel>
{
	private readonly IThemeData _themeDal;

	private readonly IItemData _itemDal;

	private readonly IItemContentData _itemContentDal;

	private readonly IThemeStructureData _themeStructureDal;

	private readonly IRecertificationExcludedTargetGroupsData _recertificationExcludedTargetGroupsDal;

	private readonly IItemOUPermissionsData _itemOuPermissionsDal;

	private readonly VersionCommitManager _commitManager;

	/// <summary>
	/// Refilled on each SaveVersion call with the commit info of every entity that ran, whether it
	/// changed or not.
	/// </summary>
	private List<VersionCommitInfo> _commitInfo;

	private List<IVersionEntity> _versionEntities;

	private static readonly ILog Log = LogManager.GetLogger(typeof(ThemeVersioningCoordinator));

	public ThemeVersioningCoordinator(IThemeData themeDal, IItemData itemDal, IItemContentData itemContentDal, IThemeStructureData themeStructureDal, IRecertificationExcludedTargetGroupsData recertificationExcludedTargetGroupsDal, IItemOUPermissionsData itemOuPermissionsDal, VersionCommitManager commitManager)
	{
		_themeDal = themeDal;
		_itemDal = itemDal;
		_itemContentDal = itemContentDal;
		_themeStructureDal = themeStructureDal;
		_recertificationExcludedTargetGroupsDal = recertificationExcludedTargetGroupsDal;
		_itemOuPermissionsDal = itemOuPermissionsDal;
		_commitManager = commitManager;
		_commitInfo = new List<VersionCommitInfo>();
	}

	public Veldabex.Core.Result<bool> SaveVersion(ThemeModel originalModel, ThemeModel modifiedModel, Guid mandatorId, int currentUserId, bool countAllTrainingTitlesForStatus = false)
	{
		// Here this case returns a failed Result, whereas the entities throw on the same
		// condition.
		if (!modifiedModel.Id.HasValue || modifiedModel.Id.Value == Guid.Empty)
		{
			return Veldabex.Core.Result.Fail(value: false, "modifiedModel must have a valid Id");
		}
		// Forward slashes in the mandator's material folder are turned into backslashes before the
		// theme's FolderName is appended. The result is the folder handed to the item content
		// entity.
		string themeFolderPath = Path.Combine(BOTheme.GetMaterialFolderAsUnc(mandatorId).Replace("/", "\\"), modifiedModel.FolderName);
		// DirectoryInfo.Name keeps only the last path segment, so a folder ending in ...\Material
		// yields Material.
		string materialFolderName = new DirectoryInfo(BOTheme.GetMaterialFolderAsUnc(mandatorId)).Name;
		Veldabex.Core.DTO.ThemeStructure themeStructure = _themeStructureDal.GetThemeStructure(modifiedModel.Id.Value, null);
		List<IVersionEntity> list = new List<IVersionEntity>
		{
			new ItemVersionEntity(_itemDal, _commitManager, originalModel, modifiedModel, mandatorId, currentUserId),
			new ThemeVersionEntity(_themeDal, _commitManager, originalModel, modifiedModel, mandatorId)
		};
		// With no original, originalModel?. passes a null list, which the excluded-groups entity
		// treats as having no stored list.
		list.Add(new RecertificationExcludedTargetGroupsVersionEntity(_recertificationExcludedTargetGroupsDal, _commitManager, modifiedModel.Id.Value, originalModel?.RecertificationExcludedTargetGroups, modifiedModel.RecertificationExcludedTargetGroups));
		list.Add(new ItemOUPermissionsVersionEntity(_itemOuPermissionsDal, _commitManager, modifiedModel.Id.Value, originalModel?.Authorization.OrganisationUnitsPermissions, modifiedModel.Authorization.OrganisationUnitsPermissions));
		// Original and modified are the same instance: the models carry no structure, so the
		// stored one is kept as it is.
		list.Add(new ThemeStructureVersionEntity(_themeStructureDal, _commitManager, themeStructure, themeStructure, modifiedModel.Id.Value));
		list.Add(new ItemContentVersionEntity(_itemContentDal, _commitManager, modifiedModel.PrepareItemContent(mandatorId, materialFolderName), themeFolderPath));
		_commitInfo.Clear();
		bool flag = false;
		foreach (IVersionEntity item in list)
		{
			// Exceptions thrown by an entity, such as mapping failures, are not caught here. They
			// leave the loop and the commit is skipped.
			Veldabex.Core.Result<bool> result2 = item.SaveVersionIfModified();
			if (result2.Failure)
			{
				Log.Error(result2.Error);
				// Stops at the first failure, so entities later in the list never run. The inner
				// error is only logged; the caller gets just the table name.
				return Veldabex.Core.Result.Fail(value: false, $"Failed to save {item.CommitInfo.TableName} version");
			}
			_commitInfo.Add(item.CommitInfo);
			// One changed entity is enough to commit a version that covers all collected tables.
			flag |= result2.Value;
		}
		if (flag)
		{
			// A failed commit has already triggered rollback inside the manager, so only its
			// message is passed on.
			Veldabex.Core.Result result3 = _commitManager.CommitVersion(modifiedModel.Id.Value, _commitInfo);
			if (result3.Failure)
			{
				return Veldabex.Core.Result.Fail(value: false, result3.Error);
			}
		}
		return Veldabex.Core.Result.Ok(flag);
	}
}
