// Stand-in for SQL Server, for running the converter where no SQL Server can be had. It listens on
// 127.0.0.1 only, speaks the parts of TDS that the converter's System.Data.SqlClient calls use, and
// hands every statement to SQLite: one SQLite file per database in the data folder.
// Usage: dotnet SqlServerStandIn.dll --port 14330 --data ./sqldata
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 14330;
            string dataFolder = "sqldata";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[i + 1]);
                else if (args[i] == "--data")
                    dataFolder = args[i + 1];
            }

            Directory.CreateDirectory(dataFolder);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", data in " + Path.GetFullPath(dataFolder));
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                var session = new TdsSession(client, dataFolder);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }
}
