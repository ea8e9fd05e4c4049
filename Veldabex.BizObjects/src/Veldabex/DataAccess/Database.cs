using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using log4net;

namespace Veldabex.DataAccess
{
    /// <summary>
    /// The application's SQL Server database: connection string, connections, command timeout,
    /// database time and the check that the database version fits this assembly.
    /// </summary>
    public static class Database
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Database));

        /// <summary>Name of the entry in the configuration file's connectionStrings.</summary>
        public const string ConnectionStringName = "SqlConnString";

        private static string connStringForTesting;
        private static bool versionFetched;
        private static bool dbPresent;
        private static bool dbOk;
        private static string dbVersion;
        private static string failureReason;

        /// <summary>
        /// The connection string: the one set by SetSqlConnectionStringForTesting, else the
        /// connectionStrings entry "SqlConnString"; null when neither exists.
        /// </summary>
        public static string SqlConnString
        {
            get
            {
                if (connStringForTesting != null)
                    return connStringForTesting;
                var setting = ConfigurationManager.ConnectionStrings[ConnectionStringName];
                return setting == null ? null : setting.ConnectionString;
            }
        }

        /// <summary>Seconds a command may run; 30 is the SqlCommand default.</summary>
        public static int CommandTimeout { get; set; } = 30;

        /// <summary>
        /// Uses connString instead of the configured connection string; the version check runs
        /// again against it.
        /// </summary>
        public static void SetSqlConnectionStringForTesting(string connString)
        {
            connStringForTesting = connString;
            versionFetched = false;
            dbOk = false;
        }

        /// <summary>A new, not yet opened connection to the database.</summary>
        public static SqlConnection CreateConnection()
        {
            return new SqlConnection(SqlConnString);
        }

        /// <summary>The database server's current time (GETDATE()).</summary>
        public static DateTime GetDatabaseTime()
        {
            using (var connection = CreateConnection())
            using (var command = new SqlCommand("SELECT GETDATE()", connection) { CommandTimeout = CommandTimeout })
            {
                connection.Open();
                return (DateTime)command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Turns a user's search text into a LIKE pattern that matches anywhere in the value, with
        /// * and ? as the user's wildcards (see DbUtil.WildcardSearch). Null or blank text gives null.
        /// </summary>
        public static string GetSearchFilter(string searchText)
        {
            return DbUtil.WildcardSearch(searchText, true);
        }

        /// <summary>
        /// True when a connection string is configured and the database answered with its
        /// version. Asks the database on first use.
        /// </summary>
        public static bool DBPresent
        {
            get
            {
                if (!versionFetched)
                    FetchDatabaseVersion();
                return dbPresent;
            }
        }

        /// <summary>True after a Check that found the database version among the compatible ones.</summary>
        public static bool DBOk { get { return dbOk; } }

        /// <summary>Why the database is missing or not compatible; null when it is fine.</summary>
        public static string FailureReason { get { return failureReason; } }

        /// <summary>The database version (format 3.2.0.99) read by FetchDatabaseVersion.</summary>
        public static string DBVersion { get { return dbVersion; } }

        /// <summary>
        /// Reads the database version through sp_GetDatabaseVersion (its first column of its first
        /// row). A missing connection string or a failing call leaves DBPresent false.
        /// </summary>
        public static void FetchDatabaseVersion()
        {
            versionFetched = true;
            dbPresent = false;
            dbVersion = null;
            failureReason = null;

            if (string.IsNullOrEmpty(SqlConnString))
            {
                failureReason = string.Format("No connection string '{0}' is configured.", ConnectionStringName);
                log.Warn(failureReason);
                return;
            }

            try
            {
                using (var connection = CreateConnection())
                using (var command = new SqlCommand("sp_GetDatabaseVersion", connection) { CommandType = CommandType.StoredProcedure, CommandTimeout = CommandTimeout })
                {
                    connection.Open();
                    object version = command.ExecuteScalar();
                    dbVersion = version == null || version == DBNull.Value ? null : version.ToString().Trim();
                    dbPresent = true;
                }
            }
            catch (Exception e)
            {
                failureReason = "The database cannot be reached: " + e.Message;
                log.Error(failureReason, e);
            }
        }

        /// <summary>
        /// Sets and returns DBOk: true when the database is present and its version is one of
        /// compatibleVersions; otherwise FailureReason says why.
        /// </summary>
        public static bool Check(string[] compatibleVersions)
        {
            dbOk = false;
            if (!DBPresent)
                return false;

            if (compatibleVersions != null && compatibleVersions.Contains(dbVersion))
            {
                dbOk = true;
                failureReason = null;
            }
            else
            {
                failureReason = string.Format("The database version {0} does not fit this application (expected {1}).",
                    dbVersion ?? "(none)", compatibleVersions == null ? "" : string.Join(", ", compatibleVersions));
                log.Error(failureReason);
            }
            return dbOk;
        }
    }
}
