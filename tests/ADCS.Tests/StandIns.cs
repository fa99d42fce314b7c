/*
 * An xUnit class fixture that starts the two Python scripts from the stubs folder. The SQL Server
 * runs on a free loopback port with login sa and AdminPassword. The update service runs on the
 * port of ADCS.exe's configured AdcsServiceUrl. The fixture waits until each accepts connections;
 * a test may stop and restart the update service, and both processes are killed on dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;

namespace ADCS.Tests
{
    /// <summary>
    /// Starts the SQL Server and update service stand-ins of stubs/ for the tests
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public const string AdminPassword = "Adm1n-pw";
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        //The update service's record address, as ADCS.exe reads it
        public readonly Uri ServiceUrl = new Uri(XDocument.Load(Path.Combine(Bin, "ADCS.exe.config"))
            .Descendants("add").Single(a => (string) a.Attribute("key") == "AdcsServiceUrl").Attribute("value").Value);
        public readonly int SqlPort;
        private readonly string _stubs;
        private readonly Process _sqlServer;
        private Process _updateService;

        public StandIns()
        {
            _stubs = Bin;
            // Walks up from the binary folder to the first folder that holds stubs.
            while (!Directory.Exists(Path.Combine(_stubs, "stubs")))
                _stubs = Path.GetDirectoryName(_stubs.TrimEnd(Path.DirectorySeparatorChar));
            // Port 0 makes the OS pick a free port. The listener is stopped again so the SQL
            // Server script can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            SqlPort = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            _sqlServer = Start("sqlserver.py", SqlPort + " sa " + AdminPassword, SqlPort);
            StartUpdateService();
        }

        public void StartUpdateService()
        {
            // Uses the port from ServiceUrl, so the service listens exactly where ADCS.exe will
            // ask.
            _updateService = Start("updateserver.py", ServiceUrl.Port.ToString(), ServiceUrl.Port);
        }

        public void StopUpdateService()
        {
            _updateService.Kill();
            _updateService.WaitForExit();
        }

        private Process Start(string script, string arguments, int port)
        {
            var process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(_stubs, "stubs", script)}\" {arguments}")
                {UseShellExecute = false, RedirectStandardOutput = true});
            // The output is read and discarded, so the script never blocks on a full stdout pipe.
            process.OutputDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            // Tries up to 100 connections, 100 ms apart, which is about ten seconds, before giving
            // up with a TimeoutException.
            for (var tries = 0; tries < 100; tries++, Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("localhost", port))
                        return process;
                }
                catch (SocketException)
                {
                }
            }
            throw new TimeoutException(script + " did not start");
        }

        public void Dispose()
        {
            _sqlServer.Kill();
            _updateService.Kill();
        }
    }
}
