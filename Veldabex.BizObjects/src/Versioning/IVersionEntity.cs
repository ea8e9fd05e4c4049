using Veldabex.Core;

namespace Veldabex.BizObjects.Versioning
{
    /// <summary>
    /// One table's part of a versioned edit: stages a temporary version when its data changed and
    /// describes the table for the commit.
    /// </summary>
    public interface IVersionEntity
    {
        VersionCommitInfo CommitInfo { get; }

        /// <summary>
        /// Ok(true) when a temporary version was staged, Ok(false) when nothing changed.
        /// </summary>
        Result<bool> SaveVersionIfModified();
    }
}
