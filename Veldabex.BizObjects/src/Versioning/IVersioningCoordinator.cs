using System;
using Veldabex.Core;

namespace Veldabex.BizObjects.Versioning
{
    /// <summary>
    /// Saves an edited model as a new version: each of its tables' parts is staged, then all are
    /// committed together. Ok(true) when a version was committed, Ok(false) when nothing changed.
    /// </summary>
    public interface IVersioningCoordinator<TModel>
    {
        Result<bool> SaveVersion(TModel originalModel, TModel modifiedModel, Guid mandatorId, int currentUserId, bool countAllTrainingTitlesForStatus = false);
    }
}
