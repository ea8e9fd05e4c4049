// Stand-in for the Vitero virtual classroom service: the command line that starts it.
using System;
using System.Linq;
using System.Threading;

namespace ViteroServerStandIn
{
    public static class Program
    {
        /// <summary>
        /// ViteroServerStandIn.exe PORT REGISTRARNAME REGISTRARPASSWORD CUSTOMERIDS ROOMSIZES (lists comma-separated)
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("Usage: ViteroServerStandIn.exe PORT REGISTRARNAME REGISTRARPASSWORD CUSTOMERIDS ROOMSIZES");
                return 2;
            }
            using (var server = new ViteroServer(args[1], args[2], args[3].Split(',').Select(int.Parse), args[4].Split(',').Select(int.Parse), int.Parse(args[0])))
            {
                server.Start();
                Console.WriteLine("Vitero stand-in listening on {0}", server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
