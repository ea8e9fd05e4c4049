using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using log4net;

namespace Veldabex.DataAccess
{
    /// <summary>
    /// Runs stored procedures (and database functions) with the caller's parameters on one
    /// connection, which is opened on the first call and closed by CloseConnection or Dispose.
    /// A connection handed in by the caller (with its transaction) is used but never closed.
    /// The caller's parameters receive the output values; the procedure's return value is
    /// returned as an int, 0 (ReturnCode.Success) meaning success.
    /// </summary>
    public class DbAccess : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DbAccess));

        public enum ReturnCode
        {
            Success = 0,
        }

        private const string ReturnValueName = "@RETURN_VALUE";

        private SqlConnection connection;
        private readonly SqlTransaction transaction;
        private readonly bool ownsConnection;
        private SqlCommand command;
        private SqlDataReader reader;
        private readonly Dictionary<string, object> outValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DbAccess()
        {
            ownsConnection = true;
        }

        public DbAccess(SqlConnection connection, SqlTransaction transaction)
        {
            this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
            this.transaction = transaction;
        }

        /// <summary>Runs the procedure and returns its return value.</summary>
        public int Execute(string procedureName, IEnumerable<SqlParameter> parameters)
        {
            SqlParameter returnValue = Prepare(procedureName, parameters, CommandType.StoredProcedure);
            Run(c => c.ExecuteNonQuery());
            Finish();
            return ToReturnCode(returnValue.Value);
        }

        /// <summary>
        /// Runs a scalar database function (or procedure) and returns its result, null when it
        /// is NULL.
        /// </summary>
        public int? ExecuteNullableResult(string functionName, IEnumerable<SqlParameter> parameters)
        {
            SqlParameter returnValue = Prepare(functionName, parameters, CommandType.StoredProcedure);
            Run(c => c.ExecuteNonQuery());
            Finish();
            return returnValue.Value == null || returnValue.Value == DBNull.Value ? (int?)null : Convert.ToInt32(returnValue.Value);
        }

        /// <summary>
        /// Runs the procedure and returns the first column of its first row, null when there is
        /// no row or the value is NULL.
        /// </summary>
        public object ExecuteScalar(string procedureName, IEnumerable<SqlParameter> parameters)
        {
            Prepare(procedureName, parameters, CommandType.StoredProcedure);
            object result = Run(c => c.ExecuteScalar());
            Finish();
            return NullForDBNull(result);
        }

        /// <summary>
        /// Evaluates a scalar function (SELECT dbo.fn(@a, @b, ...), arguments in the order of
        /// the parameter list) and returns its result, null when it is NULL.
        /// </summary>
        public object ExecuteScalarFunction(string functionName, IEnumerable<SqlParameter> parameters)
        {
            var list = ToList(parameters);
            Prepare(string.Format("SELECT {0}({1})", QualifiedName(functionName), ArgumentList(list)), list, CommandType.Text);
            object result = Run(c => c.ExecuteScalar());
            Finish();
            return NullForDBNull(result);
        }

        /// <summary>
        /// Fills dataSet from the procedure (or from the SQL text when commandType is Text) and
        /// returns the procedure's return value (0 for text).
        /// </summary>
        public int GetDataSetRows(out DataSet dataSet, string procedureName, IEnumerable<SqlParameter> parameters, CommandType commandType = CommandType.StoredProcedure)
        {
            SqlParameter returnValue = Prepare(procedureName, parameters, commandType);
            dataSet = Fill();
            return ToReturnCode(returnValue.Value);
        }

        /// <summary>Returns the result sets of the procedure; its return value is not looked at.</summary>
        public DataSet GetDataSetRows(string procedureName, IEnumerable<SqlParameter> parameters = null)
        {
            Prepare(procedureName, parameters, CommandType.StoredProcedure);
            return Fill();
        }

        /// <summary>
        /// Fills dataSet with the rows of a table-valued function (SELECT * FROM dbo.fn(@a, ...),
        /// arguments in the order of the parameter list); returns 0.
        /// </summary>
        public int GetDataSetRowsForTableValuedFunction(out DataSet dataSet, string functionName, IEnumerable<SqlParameter> parameters)
        {
            var list = ToList(parameters);
            Prepare(string.Format("SELECT * FROM {0}({1})", QualifiedName(functionName), ArgumentList(list)), list, CommandType.Text);
            dataSet = Fill();
            return (int)ReturnCode.Success;
        }

        /// <summary>
        /// Returns a reader over the procedure's rows. It stays open until the next call on this
        /// object or CloseConnection; output values are set once it is closed.
        /// </summary>
        public SqlDataReader GetDataRows(string procedureName, IEnumerable<SqlParameter> parameters)
        {
            Prepare(procedureName, parameters, CommandType.StoredProcedure);
            reader = Run(c => c.ExecuteReader());
            return reader;
        }

        /// <summary>The value of an output parameter of the last call (DBNull.Value for NULL).</summary>
        public object GetOutParam(string parameterName)
        {
            ReleaseCommand();
            object value;
            if (!outValues.TryGetValue(parameterName, out value))
                throw new ArgumentException("The last call has no output parameter " + parameterName, nameof(parameterName));
            return value;
        }

        /// <summary>Closes an open reader and the connection if this object opened it.</summary>
        public void CloseConnection()
        {
            ReleaseCommand();
            if (ownsConnection && connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }

        public void Dispose()
        {
            CloseConnection();
        }

        private SqlParameter Prepare(string commandText, IEnumerable<SqlParameter> parameters, CommandType commandType)
        {
            ReleaseCommand();
            outValues.Clear();

            if (connection == null)
                connection = Database.CreateConnection();
            if (connection.State != ConnectionState.Open)
                connection.Open();

            command = new SqlCommand(commandText, connection, transaction)
            {
                CommandType = commandType,
                CommandTimeout = Database.CommandTimeout
            };
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    // A parameter without a value reaches the procedure as NULL.
                    if (parameter.Value == null && parameter.Direction != ParameterDirection.Output
                        && parameter.Direction != ParameterDirection.ReturnValue)
                        parameter.Value = DBNull.Value;
                    command.Parameters.Add(parameter);
                }
            }
            var returnValue = new SqlParameter(ReturnValueName, SqlDbType.Int) { Direction = ParameterDirection.ReturnValue };
            if (commandType == CommandType.StoredProcedure)
                command.Parameters.Add(returnValue);
            return returnValue;
        }

        private T Run<T>(Func<SqlCommand, T> action)
        {
            try
            {
                return action(command);
            }
            catch (SqlException e)
            {
                log.Error(string.Format("Error in {0}", command.CommandText), e);
                throw;
            }
        }

        private DataSet Fill()
        {
            var dataSet = new DataSet();
            Run(c =>
            {
                using (var adapter = new SqlDataAdapter(c))
                    return adapter.Fill(dataSet);
            });
            Finish();
            return dataSet;
        }

        // Keeps the output values for GetOutParam and frees the caller's parameters, so that
        // they can be used again in another command.
        private void Finish()
        {
            foreach (SqlParameter parameter in command.Parameters)
            {
                if (parameter.Direction != ParameterDirection.Input)
                    outValues[parameter.ParameterName] = parameter.Value;
            }
            command.Parameters.Clear();
        }

        private void ReleaseCommand()
        {
            if (reader != null)
            {
                reader.Dispose();
                reader = null;
                Finish();
            }
            if (command != null)
            {
                command.Parameters.Clear();
                command.Dispose();
                command = null;
            }
        }

        private static int ToReturnCode(object value)
        {
            return value == null || value == DBNull.Value ? (int)ReturnCode.Success : Convert.ToInt32(value);
        }

        private static object NullForDBNull(object value)
        {
            return value == DBNull.Value ? null : value;
        }

        private static List<SqlParameter> ToList(IEnumerable<SqlParameter> parameters)
        {
            return parameters == null ? new List<SqlParameter>() : parameters.ToList();
        }

        // Functions called in SQL text need a schema.
        private static string QualifiedName(string functionName)
        {
            return functionName.Contains(".") ? functionName : "dbo." + functionName;
        }

        private static string ArgumentList(List<SqlParameter> parameters)
        {
            return string.Join(", ", parameters.Select(p => p.ParameterName.StartsWith("@") ? p.ParameterName : "@" + p.ParameterName));
        }
    }
}
