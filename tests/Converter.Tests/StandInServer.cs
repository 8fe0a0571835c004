/*
 * Runs an external server process for the StandIn collection. It binds a TcpListener to port 0 to
 * learn a free loopback port and releases it. It then launches the assembly at the StandInPath
 * metadata path with that port and a fresh data folder, blocks until the process writes its first
 * line, and creates ConverterTemp. ConnectionString fills the StandInConnectionString app setting
 * with the port as {0} and the database as {1}. xUnit builds one instance per collection through
 * StandInCollection.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Converter.Common;
using Xunit;

namespace Converter.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/SqlServer) on a free port with an empty data folder,
    /// creates the temporary database through Utils.CreateDb and stops the server afterwards.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly Process process;
        private readonly string dataFolder = TestData.TempFile(string.Empty);
        private readonly int port;

        public StandInServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            this.port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string path = typeof(StandInServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "StandInPath").Value;
            this.process = Process.Start(new ProcessStartInfo("dotnet", "\"" + path + "\" --port " + this.port + " --data \"" + this.dataFolder + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The server writes one line once it listens.
            this.process.StandardOutput.ReadLine();

            this.TempDb = this.ConnectionString("ConverterTemp");
            Utils.CreateDb(new SqlConnectionStringBuilder(this.TempDb));
        }

        public string TempDb { get; private set; }

        public string ConnectionString(string database)
        {
            return string.Format(ConfigurationManager.AppSettings["StandInConnectionString"], this.port, database);
        }

        public void Dispose()
        {
            // Pooled connections are cleared before the process is killed, and the data folder is
            // deleted only after the process has exited.
            SqlConnection.ClearAllPools();
            this.process.Kill();
            this.process.WaitForExit();
            Directory.Delete(this.dataFolder, true);
        }
    }

    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandInServer>
    {
    }
}
