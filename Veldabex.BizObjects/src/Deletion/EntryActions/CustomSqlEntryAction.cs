using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Veldabex.BizObjects.Deletion.Interfaces;

namespace Veldabex.BizObjects.Deletion.EntryActions
{
    /// <summary>
    /// Runs a statement as given, for deletions a single table statement cannot express (for
    /// instance a procedure that removes rows across related tables).
    /// </summary>
    public class CustomSqlEntryAction : IEntryAction<string>
    {
        public CustomSqlEntryAction(string sql, params SqlParameter[] parameters)
        {
            if (string.IsNullOrWhiteSpace(sql))
                throw new ArgumentException("A statement is required.", nameof(sql));

            Command = sql;
            Parameters = parameters ?? new SqlParameter[0];
        }

        public string Command { get; }

        public IReadOnlyList<SqlParameter> Parameters { get; }
    }
}
