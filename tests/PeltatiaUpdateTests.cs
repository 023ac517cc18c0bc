/*
 * UpdateServerProcess runs a separate update server through dotnet on the port named in the
 * shipped UpdateSettings.json. It feeds the server a temporary versions file that lists the newest
 * version under the program's app name, or lists nothing. The constructor returns only once the
 * server prints a line starting with READY; Dispose kills the server and deletes the file. The
 * tests build the Updater as the application does for version 1.3, then check the return code of a
 * one-off check and the message of a background check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using driver_config_common;
using driver_config_common.src.CommandLine;
using driver_config_common.src.Updating;
using Elvotra;
using FenviNor;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The update server stand-in on the port that the shipped UpdateSettings.json names,
    /// answering with the given newest version of the program, or not knowing it (null).
    /// </summary>
    sealed class UpdateServerProcess : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// GetTempFileName creates the file empty; the constructor overwrites it with the versions
        /// JSON and Dispose deletes it.
        /// </summary>
        readonly string versions = Path.GetTempFileName();

        public UpdateServerProcess(string newest)
        {
            string settings = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "InstallationConfigFiles", "UpdateSettings.json"));
            // Only the port is taken from UpdateAddress and passed to the server with --port.
            int port = new Uri((string)JObject.Parse(settings)["UpdateAddress"]).Port;
            var known = new JObject();
            if (newest != null)
            {
                known[new PELTATIANames().AppName] = newest;
            }
            File.WriteAllText(versions, new JObject { ["Versions"] = known }.ToString());
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "UpdateServer.dll"), "--versions", versions, "--port", port.ToString() })
            {
                start.ArgumentList.Add(a);
            }
            process = Process.Start(start);
            // Blocks until the server's first output line; if the server exits without printing,
            // ReadLine gives null and the assertion fails.
            Assert.StartsWith("READY", process.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // Kill comes before WaitForExit, so the process is gone before the next test starts a
            // server on the same port.
            process.Kill();
            process.WaitForExit();
            File.Delete(versions);
        }
    }

    public class PeltatiaUpdateTests
    {
        // The objects App builds for the check, for a program of version 1.3
        static Updater Updater()
        {
            var appNames = new PELTATIANames();
            // Version 1.3 is what the server's answer is compared with.
            var fileNames = new FileNames("PELTATIA", new Version(1, 3), appNames);
            return new Updater(fileNames, new LockingDispatcher(), appNames, new UpdateInquirer(fileNames, appNames));
        }

        // newest null: the server does not know the program
        [Theory]
        [InlineData("1.3.0.0", ProgramReturnCodes.SUCCESS)]
        [InlineData("1.4", ProgramReturnCodes.INFO_UPDATE_AVAILABLE)]
        [InlineData(null, ProgramReturnCodes.ERROR_QUERY_UPDATE_INFO)]
        public void OnlyCheckForUpdates_AsAppRunsIt_ReturnsTheCheckOutcome(string newest, ProgramReturnCodes expected)
        {
            using var server = new UpdateServerProcess(newest);
            // ParseProgramArgs is internal to the program, hence reflection.
            var argsType = typeof(ProgramReturnCodes).Assembly.GetType("Elvotra.ParseProgramArgs");
            object parsed = argsType.GetMethod("ParseArg").Invoke(Activator.CreateInstance(argsType, new ColoredConsole()),
                new object[] { new[] { "--onlyCheckForUpdates" } });
            // Confirms that the option sets the flag for this mode before the check itself runs.
            Assert.True((bool)parsed.GetType().GetField("checkForUpdates").GetValue(parsed));

            Assert.Equal(expected, (ProgramReturnCodes)Updater().CheckForUpdates());
        }

        // The window starts this check in its constructor, which reaches WPF.
        [Fact]
        public void BackgroundCheck_AsTheWindowStartsIt_ReportsNewerVersion()
        {
            using var server = new UpdateServerProcess("1.4");
            using var reported = new ManualResetEventSlim();
            string message = null;

            Updater().CheckForUpdatesInBackground(text =>
            {
                message = text;
                reported.Set();
            });

            // The callback is not awaited, so the event marks that it was called; if it is not
            // called within 20 seconds the test fails.
            Assert.True(reported.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal("TCI Configurator 1.4 is available (running 1.3)", message);
        }
    }
}
