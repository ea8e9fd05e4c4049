/*
 * Gathers undo delegates from version entities during one save and commits the version through
 * IVersionData. After the store commit, post-commit actions run in the order they were added. A
 * failed commit or a failed post-commit action triggers Rollback. Full success clears the undo
 * delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core;

namespace Veldabex.BizObjects.Versioning;

public class VersionCommitManager
{
	private readonly IVersionData _versionDataStore;

	/// <summary>
	/// Each undo delegate is keyed by the table name it belongs to; Rollback invokes only the
	/// delegates.
	/// </summary>
	private readonly List<KeyValuePair<string, Func<bool>>> _rollbackActions = new List<KeyValuePair<string, Func<bool>>>();

	private List<Func<Result>> _postCommitActions = new List<Func<Result>>();

	public VersionCommitManager(IVersionData versionDataStore)
	{
		_versionDataStore = versionDataStore;
	}

	public void AddRollback(string mainTableName, Func<bool> rollbackAction)
	{
		_rollbackActions.Add(new KeyValuePair<string, Func<bool>>(mainTableName, rollbackAction));
	}

	public void AddPostCommitAction(Func<Result> postCommitAction)
	{
		_postCommitActions.Add(postCommitAction);
	}

	public bool Rollback()
	{
		// Runs the delegates in registration order. Because of &&, once one returns false the
		// remaining ones are not invoked, and the list is cleared either way.
		bool num = _rollbackActions.Select((KeyValuePair<string, Func<bool>> kvp) => kvp.Value).Aggregate(true, (bool current, Func<bool> action) => current && action());
		_rollbackActions.Clear();
		return num;
	}

	public Result CommitVersion(Guid id, List<VersionCommitInfo> commitInfo)
	{
		Result result = _versionDataStore.CommitVersion(id, commitInfo);
		if (result.Failure)
		{
			// The message returned depends on whether every undo delegate that ran reported
			// success.
			if (Rollback())
			{
				return Veldabex.Core.Result.Fail("Version creation failed, but rollback was successful.");
			}
			return Veldabex.Core.Result.Fail("Version creation AND rollback failed!");
		}
		foreach (Func<Result> postCommitAction in _postCommitActions)
		{
			// The first failing post-commit action stops the loop; actions after it do not run.
			Result result2 = postCommitAction();
			if (result2.Failure)
			{
				if (Rollback())
				{
					return Veldabex.Core.Result.Fail("Version creation succeeded but a post commit action failed.  Version rollback was successful.  The post commit action error is:\r\n{0}", result2.Error);
				}
				return Veldabex.Core.Result.Fail("Version creation succeeded but post commit action failed and then version rollback failed!  The post commit action error is:\r\n{0}", result2.Error);
			}
		}
		// Clearing after success keeps a later Rollback on this shared manager from removing
		// versions that are already committed.
		_rollbackActions.Clear();
		return Veldabex.Core.Result.Ok();
	}
}
