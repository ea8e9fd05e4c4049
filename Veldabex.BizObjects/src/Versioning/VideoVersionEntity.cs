/*
 * Writes a temporary version of a video record when the edited video differs from the stored one
 * or there is no stored video. Both VideoModels are mapped to Video DTOs under the mandator id and
 * compared with VideoComparer.DataComparer. A successful write registers, with the shared
 * VersionCommitManager, a delegate that deletes that temporary version by id and version.
 */
using System;
using Veldabex.BizObjects.Comparers;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Web.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.Versioning;

public class VideoVersionEntity : IVersionEntity
{
	private readonly IVideoData _dataAccess;

	private readonly VersionCommitManager _commitManager;

	private readonly VideoModel _originalModel;

	private readonly VideoModel _modifiedModel;

	private readonly Guid _mandatorId;

	private VersionCommitInfo _commitInfo;

	public VersionCommitInfo CommitInfo => _commitInfo;

	public VideoVersionEntity(IVideoData dataAccess, VersionCommitManager commitManager, VideoModel originalModel, VideoModel modifiedModel, Guid mandatorId)
	{
		_dataAccess = dataAccess;
		_commitManager = commitManager;
		_originalModel = originalModel;
		_modifiedModel = modifiedModel;
		_mandatorId = mandatorId;
		_commitInfo = new VersionCommitInfo("tblVideos", "id");
	}

	public Veldabex.Core.Result<bool> SaveVersionIfModified()
	{
		// An invalid Id and mapping failures throw instead of returning a failed Result.
		if (!_modifiedModel.Id.HasValue || _modifiedModel.Id.Value == Guid.Empty)
		{
			throw new Exception("modifiedModel must have a valid Id");
		}
		// Only a null original counts as new. An original is mapped and compared even when it has
		// no Id.
		bool flag = _originalModel == null;
		Veldabex.Core.Result<Veldabex.Core.DTO.Video> result = Veldabex.BizObjects.Mapper.DTO.VideoMapper.MapViewToDto(_modifiedModel, _mandatorId);
		if (result.Failure)
		{
			throw new Exception("Failed to map modified video model.");
		}
		Veldabex.Core.DTO.Video value = result.Value;
		Veldabex.Core.DTO.Video value2 = null;
		if (!flag)
		{
			Veldabex.Core.Result<Veldabex.Core.DTO.Video> result3 = Veldabex.BizObjects.Mapper.DTO.VideoMapper.MapViewToDto(_originalModel, _mandatorId);
			if (result3.Failure)
			{
				throw new Exception("Failed to map original model.");
			}
			value2 = result3.Value;
		}
		bool flag2 = !Veldabex.BizObjects.Comparers.VideoComparer.DataComparer.Equals(value2, value);
		// A new video is always written. An existing one is written only when the comparer finds a
		// difference.
		if (flag || flag2)
		{
			Veldabex.Core.Result<Veldabex.Core.DTO.Video> result3 = _dataAccess.CreateTempVersion(value);
			if (result3.Failure)
			{
				// A failed write undoes every temporary version already registered on the shared
				// manager, including those written by earlier entities in the same save.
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
				// The data layer's error is appended directly after the prefix text.
				return Veldabex.Core.Result.Fail(value: false, "Failed to save video version" + result3.Error);
			}
		}
		return Veldabex.Core.Result.Ok(flag || flag2);
	}
}
