using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using driver_config_common;
using driver_config_common.src.Updating;
using Elvotra;
using FenviNor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The program's files with the installation config folder replaced by one whose update
    /// settings point at the given local port.
    /// </summary>
    sealed class UpdateFileNames : IFileNames
    {
        public UpdateFileNames(string folder, int port, Version appVersion)
        {
            InstallationConfigFilesPath = folder;
            AppVersion = appVersion;
            File.WriteAllText(Path.Combine(folder, "UpdateSettings.json"), "{ \"UpdateAddress\": \"http://localhost:" + port + "/\" }");
        }

        public string InstallationConfigFilesPath { get; }
        public string LogFilesPath => InstallationConfigFilesPath;
        public Version AppVersion { get; }
    }

    public class PeltatiaUpdateTests
    {
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // serverVersion null: no server answers at the address
        [Theory]
        [InlineData("1.3.0.0", ProgramReturnCodes.SUCCESS)]
        [InlineData("1.4", ProgramReturnCodes.INFO_UPDATE_AVAILABLE)]
        [InlineData(null, ProgramReturnCodes.ERROR_QUERY_UPDATE_INFO)]
        public void UpdateCheck_AgainstUpdateServer(string serverVersion, ProgramReturnCodes expected)
        {
            string folder = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            int port = FreePort();
            Process server = null;
            try
            {
                if (serverVersion != null)
                {
                    string versions = Path.Combine(folder, "versions.json");
                    File.WriteAllText(versions, "{ \"Versions\": { \"TCI Configurator\": \"" + serverVersion + "\" } }");
                    var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
                    foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "UpdateServer.dll"), "--versions", versions, "--port", port.ToString() })
                    {
                        start.ArgumentList.Add(a);
                    }
                    server = Process.Start(start);
                    Assert.StartsWith("READY", server.StandardOutput.ReadLine());
                }
                var fileNames = new UpdateFileNames(folder, port, new Version(1, 3));
                var appNames = new PELTATIANames();

                UpdateCheckResult result = new Updater(fileNames, new LockingDispatcher(), appNames, new UpdateInquirer(fileNames, appNames)).CheckForUpdates();

                Assert.Equal(expected, (ProgramReturnCodes)(int)result);
            }
            finally
            {
                server?.Kill();
                server?.WaitForExit();
                Directory.Delete(folder, true);
            }
        }
    }
}
