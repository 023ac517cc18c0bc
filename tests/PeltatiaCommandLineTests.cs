/*
 * Runs the program's command-line upload against a DALI bus simulator started as a child process,
 * then reads the simulator's saved state to check what each gear ended up holding.
 * SimulatorProcess owns that process and its temporary folder: the constructor returns only after
 * the simulator prints READY, Gear and Byte look values up in the state file, and Dispose kills
 * the process before deleting the folder. Run reaches the program's internal argument parser and
 * upload class by reflection, hands a parse error code straight back and otherwise returns the
 * upload's code. Each test makes its own simulator, and where it runs two uploads on one, the
 * second sees the first one's writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using driver_config_common;
using driver_config_common.src.CommandLine;
using driver_config_common.src.Driver.IO;
using driver_config_common.src.Driver.ParameterMaps;
using driver_config_common.src.DriverInterfaces.NFC;
using driver_config_common.src.DriverInterfaces.NFC.Bootstrappers;
using driver_config_common.src.Ports.USB;
using Elvotra;
using FenviNor;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The simulator program serving the adapter protocol on a pseudo-terminal whose path contains
    /// COM, as PELTATIA's -p option takes it.
    /// </summary>
    sealed class SimulatorProcess : IDisposable
    {
        /// <summary>
        /// The child process; Dispose kills it if it still runs and waits for it before the folder
        /// is removed.
        /// </summary>
        readonly Process process;
        /// <summary>
        /// A fresh folder per instance, named from a GUID, so simulators of different tests never
        /// share ports or state; it holds both port paths and the state file.
        /// </summary>
        readonly string folder;
        public string PortPath { get; }
        public string StatePath { get; }
        // a second connection to the same bus, for the DALI logger
        public string LoggerPortPath { get; }

        /// <summary>
        /// Starts the simulator with the bus file, two ports on one bus and the state file path,
        /// then blocks on its first output line, so tests use the ports only after this returns. If
        /// the simulator exits without writing, ReadLine gives null and the StartsWith assertion
        /// fails.
        /// </summary>
        public SimulatorProcess(string busFile)
        {
            folder = Path.Combine(Path.GetTempPath(), "dali-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            PortPath = Path.Combine(folder, "COM_SIM");
            StatePath = Path.Combine(folder, "state.json");
            LoggerPortPath = Path.Combine(folder, "COM_LOG");
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
            };
            // Path.Combine drops the earlier parts when busFile is rooted, so a full path such as
            // the temporary bus file of the verify-failure test is used as it stands, while a bare
            // name resolves under the data folder.
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "DaliBusSimulator.dll"), "--bus",
                Path.Combine(AppContext.BaseDirectory, "data", busFile), "--port", PortPath, "--port", LoggerPortPath, "--save", StatePath })
            {
                // ArgumentList passes each element as its own argument, so paths with spaces need
                // no quoting.
                start.ArgumentList.Add(a);
            }
            process = Process.Start(start);
            string line = process.StandardOutput.ReadLine();
            Assert.StartsWith("READY", line);
        }

        /// <summary>
        /// Rereads the state file on every call, so it shows what the simulator saved last, and
        /// takes the first gear matching both serial and short address. A null shortAddress matches
        /// gear whose shortAddress is null or absent, since the int? cast of either gives null;
        /// First throws when no gear matches.
        /// </summary>
        public JToken Gear(long serial, int? shortAddress)
        {
            var state = JObject.Parse(File.ReadAllText(StatePath));
            return state["gear"].First(g => (long)g["serial"] == serial && (int?)g["shortAddress"] == shortAddress);
        }

        /// <summary>
        /// One byte of a memory bank, found by its number, at the given index. Tests build 16-bit
        /// values from two calls as low | high &lt;&lt; 8, the shift binding tighter than the or.
        /// </summary>
        public static int Byte(JToken gear, int bank, int location)
        {
            return (int)gear["banks"].First(b => (int)b["number"] == bank)["bytes"][location];
        }

        public void Dispose()
        {
            // Only a running process is killed; WaitForExit then makes sure it has let go of the
            // folder before the recursive delete.
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit();
            Directory.Delete(folder, true);
        }
    }

    public class PeltatiaCommandLineTests
    {
        static string Example(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "InstallationConfigFiles", "examples", name);
        }

        // Parses the arguments and runs the upload with the objects the program builds for it.
        // ParseProgramArgs and CommandLineUpload are internal to the program, hence reflection.
        static ProgramReturnCodes Run(params string[] args)
        {
            // Any public type of the program's assembly leads to it; the internal types are then
            // found by name.
            var assembly = typeof(ProgramReturnCodes).Assembly;
            var console = new ColoredConsole();
            var argsType = assembly.GetType("Elvotra.ParseProgramArgs");
            // args goes inside a new object array because a string array passed alone to Invoke
            // would be taken as the whole parameter list, one string per parameter.
            object parsed = argsType.GetMethod("ParseArg").Invoke(Activator.CreateInstance(argsType, console), new object[] { args });
            var code = (ProgramReturnCodes)parsed.GetType().GetField("errorCode").GetValue(parsed);
            // A failed parse ends the run here with the parser's code, before any port watcher is
            // built.
            if (code != ProgramReturnCodes.SUCCESS)
            {
                return code;
            }

            // The same names and version as the window tests use, so both read the same
            // installation config files.
            var fileNames = new FileNames("PELTATIA", new Version(1, 0), new PELTATIANames());
            var parameterMapLoader = new ParameterMapLoader(fileNames.InstallationConfigFilesPath);
            var uploadType = assembly.GetType("PELTATIA.CommandLineUpload");
            // App's watcher: USB DALI adapters and NFC readers
            var tagFactory = new ElvotraTagFactory(new STBootstrapperFactory(new BootstrapParameterLoaderFactory(parameterMapLoader)));
            // Activator picks a constructor by the runtime types of these six arguments, so their
            // number and order must follow CommandLineUpload's constructor.
            object upload = Activator.CreateInstance(uploadType, new PortWatcher(new USBWatcher(), tagFactory), new Parser(),
                new FileObjectStore(fileNames), new FileObjectDependentFactory(parameterMapLoader), parameterMapLoader, console);
            // The parsed arguments object is the single parameter; the boxed return value is cast
            // back to the code.
            return (ProgramReturnCodes)uploadType.GetMethod("CommandLineApp").Invoke(upload, new[] { parsed });
        }

        [Fact]
        public void UploadToOneAddress_WritesAndVerifiesSingleChannelDriver()
        {
            using var sim = new SimulatorProcess("peltatia-single.json");

            Assert.Equal(ProgramReturnCodes.SUCCESS, Run(Example("single-channel.json"), "-p", sim.PortPath, "-a", "3"));

            var gear = sim.Gear(100001, 3);
            Assert.Equal(200, (int)gear["levels"]["powerOn"]);
            Assert.Equal(20, (int)gear["levels"]["min"]);
            // A little-endian pair in bank 5: bytes 188 and 2 give 188 | 2 << 8 = 188 + 512 = 700.
            Assert.Equal(700, SimulatorProcess.Byte(gear, 5, 3) | SimulatorProcess.Byte(gear, 5, 4) << 8);
            // Only the two lowest bits are compared, so the rest of that byte may hold anything.
            Assert.Equal(1, SimulatorProcess.Byte(gear, 5, 6) & 3);
            Assert.Equal(200, SimulatorProcess.Byte(gear, 5, 12));
            // 1050 is 26 | 4 << 8 = 26 + 1024.
            Assert.Equal(1050, SimulatorProcess.Byte(gear, 5, 20) | SimulatorProcess.Byte(gear, 5, 21) << 8);
        }

        [Fact]
        public void UploadToBothAddresses_SwitchesModeOfTwoChannelDriver()
        {
            using var sim = new SimulatorProcess("peltatia-two-channel.json");

            // -a 5,6 gives one address per channel for the two-channel independent example.
            Assert.Equal(ProgramReturnCodes.SUCCESS, Run(Example("two-channel-independent.json"), "-p", sim.PortPath, "-a", "5,6"));
            Assert.Equal(150, (int)sim.Gear(200001, 5)["levels"]["systemFailure"]);
            Assert.Equal(100, (int)sim.Gear(200001, 6)["levels"]["powerOn"]);
            // Byte 7 of bank 1 is 0 after the independent upload and 1 after the one-address
            // upload, so the second run must have switched the driver's mode.
            Assert.Equal(0, SimulatorProcess.Byte(sim.Gear(200001, 5), 1, 7));
            // 800 is 32 | 3 << 8 = 32 + 768.
            Assert.Equal(800, SimulatorProcess.Byte(sim.Gear(200001, 5), 7, 17) | SimulatorProcess.Byte(sim.Gear(200001, 5), 7, 18) << 8);

            // Same simulator, so this upload starts from the state the first one left.
            Assert.Equal(ProgramReturnCodes.SUCCESS, Run(Example("two-channel-one-address.json"), "-p", sim.PortPath, "-a", "5,6"));
            Assert.Equal(1, SimulatorProcess.Byte(sim.Gear(200001, 5), 1, 7));
            Assert.Equal(180, (int)sim.Gear(200001, 5)["levels"]["powerOn"]);
        }

        [Fact]
        public void ScanUpload_WritesEveryCompatibleDriverOnly()
        {
            using var sim = new SimulatorProcess("peltatia-scan.json");

            Assert.Equal(ProgramReturnCodes.SUCCESS, Run(Example("single-channel.json"), "-p", sim.PortPath, "-s"));

            Assert.Equal(200, (int)sim.Gear(100002, 1)["levels"]["powerOn"]);
            Assert.Equal(200, (int)sim.Gear(100003, 2)["levels"]["powerOn"]);
            // Gear 200002 keeps 254, so the scan skipped the driver the single-channel file does
            // not fit.
            Assert.Equal(254, (int)sim.Gear(200002, 7)["levels"]["powerOn"]);
        }

        [Fact]
        public void ScanUpload_LeavesUnaddressedGearAlone_WithAssignAddressesAndWritesIt()
        {
            using var sim = new SimulatorProcess("peltatia-unaddressed.json");

            Assert.Equal(ProgramReturnCodes.SUCCESS, Run(Example("single-channel.json"), "-p", sim.PortPath, "-s"));
            // Without -x only addressed gear is written; gear 100005 has no short address and
            // keeps 254.
            Assert.Equal(200, (int)sim.Gear(100004, 0)["levels"]["powerOn"]);
            Assert.Equal(254, (int)sim.Gear(100005, null)["levels"]["powerOn"]);

            // With -x the scan gives unaddressed gear a short address; 100005 gets 1 and is then
            // written, while 100004 at 0 keeps the value of the first run.
            Assert.Equal(ProgramReturnCodes.SUCCESS, Run(Example("single-channel.json"), "-p", sim.PortPath, "-s", "-x"));

            var programmed = sim.Gear(100005, 1);
            Assert.Equal(200, (int)programmed["levels"]["powerOn"]);
            Assert.Equal(200, (int)sim.Gear(100004, 0)["levels"]["powerOn"]);
        }

        [Fact]
        public void ErrorCodes_ForFilePortAndDriverFaults()
        {
            // A temporary file cut off inside its first JSON value, so it cannot be parsed.
            string broken = Path.GetTempFileName();
            File.WriteAllText(broken, "{ \"Gtin\": ");
            try
            {
                // All six runs share one simulator, so each starts from whatever the earlier ones
                // left.
                using var sim = new SimulatorProcess("peltatia-two-channel.json");

                // missing.json is expected not to exist; then the broken file, the single-channel
                // file on the two-channel gear at 5, address 9 where nothing answers, a
                // two-channel file with one address, and a port path no simulator opened.
                Assert.Equal(ProgramReturnCodes.ERROR_FILE_NOT_FOUND, Run(Example("missing.json"), "-p", sim.PortPath, "-a", "5"));
                Assert.Equal(ProgramReturnCodes.ERROR_ILLEGAL_CONFIGURATION_FILE, Run(broken, "-p", sim.PortPath, "-a", "5"));
                Assert.Equal(ProgramReturnCodes.ERROR_DEVICE_NOT_COMPATIBLE, Run(Example("single-channel.json"), "-p", sim.PortPath, "-a", "5"));
                Assert.Equal(ProgramReturnCodes.ERROR_NO_RESPONSE, Run(Example("two-channel-independent.json"), "-p", sim.PortPath, "-a", "9"));
                Assert.Equal(ProgramReturnCodes.ERROR_ADDRESS_COUNT_DOES_NOT_MATCH, Run(Example("two-channel-independent.json"), "-p", sim.PortPath, "-a", "5"));
                Assert.Equal(ProgramReturnCodes.ERROR_PORT_NOT_AVAILABLE, Run(Example("two-channel-independent.json"), "-p", sim.PortPath + "_MISSING", "-a", "5,6"));
            }
            finally
            {
                // In finally so a failed assertion leaves no file behind; the simulator is already
                // disposed at the end of the try block.
                File.Delete(broken);
            }
        }

        [Fact]
        public void Upload_GearHoldsOtherValueAfterIt_WindowAndCommandLineReportVerifyFailure()
        {
            // The gear takes no minimum level below its physical minimum 50; the file's is 20.
            string bus = Path.GetTempFileName();
            // Copies the single-channel bus file with a raised physical minimum for its first gear
            // into a temporary file that SimulatorProcess takes as a full path.
            var busFile = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "peltatia-single.json")));
            busFile["gear"][0]["levels"]["physicalMinimum"] = 50;
            File.WriteAllText(bus, busFile.ToString());
            try
            {
                using var sim = new SimulatorProcess(bus);

                // The upload writes min 20 but the gear keeps 50, so verification fails with its
                // own code.
                Assert.Equal(ProgramReturnCodes.ERROR_VERIFY_FAILED, Run(Example("single-channel.json"), "-p", sim.PortPath, "-a", "3"));
                Assert.Equal(50, (int)sim.Gear(100001, 3)["levels"]["min"]);

                // The window tests' view model on a second connection to the same simulator, to
                // see the window path report the same failure.
                var window = new PeltatiaMainWindowTests.Window(new driver_config_common.Ports.PortSerial(sim.PortPath));
                window.Call("ScanDevicesButtonPressed", true, true);
                window.Show(Example("single-channel.json"));
                window.Call("UploadButtonPressed");
                Assert.Contains("Verifying...", window.Log);
                Assert.Equal("Upload failed", window.Log.Last());
            }
            finally
            {
                File.Delete(bus);
            }
        }
    }
}
