// Stand-in for SQL Server: listens for SqlClient connections and serves each on its own thread.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// A TDS endpoint on 127.0.0.1 that answers SQL Server's clients from a MariaDB database: the client's
    /// Initial Catalog names the MariaDB database, the other connection settings come from mariaDbConnectionString.
    /// </summary>
    public sealed class TdsServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string mariaDbConnectionString;
        private Thread acceptThread;

        /// <summary>port 0 takes a free port; Port tells which.</summary>
        public TdsServer(int port, string mariaDbConnectionString)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.mariaDbConnectionString = mariaDbConnectionString;
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start()
        {
            listener.Start();
            acceptThread = new Thread(Accept) { IsBackground = true, Name = "SqlServerStandIn" };
            acceptThread.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    var session = new TdsSession(client, mariaDbConnectionString);
                    new Thread(session.Run) { IsBackground = true, Name = "SqlServerStandIn session" }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
