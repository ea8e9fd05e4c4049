using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Veldabex.BizObjects.Deletion.Interfaces;

namespace Veldabex.BizObjects.Deletion.EntryActions
{
    /// <summary>
    /// Deletes the rows of one table that meet every condition (joined by AND); joins, when
    /// given, follow the table so that the conditions can refer to the joined tables.
    /// Conditions are required, so an entry never empties a whole table.
    /// </summary>
    public class DeleteTableEntryAction : IEntryAction<string>
    {
        public DeleteTableEntryAction(string tableName, IEnumerable<string> joins, IEnumerable<string> conditions)
        {
            if (string.IsNullOrWhiteSpace(tableName))
                throw new ArgumentException("A table name is required.", nameof(tableName));

            var where = (conditions ?? Enumerable.Empty<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
            if (where.Count == 0)
                throw new ArgumentException(string.Format("Deleting from {0} needs at least one condition.", tableName), nameof(conditions));

            var joinList = (joins ?? Enumerable.Empty<string>()).Where(j => !string.IsNullOrWhiteSpace(j)).ToList();
            var whereClause = string.Join(" AND ", where.Select(c => "(" + c + ")"));
            Command = joinList.Count == 0
                ? string.Format("DELETE FROM {0} WHERE {1}", tableName, whereClause)
                : string.Format("DELETE {0} FROM {0} {1} WHERE {2}", tableName, string.Join(" ", joinList), whereClause);
        }

        public string Command { get; }

        public IReadOnlyList<SqlParameter> Parameters { get; } = new SqlParameter[0];
    }
}
