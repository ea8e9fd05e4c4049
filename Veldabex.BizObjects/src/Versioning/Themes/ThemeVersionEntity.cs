/*
 * Writes a temporary version of a theme record when the edited theme differs from the stored one
 * or there is no stored theme. Both ThemeModels are mapped to Theme DTOs under the mandator id and
 * compared with ThemeComparer.DataComparer. A successful write registers, with the shared
 * VersionCommitManager, a delegate that deletes that temporary version by id and version.
 */
using System;
using Veldabex.BizObjects.Comparers;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core.Constants.Database;
using Veldabex.Web.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.Versioning.Themes;

public class ThemeVersionEntity : IVersionEntity
{
	private readonly IThemeData _dataAccess;

	private readonly VersionCommitManager _commitManager;

	private readonly ThemeModel _originalModel;

	private readonly ThemeModel _modifiedModel;

	private readonly Guid _mandatorId;

	private VersionCommitInfo _commitInfo;

	public VersionCommitInfo CommitInfo => _commitInfo;

	public ThemeVersionEntity(IThemeData dataAccess, VersionCommitManager commitManager, ThemeModel originalModel, ThemeModel modifiedModel, Guid mandatorId)
	{
		_dataAccess = dataAccess;
		_commitManager = commitManager;
		_originalModel = originalModel;
		_modifiedModel = modifiedModel;
		_mandatorId = mandatorId;
		_commitInfo = new VersionCommitInfo(TableConstants.Themes, "id");
	}

	public Veldabex.Core.Result<bool> SaveVersionIfModified()
	{
		// An invalid Id and mapping failures throw instead of returning a failed Result, so
		// callers see them as exceptions.
		if (!_modifiedModel.Id.HasValue || _modifiedModel.Id.Value == Guid.Empty)
		{
			throw new Exception("modifiedModel must have a valid Id");
		}
		// Unlike the object entity, only a null original counts as new. An original without an Id
		// is still mapped and compared.
		bool flag = _originalModel == null;
		Veldabex.Core.Result<Veldabex.Core.DTO.Theme> result = Veldabex.BizObjects.Mapper.DTO.ThemeMapper.MapViewToDto(_modifiedModel, _mandatorId);
		if (result.Failure)
		{
			throw new Exception("Failed to map modified theme model.");
		}
		Veldabex.Core.DTO.Theme value = result.Value;
		Veldabex.Core.DTO.Theme value2 = null;
		if (!flag)
		{
			Veldabex.Core.Result<Veldabex.Core.DTO.Theme> result3 = Veldabex.BizObjects.Mapper.DTO.ThemeMapper.MapViewToDto(_originalModel, _mandatorId);
			if (result3.Failure)
			{
				throw new Exception("Failed to map original model.");
			}
			value2 = result3.Value;
		}
		bool flag2 = !ThemeComparer.DataComparer.Equals(value2, value);
		// A new theme is always written. An existing one is written only when the comparer finds a
		// difference.
		if (flag || flag2)
		{
			Veldabex.Core.Result<Veldabex.Core.DTO.Theme> result3 = _dataAccess.CreateTempVersion(value);
			// A failed write rolls back every temporary version already registered on the manager,
			// including other tables' versions from the same save.
			if (result3.Failure)
			{
				_commitManager.Rollback();
			}
			else
			{
				_commitManager.AddRollback(_commitInfo.TableName, delegate
				{
					return _dataAccess.RemoveTempVersion(result3.Value.Id, result3.Value.Version);
				});
			}
			if (result3.Failure)
			{
				return Veldabex.Core.Result.Fail(value: false, "Failed to save theme version" + result3.Error);
			}
		}
		return Veldabex.Core.Result.Ok(flag || flag2);
	}
}
