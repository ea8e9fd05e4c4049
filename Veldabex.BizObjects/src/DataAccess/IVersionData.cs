using System;
using System.Collections.Generic;
using Veldabex.BizObjects.Versioning;
using Veldabex.Core;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Commits the temporary versions staged for one edit, table by table, as one unit.
    /// </summary>
    public interface IVersionData
    {
        Result CommitVersion(Guid id, List<VersionCommitInfo> commitInfo);
    }
}
