// Stand-in for SQL Server: runs each request of one client connection on its own MariaDB connection and writes
// the answer as SQL Server gives it (result sets, return status, output parameters, errors).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace SqlServerStandIn
{
    /// <summary>A parameter of an RPC request.</summary>
    internal sealed class RpcParameter
    {
        public string Name;
        public bool IsOutput;
        public TdsType Type;
        public object Value;

        public string PlainName { get { return Name.TrimStart('@'); } }
    }

    internal sealed class MariaDbSession : IDisposable
    {
        private const int ErrorNumberOther = 50000;
        private readonly MySqlConnection connection;

        public MariaDbSession(string connectionString)
        {
            var builder = new MySqlConnectionStringBuilder(connectionString) { AllowUserVariables = true, IgnoreCommandTransaction = true };
            connection = new MySqlConnection(builder.ConnectionString);
            connection.Open();
        }

        public bool InTransaction { get; private set; }

        public void Dispose()
        {
            connection.Dispose();
        }

        public void Begin()
        {
            NonQuery("START TRANSACTION");
            InTransaction = true;
        }

        public void Commit()
        {
            NonQuery("COMMIT");
            InTransaction = false;
        }

        /// <summary>Rolls back; foreign keys switched off in the transaction (NOCHECK CONSTRAINT) are on again.</summary>
        public void Rollback()
        {
            NonQuery("ROLLBACK; SET FOREIGN_KEY_CHECKS = 1");
            InTransaction = false;
        }

        private void NonQuery(string sql, IEnumerable<MySqlParameter> parameters = null)
        {
            using (var command = new MySqlCommand(sql, connection))
            {
                if (parameters != null)
                    command.Parameters.AddRange(parameters.ToArray());
                command.ExecuteNonQuery();
            }
        }

        /// <summary>A SQL batch: its result sets, each closed by DONE, and a final DONE.</summary>
        public void Batch(string sql, TokenWriter w)
        {
            var tables = new List<string>();
            try
            {
                long count = RunText(sql, new List<RpcParameter>(), tables, w, TokenWriter.Done);
                w.WriteDone(TokenWriter.Done, TokenWriter.DoneCount, count);
            }
            catch (Exception e)
            {
                WriteError(w, e, null);
                w.WriteDone(TokenWriter.Done, TokenWriter.DoneErrorStatus, 0);
            }
        }

        /// <summary>An RPC: a procedure call, a scalar function call or sp_executesql; closed by DONEPROC.</summary>
        public void Rpc(string procedure, List<RpcParameter> parameters, TokenWriter w, bool more)
        {
            string name = PlainName(procedure);
            var tables = new List<string>();
            ushort status = more ? TokenWriter.DoneMore : TokenWriter.DoneFinal;
            try
            {
                if (string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase))
                    ExecuteSql(parameters, tables, w);
                else
                {
                    var result = Call(name, parameters, tables, w);
                    if (result.IsFunction)
                        WriteReturnValue(w, 0, "", 0x02, result.FunctionType, result.FunctionValue);
                    else
                    {
                        w.Byte(TokenWriter.ReturnStatus);
                        w.Int(result.ReturnValue);
                        foreach (var output in result.Outputs)
                            WriteReturnValue(w, parameters.IndexOf(output.Key), output.Key.Name, 0x01, output.Key.Type.ForReply(), output.Value);
                    }
                }
            }
            catch (Exception e)
            {
                WriteError(w, e, name);
                status |= TokenWriter.DoneErrorStatus;
            }
            finally
            {
                foreach (var table in tables)
                    NonQuery("DROP TEMPORARY TABLE IF EXISTS `" + table + "`");
            }
            w.WriteDone(TokenWriter.DoneProc, status, 0);
        }

        private static string PlainName(string name)
        {
            name = name.Replace("[", "").Replace("]", "");
            int dot = name.LastIndexOf('.');
            return dot >= 0 ? name.Substring(dot + 1) : name;
        }

        private void ExecuteSql(List<RpcParameter> parameters, List<string> tables, TokenWriter w)
        {
            RunText(Convert.ToString(parameters[0].Value), parameters.Skip(2).ToList(), tables, w, TokenWriter.DoneInProc);
            w.Byte(TokenWriter.ReturnStatus);
            w.Int(0);
        }

        /// <summary>
        /// Runs T-SQL text with its parameters and returns the rows it affected. Table-valued parameters become
        /// temporary tables. Text holding forms MariaDB lacks (DECLARE, EXEC, IF ... RAISERROR, ALTER TABLE ...
        /// CHECK CONSTRAINT) runs statement by statement; other text goes to MariaDB as one command.
        /// </summary>
        private long RunText(string sql, List<RpcParameter> parameters, List<string> tables, TokenWriter w, byte doneToken)
        {
            var values = new List<RpcParameter>();
            foreach (var p in parameters)
            {
                var tvp = p.Value as TvpValue;
                if (tvp != null)
                {
                    FillTable(p.PlainName, tvp, tables);
                    // As an argument of a function (fn(@a, @ids)) it is left out: the function reads the table.
                    string name = "@" + p.PlainName + @"\b";
                    sql = Regex.Replace(sql, @"\s*,\s*" + name + @"(?=\s*[,)])|(?<=\()\s*" + name + @"\s*(,\s*)?(?=[^)]*\))", "");
                    sql = Regex.Replace(sql, name, "[" + p.PlainName + "]");
                }
                else
                    values.Add(p);
            }
            var statements = SqlDialect.Split(sql);
            if (!statements.Any(SqlDialect.IsScript))
                return Run(SqlDialect.Translate(sql), values, w, doneToken);

            var variables = values.ToDictionary(p => p.PlainName, p => p.Value, StringComparer.OrdinalIgnoreCase);
            long count = 0;
            foreach (var statement in statements)
                count += RunStatement(statement, values, variables, tables, w, doneToken);
            return count;
        }

        private long Run(string sql, List<RpcParameter> parameters, TokenWriter w, byte doneToken)
        {
            using (var command = new MySqlCommand(sql, connection))
            {
                foreach (var p in parameters)
                    command.Parameters.AddWithValue("@" + p.PlainName, p.Value);
                using (var reader = command.ExecuteReader())
                {
                    WriteResults(reader, w, doneToken);
                    reader.Close();
                    TrackTransaction(sql);
                    return Math.Max(reader.RecordsAffected, 0);
                }
            }
        }

        private void TrackTransaction(string sql)
        {
            string text = sql.Trim().TrimEnd(';').ToUpperInvariant();
            if (text == "START TRANSACTION")
                InTransaction = true;
            else if (text == "COMMIT" || text == "ROLLBACK")
                InTransaction = false;
        }

        private long RunStatement(string statement, List<RpcParameter> parameters, Dictionary<string, object> variables,
            List<string> tables, TokenWriter w, byte doneToken)
        {
            Match m;
            if ((m = SqlDialect.Declare.Match(statement)).Success)
            {
                // A declared variable always starts as NULL and carries no type, whatever the
                // DECLARE says.
                variables[m.Groups[1].Value] = DBNull.Value;
                return 0;
            }
            if ((m = SqlDialect.If.Match(statement)).Success)
            {
                object left;
                // A variable that was never declared compares as null here, where SQL Server stops
                // with error 137.
                variables.TryGetValue(m.Groups[1].Value, out left);
                if (!SqlDialect.Compare(left, m.Groups[2].Value, m.Groups[3].Value))
                    return 0;
                return RunStatement(m.Groups[4].Value, parameters, variables, tables, w, doneToken);
            }
            if ((m = SqlDialect.RaisError.Match(statement)).Success)
            {
                var arguments = SqlDialect.Arguments(m.Groups[4].Value).Select(a => Convert.ToString(Value(a, variables))).ToArray();
                // Every RAISERROR matched here ends the text with error 50000, whatever its
                // severity. On SQL Server, a severity of 10 or less only sends an informational
                // message, and the batch goes on.
                throw new StandInException(50000, SqlDialect.FormatMessage(m.Groups[1].Value.Replace("''", "'"), arguments));
            }
            if ((m = SqlDialect.Exec.Match(statement)).Success)
            {
                var callParameters = new List<RpcParameter>();
                foreach (string argument in SqlDialect.Arguments(m.Groups[3].Value))
                {
                    var named = SqlDialect.NamedArgument.Match(argument);
                    callParameters.Add(named.Success
                        ? new RpcParameter { Name = named.Groups[1].Value, Value = Value(named.Groups[2].Value, variables) }
                        : new RpcParameter { Value = Value(argument, variables) });
                }
                var result = Call(PlainName(m.Groups[2].Value), callParameters, tables, w);
                w.Byte(TokenWriter.ReturnStatus);
                w.Int(result.ReturnValue);
                if (m.Groups[1].Success)
                    variables[m.Groups[1].Value] = result.ReturnValue;
                return 0;
            }
            string sql = SqlDialect.Translate(statement);
            if ((m = SqlDialect.NoCheckConstraint.Match(sql)).Success)
            {
                // This turns off every foreign key check on the connection, not only the named
                // constraint as SQL Server does. The checks stay off until a CHECK CONSTRAINT or a
                // Rollback; Commit leaves them off.
                NonQuery("SET FOREIGN_KEY_CHECKS = 0");
                return 0;
            }
            if ((m = SqlDialect.CheckConstraint.Match(sql)).Success)
            {
                CheckForeignKey(m.Groups[1].Value, m.Groups[2].Value);
                NonQuery("SET FOREIGN_KEY_CHECKS = 1");
                return 0;
            }
            return Run(sql, parameters, w, doneToken);
        }

        private static object Value(string expression, Dictionary<string, object> variables)
        {
            expression = expression.Trim();
            if (expression.StartsWith("@"))
            {
                object value;
                if (!variables.TryGetValue(expression.Substring(1), out value))
                    throw new StandInException(137, string.Format("Must declare the scalar variable \"{0}\".", expression));
                return value;
            }
            return SqlDialect.Literal(expression);
        }

        /// <summary>WITH CHECK CHECK CONSTRAINT: every row of the table must have its referenced row (error 547 otherwise).</summary>
        private void CheckForeignKey(string table, string constraint)
        {
            var columns = new List<string[]>();
            using (var command = new MySqlCommand(
                "SELECT COLUMN_NAME, REFERENCED_TABLE_NAME, REFERENCED_COLUMN_NAME FROM information_schema.KEY_COLUMN_USAGE " +
                "WHERE CONSTRAINT_SCHEMA = DATABASE() AND TABLE_NAME = @table AND CONSTRAINT_NAME = @constraint AND REFERENCED_TABLE_NAME IS NOT NULL " +
                "ORDER BY ORDINAL_POSITION", connection))
            {
                command.Parameters.AddWithValue("@table", table);
                command.Parameters.AddWithValue("@constraint", constraint);
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        columns.Add(new[] { reader.GetString(0), reader.GetString(1), reader.GetString(2) });
            }
            if (columns.Count == 0)
                throw new StandInException(4917, string.Format("Constraint '{0}' does not exist.", constraint));
            string sql = string.Format("SELECT COUNT(*) FROM `{0}` c WHERE {1} AND NOT EXISTS (SELECT 1 FROM `{2}` p WHERE {3})", table,
                string.Join(" AND ", columns.Select(c => string.Format("c.`{0}` IS NOT NULL", c[0]))), columns[0][1],
                string.Join(" AND ", columns.Select(c => string.Format("p.`{0}` = c.`{1}`", c[2], c[0]))));
            using (var command = new MySqlCommand(sql, connection))
            {
                if (Convert.ToInt64(command.ExecuteScalar()) > 0)
                    throw new StandInException(547, string.Format(
                        "The ALTER TABLE statement conflicted with the FOREIGN KEY constraint \"{0}\". The conflict occurred in database \"{1}\", table \"dbo.{2}\", column '{3}'.",
                        constraint, connection.Database, columns[0][1], columns[0][2]));
            }
        }

        private sealed class RoutineParameter
        {
            public string Name;
            public string Mode;
        }

        // The parameters of each routine (database, name, type, creation and change time), read once:
        // information_schema.PARAMETERS is slow to ask.
        private static readonly ConcurrentDictionary<string, List<RoutineParameter>> Parameters =
            new ConcurrentDictionary<string, List<RoutineParameter>>();

        private List<RoutineParameter> RoutineParameters(string name, string routineType, string version)
        {
            string key = string.Join("\n", connection.Database, name, routineType, version);
            return Parameters.GetOrAdd(key, _ =>
            {
                var list = new List<RoutineParameter>();
                using (var command = new MySqlCommand(
                    "SELECT PARAMETER_NAME, PARAMETER_MODE FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA = @schema " +
                    "AND SPECIFIC_NAME = @name AND ROUTINE_TYPE = @type AND ORDINAL_POSITION > 0 ORDER BY ORDINAL_POSITION", connection))
                {
                    command.Parameters.AddWithValue("@schema", connection.Database);
                    command.Parameters.AddWithValue("@name", name);
                    command.Parameters.AddWithValue("@type", routineType);
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                            list.Add(new RoutineParameter { Name = reader.GetString(0), Mode = reader.IsDBNull(1) ? "IN" : reader.GetString(1) });
                }
                return list;
            });
        }

        private sealed class CallResult
        {
            public int ReturnValue;
            public readonly List<KeyValuePair<RpcParameter, object>> Outputs = new List<KeyValuePair<RpcParameter, object>>();
            public bool IsFunction;
            public TdsType FunctionType;
            public object FunctionValue;
        }

        /// <summary>
        /// Calls the procedure (or scalar function) with the caller's parameters, matched by name (unnamed ones in
        /// order); writes its result sets and returns its return value and output values.
        /// </summary>
        private CallResult Call(string name, List<RpcParameter> parameters, List<string> tables, TokenWriter w)
        {
            string routineType = null;
            string version = null;
            using (var command = new MySqlCommand(
                "SELECT ROUTINE_TYPE, CONCAT(CREATED, '/', LAST_ALTERED) FROM information_schema.ROUTINES " +
                "WHERE ROUTINE_SCHEMA = @schema AND ROUTINE_NAME = @name ORDER BY ROUTINE_TYPE DESC LIMIT 1", connection))
            {
                command.Parameters.AddWithValue("@schema", connection.Database);
                command.Parameters.AddWithValue("@name", name);
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        routineType = reader.GetString(0);
                        version = reader.GetString(1);
                    }
                }
            }
            if (routineType == null)
                throw new StandInException(2812, string.Format("Could not find stored procedure '{0}'.", name));
            var routineParameters = RoutineParameters(name, routineType, version);

            var used = new HashSet<RpcParameter>();
            var positional = parameters.Where(p => string.IsNullOrEmpty(p.Name)).ToList();
            foreach (var p in positional)
                p.Name = "@" + (positional.IndexOf(p) < routineParameters.Count ? routineParameters[positional.IndexOf(p)].Name : "?");
            foreach (var p in parameters.Where(p => p.Value is TvpValue))
            {
                FillTable(p.PlainName, (TvpValue)p.Value, tables);
                used.Add(p);
            }

            var arguments = new List<string>();
            var values = new List<MySqlParameter>();
            var setup = new List<string>();
            var outputs = new List<KeyValuePair<RpcParameter, string>>();
            string returnVariable = null;
            for (int i = 0; i < routineParameters.Count; i++)
            {
                var rp = routineParameters[i];
                var caller = parameters.FirstOrDefault(p => !used.Contains(p) && Matches(p.PlainName, rp.Name));
                if (caller != null)
                    used.Add(caller);
                if (rp.Mode == "IN")
                {
                    // An IN parameter the caller did not supply gets NULL. SQL Server would use
                    // the parameter's declared default, or fail with error 201 if it has none.
                    if (caller == null)
                        arguments.Add("NULL");
                    else
                    {
                        arguments.Add("@__p" + i);
                        values.Add(new MySqlParameter("@__p" + i, caller.Value));
                    }
                    continue;
                }
                string variable = "@__o" + i;
                arguments.Add(variable);
                if (caller != null && rp.Mode == "INOUT")
                {
                    setup.Add(string.Format("SET {0} = @__p{1}", variable, i));
                    values.Add(new MySqlParameter("@__p" + i, caller.Value));
                }
                else
                    setup.Add(string.Format("SET {0} = NULL", variable));
                if (caller != null)
                {
                    if (caller.IsOutput)
                        outputs.Add(new KeyValuePair<RpcParameter, string>(caller, variable));
                }
                else if (string.Equals(rp.Name, "RETURN_VALUE", StringComparison.OrdinalIgnoreCase))
                    returnVariable = variable;
            }
            var unknown = parameters.FirstOrDefault(p => !used.Contains(p));
            if (unknown != null)
                throw new StandInException(8145, string.Format("{0} is not a parameter for procedure {1}.", unknown.Name, name));

            if (routineType == "FUNCTION")
                return CallFunction(name, arguments, values);

            if (setup.Count > 0)
                NonQuery(string.Join("; ", setup), values);
            using (var command = new MySqlCommand(string.Format("CALL `{0}`({1})", name, string.Join(", ", arguments)), connection))
            {
                command.Parameters.AddRange(values.Select(v => v.Clone()).ToArray());
                using (var reader = command.ExecuteReader())
                {
                    WriteResults(reader, w, TokenWriter.DoneInProc);
                    // The rows the procedure's statements changed, which SQL Server reports and ExecuteNonQuery returns.
                    if (reader.RecordsAffected > 0)
                        w.WriteDone(TokenWriter.DoneInProc, (ushort)(TokenWriter.DoneMore | TokenWriter.DoneCount), reader.RecordsAffected, 0xC3);
                }
            }

            var variables = outputs.Select(o => o.Value).ToList();
            if (returnVariable != null)
                variables.Add(returnVariable);
            object[] results = new object[variables.Count];
            if (variables.Count > 0)
            {
                using (var command = new MySqlCommand("SELECT " + string.Join(", ", variables), connection))
                using (var reader = command.ExecuteReader())
                {
                    reader.Read();
                    reader.GetValues(results);
                }
            }
            var result = new CallResult();
            object returnValue = returnVariable == null ? null : results[results.Length - 1];
            result.ReturnValue = returnValue == null || returnValue is DBNull ? 0 : Convert.ToInt32(returnValue);
            for (int i = 0; i < outputs.Count; i++)
                result.Outputs.Add(new KeyValuePair<RpcParameter, object>(outputs[i].Key, results[i]));
            return result;
        }

        private CallResult CallFunction(string name, List<string> arguments, List<MySqlParameter> values)
        {
            using (var command = new MySqlCommand(string.Format("SELECT `{0}`({1})", name, string.Join(", ", arguments)), connection))
            {
                command.Parameters.AddRange(values.ToArray());
                using (var reader = command.ExecuteReader())
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                        rows.Add(new[] { reader.GetValue(0) });
                    return new CallResult
                    {
                        IsFunction = true,
                        FunctionType = ResultTypes.Of((MySqlDbColumn)reader.GetColumnSchema()[0], rows, 0),
                        FunctionValue = rows.Count == 0 ? DBNull.Value : rows[0][0]
                    };
                }
            }
        }

        private static void WriteReturnValue(TokenWriter w, int ordinal, string name, byte status, TdsType type, object value)
        {
            w.Byte(TokenWriter.ReturnValue);
            w.UShort(ordinal);
            w.BVarChar(name);
            w.Byte(status);
            w.Int(0);
            w.UShort(0x01);
            type.Write(w);
            type.WriteValue(w, value);
        }

        private static bool Matches(string callerName, string procedureName)
        {
            // The "p_" prefix also lets a caller name match a parameter, which SQL Server does not
            // allow: caller @id reaches a parameter named p_id.
            return string.Equals(callerName, procedureName, StringComparison.OrdinalIgnoreCase)
                || string.Equals("p_" + callerName, procedureName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A table-valued parameter becomes a temporary table of the parameter's name, shaped like its type's table.</summary>
        private void FillTable(string table, TvpValue tvp, List<string> tables)
        {
            NonQuery("DROP TEMPORARY TABLE IF EXISTS `" + table + "`");
            string type = PlainName(tvp.TypeName ?? "");
            // A table sent without its type name takes, on SQL Server, the type the procedure declares; the scripts
            // declare none, so a one-column table is taken as the list type of its column.
            if (type.Length == 0 && tvp.Columns.Count == 1)
            {
                byte column = tvp.Columns[0].Type.Type;
                type = column == TdsType.Guid ? "typeGuidList"
                    : column == TdsType.IntN || column == TdsType.Int4 || column == TdsType.Int2 || column == TdsType.Int1 || column == TdsType.Int8 ? "typeIntList"
                    : "typeStringList";
            }
            NonQuery(string.Format("CREATE TEMPORARY TABLE `{0}` LIKE `{1}`", table, type));
            tables.Add(table);
            foreach (var row in tvp.Rows)
            {
                var values = row.Select((v, i) => new MySqlParameter("@v" + i, v)).ToList();
                NonQuery(string.Format("INSERT INTO `{0}` VALUES ({1})", table, string.Join(", ", values.Select(v => v.ParameterName))), values);
            }
        }

        /// <summary>Every result set of the reader as COLMETADATA, ROWs and a done token with its row count.</summary>
        private static void WriteResults(MySqlDataReader reader, TokenWriter w, byte doneToken)
        {
            do
            {
                if (reader.FieldCount == 0)
                    continue;
                var columns = reader.GetColumnSchema().Cast<MySqlDbColumn>().ToList();
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                var types = columns.Select((c, i) => ResultTypes.Of(c, rows, i)).ToList();

                w.Byte(TokenWriter.ColMetadata);
                w.UShort(columns.Count);
                for (int i = 0; i < columns.Count; i++)
                {
                    w.Int(0);
                    w.UShort(0x01);
                    types[i].Write(w);
                    w.BVarChar(columns[i].ColumnName);
                }
                foreach (var row in rows)
                {
                    w.Byte(TokenWriter.Row);
                    for (int i = 0; i < row.Length; i++)
                        types[i].WriteValue(w, row[i]);
                }
                w.WriteDone(doneToken, (ushort)(TokenWriter.DoneMore | TokenWriter.DoneCount), rows.Count);
            } while (reader.NextResult());
        }

        private static void WriteError(TokenWriter w, Exception e, string procedure)
        {
            var mysql = e as MySqlException;
            var standIn = e as StandInException;
            // MariaDB errors keep MariaDB's own numbers, so a duplicate key gives 1062, not SQL
            // Server's 2627 or 2601. Any other exception gives 50000.
            int number = mysql != null ? mysql.Number : standIn != null ? standIn.Number : ErrorNumberOther;
            w.WriteError(number, e.Message, procedure);
        }
    }

    /// <summary>An error the stand-in itself raises, with SQL Server's number for it.</summary>
    internal sealed class StandInException : Exception
    {
        public StandInException(int number, string message) : base(message)
        {
            Number = number;
        }

        public int Number { get; private set; }
    }
}
