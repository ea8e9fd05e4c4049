/*
 * Writes a temporary version of an object record when the edited model differs from the stored one
 * or when there is no stored version. Both models are mapped to DTOs under the mandator id and
 * compared with ObjectComparer.DataComparer. When a write succeeds, a delegate that deletes that
 * temporary version by id and version is registered with the shared VersionCommitManager, so a
 * later failure anywhere in the same commit can undo it.
 */
using System;
using Veldabex.BizObjects.Comparers;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.Versioning;

public class ObjectVersionEntity : IVersionEntity
{
	private readonly IObjectData _dataAccess;

	private readonly VersionCommitManager _commitManager;

	private readonly ObjectModel _originalModel;

	private readonly ObjectModel _modifiedModel;

	private readonly Guid _mandatorId;

	private readonly int _currentUserId;

	private VersionCommitInfo _commitInfo;

	public VersionCommitInfo CommitInfo => _commitInfo;

	public ObjectVersionEntity(IObjectData dataAccess, VersionCommitManager commitManager, ObjectModel originalModel, ObjectModel modifiedModel, Guid mandatorId, int userId)
	{
		_dataAccess = dataAccess;
		_commitManager = commitManager;
		_originalModel = originalModel;
		_modifiedModel = modifiedModel;
		_mandatorId = mandatorId;
		_currentUserId = userId;
		_commitInfo = new VersionCommitInfo("tblObjects", "id");
	}

	public Veldabex.Core.Result<bool> SaveVersionIfModified()
	{
		if (!_modifiedModel.Id.HasValue || _modifiedModel.Id.Value == Guid.Empty)
		{
			throw new Exception("modifiedModel must have a valid Id");
		}
		// An original that is null or has no Id counts as new. In that case the original is not
		// mapped and value2 stays null.
		bool flag = _originalModel == null || !_originalModel.Id.HasValue;
		Veldabex.Core.Result<Veldabex.Core.DTO.Object> result = Veldabex.BizObjects.Mapper.DTO.ObjectMapper.MapViewToDto(_modifiedModel, _mandatorId);
		if (result.Failure)
		{
			throw new Exception("Failed to map modified Object model.");
		}
		Veldabex.Core.DTO.Object value = result.Value;
		Veldabex.Core.DTO.Object value2 = null;
		if (!flag)
		{
			Veldabex.Core.Result<Veldabex.Core.DTO.Object> result2 = Veldabex.BizObjects.Mapper.DTO.ObjectMapper.MapViewToDto(_originalModel, _mandatorId);
			if (result2.Failure)
			{
				throw new Exception("Failed to map original Object model.");
			}
			value2 = result2.Value;
		}
		bool flag2 = !Veldabex.BizObjects.Comparers.ObjectComparer.DataComparer.Equals(value2, value);
		// A new object is always written whatever the comparison says. An existing one is written
		// only when the mapped data differ.
		if (flag || flag2)
		{
			// Unlike the theme and video entities, the current user id is passed along with the
			// DTO.
			Veldabex.Core.Result<Veldabex.Core.DTO.Object> result2 = _dataAccess.CreateTempVersion(value, _currentUserId);
			if (result2.Failure)
			{
				// Rollback runs every undo delegate on the shared manager. That includes those
				// registered by entities that saved earlier in the same pass, not only this one.
				_commitManager.Rollback();
				return Veldabex.Core.Result.Fail(value: false, result2.Error);
			}
			_commitManager.AddRollback(_commitInfo.TableName, delegate
			{
				return _dataAccess.RemoveTempVersion(result2.Value.Id, result2.Value.Version);
			});
		}
		return Veldabex.Core.Result.Ok(flag || flag2);
	}
}
