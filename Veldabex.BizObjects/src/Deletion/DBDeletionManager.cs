using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using log4net;
using Veldabex.BizObjects.Deletion.Interfaces;
using Veldabex.Core;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.Deletion
{
    /// <summary>
    /// Runs the queued entry actions in their order in one transaction: all of them take effect
    /// or none. With deferConstraints the foreign keys are checked once after the last action
    /// instead of after each statement, so rows of related tables can be removed in any order;
    /// a row still referenced at the end fails the run and rolls it back.
    /// </summary>
    public class DBDeletionManager
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DBDeletionManager));

        // SQL Server has no deferrable constraints: the enabled, trusted foreign keys are switched
        // off inside the transaction and switched on again WITH CHECK, which validates the rows.
        private const string SelectForeignKeysSql =
            "SELECT QUOTENAME(OBJECT_SCHEMA_NAME(fk.parent_object_id)) + '.' + QUOTENAME(OBJECT_NAME(fk.parent_object_id)), QUOTENAME(fk.name) " +
            "FROM sys.foreign_keys fk WHERE fk.is_disabled = 0 AND fk.is_not_trusted = 0";

        private readonly List<IEntryAction<string>> entryActions;
        private readonly bool deferConstraints;

        public DBDeletionManager(List<IEntryAction<string>> entryActions, bool deferConstraints)
        {
            this.entryActions = entryActions ?? throw new ArgumentNullException(nameof(entryActions));
            this.deferConstraints = deferConstraints;
        }

        /// <summary>
        /// Fails with the database's message when an action or the final constraint check fails;
        /// nothing of the run is kept then.
        /// </summary>
        public Result Execute()
        {
            if (entryActions.Count == 0)
                return Result.Ok();

            try
            {
                using (var connection = Database.CreateConnection())
                {
                    connection.Open();
                    using (var transaction = connection.BeginTransaction())
                    {
                        var foreignKeys = deferConstraints ? ReadForeignKeys(connection, transaction) : new List<KeyValuePair<string, string>>();
                        Run(connection, transaction, DisableConstraintsSql(foreignKeys), null);

                        foreach (var entryAction in entryActions)
                            Run(connection, transaction, entryAction.Command, entryAction.Parameters);

                        Run(connection, transaction, EnableConstraintsSql(foreignKeys), null);
                        transaction.Commit();
                    }
                }
                return Result.Ok();
            }
            catch (Exception e)
            {
                log.Warn(string.Format("Deletion of {0} entries rolled back", entryActions.Count), e);
                return Result.Fail(e.Message);
            }
        }

        /// <summary>One batch switching off the given foreign keys (table, constraint); empty for none.</summary>
        internal static string DisableConstraintsSql(IEnumerable<KeyValuePair<string, string>> foreignKeys)
        {
            return string.Join(Environment.NewLine, foreignKeys.Select(fk => string.Format("ALTER TABLE {0} NOCHECK CONSTRAINT {1};", fk.Key, fk.Value)));
        }

        /// <summary>One batch switching the given foreign keys on again and validating every row.</summary>
        internal static string EnableConstraintsSql(IEnumerable<KeyValuePair<string, string>> foreignKeys)
        {
            return string.Join(Environment.NewLine, foreignKeys.Select(fk => string.Format("ALTER TABLE {0} WITH CHECK CHECK CONSTRAINT {1};", fk.Key, fk.Value)));
        }

        private static List<KeyValuePair<string, string>> ReadForeignKeys(SqlConnection connection, SqlTransaction transaction)
        {
            var foreignKeys = new List<KeyValuePair<string, string>>();
            using (var command = new SqlCommand(SelectForeignKeysSql, connection, transaction) { CommandTimeout = Database.CommandTimeout })
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                    foreignKeys.Add(new KeyValuePair<string, string>(reader.GetString(0), reader.GetString(1)));
            }
            return foreignKeys;
        }

        private static void Run(SqlConnection connection, SqlTransaction transaction, string sql, IEnumerable<SqlParameter> parameters)
        {
            if (string.IsNullOrEmpty(sql))
                return;

            using (var command = new SqlCommand(sql, connection, transaction) { CommandTimeout = Database.CommandTimeout })
            {
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        if (parameter.Value == null)
                            parameter.Value = DBNull.Value;
                        command.Parameters.Add(parameter);
                    }
                }
                try
                {
                    command.ExecuteNonQuery();
                }
                finally
                {
                    // Frees the caller's parameters, so that a failed run can be executed again.
                    command.Parameters.Clear();
                }
            }
        }
    }
}
