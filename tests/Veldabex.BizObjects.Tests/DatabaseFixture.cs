using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SqlServerStandIn;
using Veldabex.DataAccess;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    /// <summary>
    /// A fresh MariaDB database made from database/*.sql (in name order, through the mysql client as root over the
    /// local socket), the SQL Server stand-in on a free port of 127.0.0.1 in front of it, and Database's
    /// connection string pointed at the stand-in. Dropped again at the end of the run.
    /// </summary>
    public sealed class DatabaseFixture : IDisposable
    {
        private const string MariaDb = "Server=/run/mysqld/mysqld.sock;Protocol=Unix;User ID=root";

        private readonly TdsServer server;

        public DatabaseFixture()
        {
            DatabaseName = "veldabex_test_" + Process.GetCurrentProcess().Id;
            // Databases of earlier runs whose process is gone (a run that was stopped) are dropped too.
            foreach (var name in Mysql(null, "SHOW DATABASES LIKE 'veldabex\\_test\\_%'").Split('\n').Select(n => n.Trim()))
            {
                int pid;
                if (int.TryParse(name.Substring(Math.Min(name.Length, "veldabex_test_".Length)), out pid) && !ProcessRuns(pid))
                    Mysql(null, "DROP DATABASE IF EXISTS " + name);
            }
            Mysql(null, string.Format("DROP DATABASE IF EXISTS {0}; CREATE DATABASE {0} CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;", DatabaseName));
            foreach (var script in Directory.GetFiles(Path.Combine(RepositoryRoot(), "database"), "*.sql").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
                Mysql(DatabaseName, File.ReadAllText(script), Path.GetFileName(script));

            server = new TdsServer(0, MariaDb);
            server.Start();
            // Enlist=false: under Mono a TransactionScope around SqlClient connections throws when it ends (its
            // System.Transactions rolls back a transaction clone after the commit), so connections stay out of it.
            Database.SetSqlConnectionStringForTesting(string.Format(
                "Data Source=127.0.0.1,{0};Initial Catalog={1};User ID=veldabex;Password=veldabex;Encrypt=false;Enlist=false", server.Port, DatabaseName));
        }

        public string DatabaseName { get; private set; }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            server.Dispose();
            Database.SetSqlConnectionStringForTesting(null);
            Mysql(null, "DROP DATABASE IF EXISTS " + DatabaseName);
        }

        private static bool ProcessRuns(int pid)
        {
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private static string Mysql(string database, string sql, string source = null)
        {
            var start = new ProcessStartInfo("mysql", database == null ? "--batch --skip-column-names" : "--batch --skip-column-names " + database)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(start))
            {
                process.StandardInput.Write(sql);
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEndAsync();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(string.Format("mysql failed on {0}: {1}", source ?? sql, error));
                return output.Result;
            }
        }

        private static string RepositoryRoot()
        {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (directory != null && !File.Exists(Path.Combine(directory.FullName, "Veldabex.sln")))
                directory = directory.Parent;
            if (directory == null)
                throw new InvalidOperationException("Veldabex.sln not found above " + AppDomain.CurrentDomain.BaseDirectory);
            return directory.FullName;
        }
    }

    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
    {
    }
}
