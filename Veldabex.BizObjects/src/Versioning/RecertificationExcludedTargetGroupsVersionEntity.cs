/*
 * Versions the list of excluded target group ids of one item, stored in a relation table keyed by
 * item_id. The original and modified lists are compared with ValueEquality.AreListsEqual. A
 * changed list is written whole as a temporary version, and a delegate that removes it by item id
 * and version is registered with the shared VersionCommitManager.
 */
using System;
using System.Collections.Generic;
using WELRODOR.Utils;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects.Versioning;

public class RecertificationExcludedTargetGroupsVersionEntity : IVersionEntity
{
	private readonly IRecertificationExcludedTargetGroupsData _dataAccess;

	private readonly VersionCommitManager _commitManager;

	private readonly List<int> _originalList;

	private readonly List<int> _modifiedList;

	private readonly Guid _itemId;

	private VersionCommitInfo _commitInfo;

	public VersionCommitInfo CommitInfo => _commitInfo;

	public RecertificationExcludedTargetGroupsVersionEntity(IRecertificationExcludedTargetGroupsData dataAccess, VersionCommitManager commitManager, Guid itemId, List<int> originalList, List<int> modifiedList)
	{
		_dataAccess = dataAccess;
		_commitManager = commitManager;
		_itemId = itemId;
		_originalList = originalList;
		_modifiedList = modifiedList;
		_commitInfo = new VersionCommitInfo("tblRecertificationExcludedTargetGroups", "item_id", isRelationTable: true, _modifiedList.Count > 0);
	}

	public Veldabex.Core.Result<bool> SaveVersionIfModified()
	{
		Guid itemId = _itemId;
		if (itemId == Guid.Empty)
		{
			throw new Exception("item must have a valid Id");
		}
		// This is recomputed at save time because the list is held by reference and may have
		// changed since construction. An empty modified list marks the item as having no
		// relations.
		_commitInfo.HasRelations = _modifiedList.Count > 0;
		bool flag = !ValueEquality.AreListsEqual(_originalList, _modifiedList);
		// With no stored list and an empty new list, nothing is written whatever the comparison
		// says. In every other case a write needs the lists to differ.
		if ((_originalList != null || _modifiedList.Count != 0) && flag)
		{
			Veldabex.Core.Result<RecertificationExcludedTargetGroups> result = _dataAccess.CreateTempVersion(new RecertificationExcludedTargetGroups
			{
				ItemId = _itemId,
				TargetGroupIds = _modifiedList
			});
			if (result.Failure)
			{
				_commitManager.Rollback();
				return Veldabex.Core.Result.Fail(value: false, result.Error);
			}
			// Set only after a successful write, so the commit info tells the commit step that
			// this table holds a temporary version.
			_commitInfo.HasTempVersions = true;
			_commitManager.AddRollback(_commitInfo.TableName, delegate
			{
				return _dataAccess.RemoveTempVersion(result.Value.ItemId, result.Value.Version);
			});
			return Veldabex.Core.Result.Ok(data: true);
		}
		return Veldabex.Core.Result.Ok(data: false);
	}
}
