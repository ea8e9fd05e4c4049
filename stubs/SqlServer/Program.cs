// Stand-in for SQL Server: the command line that starts it.
using System;
using System.Configuration;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>
        /// SqlServerStandIn.exe [--port 14330] [--mariadb "Server=/run/mysqld/mysqld.sock;Protocol=Unix;User ID=root"];
        /// missing arguments are taken from appSettings Port and MariaDb.
        /// </summary>
        public static int Main(string[] args)
        {
            // The default port is 14330, not SQL Server's usual 1433.
            string port = ConfigurationManager.AppSettings["Port"] ?? "14330";
            string mariaDb = ConfigurationManager.AppSettings["MariaDb"] ?? "Server=/run/mysqld/mysqld.sock;Protocol=Unix;User ID=root";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                    port = args[i + 1];
                else if (args[i] == "--mariadb")
                    mariaDb = args[i + 1];
                else
                {
                    Console.Error.WriteLine("Usage: SqlServerStandIn.exe [--port N] [--mariadb CONNECTIONSTRING]");
                    return 2;
                }
            }
            using (var server = new TdsServer(int.Parse(port), mariaDb))
            {
                server.Start();
                Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}", server.Port);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
