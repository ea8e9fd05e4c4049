using System.Collections.Generic;
using System.Data.SqlClient;

namespace Veldabex.BizObjects.Deletion.Interfaces
{
    /// <summary>
    /// One step of a deletion run: the command the deletion manager executes, in queue order,
    /// inside the run's transaction, with the values the command refers to by name.
    /// </summary>
    public interface IEntryAction<T>
    {
        T Command { get; }

        IReadOnlyList<SqlParameter> Parameters { get; }
    }
}
