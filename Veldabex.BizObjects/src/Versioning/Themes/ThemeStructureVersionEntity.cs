/*
 * Versions the structure rows of one theme, stored in a relation table keyed by theme_id. The
 * stored and edited structures are compared with ThemeStructureComparer.DataComparer. A missing
 * original or any difference writes the edited structure as a temporary version and registers its
 * removal, by theme id and version, with the shared VersionCommitManager.
 */
using System;
using Veldabex.BizObjects.Comparers;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core.Constants.Database;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects.Versioning.Themes;

public class ThemeStructureVersionEntity : IVersionEntity
{
	private readonly IThemeStructureData _dataAccess;

	private readonly VersionCommitManager _commitManager;

	private readonly ThemeStructure _originalModel;

	private readonly ThemeStructure _modifiedModel;

	private readonly Guid _themeId;

	private VersionCommitInfo _commitInfo;

	public VersionCommitInfo CommitInfo => _commitInfo;

	public ThemeStructureVersionEntity(IThemeStructureData dataAccess, VersionCommitManager commitManager, ThemeStructure originalModel, ThemeStructure modifiedModel, Guid themeId)
	{
		_dataAccess = dataAccess;
		_commitManager = commitManager;
		_originalModel = originalModel;
		_modifiedModel = modifiedModel;
		_themeId = themeId;
		_commitInfo = new VersionCommitInfo(TableConstants.ThemeStructures, "theme_id", isRelationTable: true, hasRelations: modifiedModel.Rows.Count > 0);
	}

	public Veldabex.Core.Result<bool> SaveVersionIfModified()
	{
		if (_themeId == Guid.Empty)
		{
			throw new Exception("theme ID  must have a valid Id");
		}
		if (_modifiedModel == null)
		{
			throw new Exception("Modified structure cannot be null");
		}
		// Re-read from the current rows at save time. Zero rows flags the theme as having no
		// structure relations.
		_commitInfo.HasRelations = _modifiedModel.Rows.Count > 0;
		bool flag = _originalModel == null;
		bool flag2 = !ThemeStructureComparer.DataComparer.Equals(_originalModel, _modifiedModel);
		if (flag || flag2)
		{
			Veldabex.Core.Result<ThemeStructure> result = _dataAccess.CreateTempVersion(_modifiedModel);
			if (result.Failure)
			{
				// On failure the manager's Rollback also removes temporary versions registered by
				// entities that ran earlier. The second Failure check below then returns the
				// error, with the data layer's message appended directly after the prefix text.
				_commitManager.Rollback();
			}
			else
			{
				_commitManager.AddRollback(_commitInfo.TableName, delegate
				{
					return _dataAccess.RemoveTempVersion(result.Value.Theme_id, result.Value.Version);
				});
			}
			if (result.Failure)
			{
				return Veldabex.Core.Result.Fail(value: false, "Failed to save theme version" + result.Error);
			}
		}
		return Veldabex.Core.Result.Ok(flag || flag2);
	}
}
