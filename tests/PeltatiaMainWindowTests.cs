/*
 * Drives the main window's view model through reflection, against the bus simulator, a
 * folder-backed NFC reader or no port at all, and checks the status log, the scanned bus items and
 * what the simulator saved. Window makes the view model without running its constructor, fills the
 * private fields the handlers read and gives access to fields, properties and methods by name;
 * Show places a configuration where the upload code looks for it. Tests call the button handlers
 * directly, mostly in the order scan, show, upload. Automatic mode runs on a worker task until its
 * log shows the expected lines, then is switched off and must end without an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using driver_config_common;
using driver_config_common.Ports;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.IO;
using driver_config_common.src.Driver.ParameterMaps;
using driver_config_common.src.DriverInterfaces;
using driver_config_common.src.DriverInterfaces.NFC;
using driver_config_common.src.DriverInterfaces.NFC.Bootstrappers;
using driver_config_common.src.MVVM;
using Elvotra;
using FenviNor;
using FenviNor.ViewModels.Controls;
using PELTATIA;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The main window's view model on the simulator. Its constructor reaches WPF (the config file
    /// error dialogs), so it is made without it and given the objects App hands in; the handlers
    /// run where their path loads no WPF type, the methods below them where it does.
    /// </summary>
    // Both classes use the one tag folder of the file reader.
    [Collection("NFC tag folder")]
    public class PeltatiaMainWindowTests
    {
        /// <summary>
        /// Instance members, public or not; static members are not found with these flags.
        /// </summary>
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Assembly Program = typeof(ProgramReturnCodes).Assembly;

        /// <summary>
        /// Runs each dispatched action at once on the calling thread, so a handler's log lines and
        /// list changes are in place when Call returns and no UI thread is needed.
        /// </summary>
        sealed class SyncDispatcher : IDispatcher
        {
            public void Dispatch(Action action)
            {
                action();
            }
        }

        internal sealed class Window
        {
            public readonly object Model;
            readonly Type type;

            /// <summary>
            /// GetUninitializedObject skips the constructor and every field initializer, so each
            /// field a tested handler uses has to be set here or stays null. The port may be null
            /// for tests that only load and save files; SelectedPort is then never set.
            /// </summary>
            public Window(ICompatiblePort port)
            {
                // throwOnError makes a renamed type fail here instead of giving null later.
                type = Program.GetType("PELTATIA.MainWindowViewModel", true);
                Model = RuntimeHelpers.GetUninitializedObject(type);
                var fileNames = new FileNames("PELTATIA", new Version(1, 0), new PELTATIANames());
                var mapLoader = new ParameterMapLoader(fileNames.InstallationConfigFilesPath);
                var files = new FileObjectStore(fileNames);
                // The store's files are loaded before the product description provider and the
                // store below are made from it.
                files.LoadFiles();
                var factory = new FileObjectDependentFactory(mapLoader);
                var availableModes = new AvailableModeCalculator();
                // true admits a non-public parameterless constructor.
                object peltatiaFactory = Activator.CreateInstance(Program.GetType("FenviNor.PELTATIAFileObjectDependentFactory", true), true);
                Set("dispatcher", new SyncDispatcher());
                Set("fileObjects", files);
                Set("ioParser", new Parser());
                Set("peltatiaFileObjectDependentFactory", peltatiaFactory);
                Set("parameterMapLoader", mapLoader);
                Set("bufferWriteOptimizer", new BufferWriteOptimizer(4));
                Set("outputStatusProvider", Activator.CreateInstance(Program.GetType("FenviNor.DaliCurrentDriverOutputStatusProvider", true), true));
                Set("driverModeFinder", new DriverModeFinder());
                Set("availableModeCalculator", availableModes);
                Set("productDescriptionProvider", factory.CreateProductDescriptionProvider(files));
                Set("txInfoStore", factory.CreateStore(files));
                // StatusLog is set through the field behind its auto-property, so the log starts
                // empty rather than null.
                Set("<StatusLog>k__BackingField", new System.Collections.ObjectModel.ObservableCollection<StatusInfo>());
                // These go through the property setters, so whatever the setters do runs as it
                // would in the window; an index of -1 means nothing is selected.
                Property("DaliBusItems", new List<DisplayableDaliBusItem>());
                Property("AddressSelectedIndex", -1);
                Property("SelectedPort", port);
            }

            public void Set(string field, object value)
            {
                // GetField gives null for an unknown name, so a misspelt field ends in a
                // NullReferenceException here.
                type.GetField(field, Members).SetValue(Model, value);
            }

            public object Get(string field)
            {
                return type.GetField(field, Members).GetValue(Model);
            }

            /// <summary>
            /// Sets the property only for a non-null value, then returns its current value; passing
            /// null only reads, and no property can be set to null through here.
            /// </summary>
            public object Property(string name, object value = null)
            {
                var property = type.GetProperty(name, Members);
                if (value != null)
                {
                    property.SetValue(Model, value);
                }
                return property.GetValue(Model);
            }

            public object Call(string method, params object[] args)
            {
                try
                {
                    // GetMethod looks up by name alone, so the method must not be overloaded, or
                    // the lookup throws.
                    return type.GetMethod(method, Members).Invoke(Model, args);
                }
                catch (TargetInvocationException e)
                {
                    // Rethrows the handler's own exception so a failing test shows it rather than
                    // the reflection wrapper; its stack trace then starts here.
                    throw e.InnerException;
                }
            }

            /// <summary>
            /// The text of every status line in order, copied into a new list so later log changes
            /// do not alter it.
            /// </summary>
            public List<string> Log => ((IEnumerable<StatusInfo>)Property("StatusLog")).Select(s => s.Text).ToList();

            public List<DisplayableDaliBusItem> BusItems => (List<DisplayableDaliBusItem>)Property("DaliBusItems");

            // A saved configuration as the Load button shows it, below the parameter views.
            public void Show(string file)
            {
                // LoadConfiguration gives null when loading fails, as the broken-file test shows.
                object loaded = Call("LoadConfiguration", file);
                Assert.NotNull(loaded);
                // The first three public fields of the result are taken as driver info, product
                // description and configuration.
                var fields = loaded.GetType().GetFields();
                Show(fields[0].GetValue(loaded), fields[1].GetValue(loaded), fields[2].GetValue(loaded));
            }

            // A configuration as ShowConfiguration shows it, below the parameter views.
            public void Show(object info, object product, object config)
            {
                // The info goes through its property setter, while the product description and
                // configuration go straight into their fields.
                Property("CurrentInfo", info);
                Set("displayedProductDescription", product);
                Set("displayedConfig", config);
            }

            /// <summary>
            /// The configuration now shown, by mode and then by channel group.
            /// </summary>
            public Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> Config =>
                (Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>>)Get("displayedConfig");
        }

        static string Example(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "InstallationConfigFiles", "examples", name);
        }

        [Fact]
        public void Scan_ListsEveryDriverOnTheBus_CollisionLast()
        {
            using var sim = new SimulatorProcess("peltatia-scan.json");
            var window = new Window(new PortSerial(sim.PortPath));

            window.Call("ScanDevicesButtonPressed", true, true);

            // two gear answer at short address 3
            Assert.Equal(new[] { (100002L, "1"), (100003L, "2"), (200002L, "7 8"), (100004L, "63"), (0L, "3") },
                window.BusItems.Select(i => (i.serial, string.Join(" ", i.AllShortAddresses))));
            // The collision entry comes last, with serial 0, typed Multiple; the count of 5 in the
            // log includes it.
            Assert.Equal(DisplayableDaliBusItemType.Multiple, window.BusItems.Last().type);
            Assert.Equal(0, window.Property("AddressSelectedIndex"));
            Assert.Contains("Found 5 driver(s)", window.Log);
            // The scan does not leave the port connected.
            Assert.False((bool)window.Property("Connected"));
        }

        [Fact]
        public void Identify_SimulatorSeesIdentifyDeviceSentTwiceAtTheSelectedAddress()
        {
            using var sim = new SimulatorProcess("peltatia-scan.json");
            var window = new Window(new PortSerial(sim.PortPath));
            window.Call("ScanDevicesButtonPressed", true, true);
            // Index 1 is the second scanned item.
            window.Property("AddressSelectedIndex", 1);
            // The logger listens on the simulator's second port and is created after the scan.
            var log = new PeltatiaLoggerTests.BusLog(sim);

            window.Call("IdentifyDeviceButtonPressed");

            // Three lines are read; the first is not checked, and the other two must both be the
            // identify command, so it goes out twice.
            StatusInfo[] lines = log.Lines(3);
            Assert.Equal(3, lines.Length);
            Assert.All(lines.Skip(1), l => Assert.EndsWith(" 0x50: 0x05 0x25 | Device 3: Identify device", l.Text));
        }

        [Theory]
        [InlineData("peltatia-single.json", "LED driver 35 W, one channel", "outputCurrent", 350L)]
        [InlineData("peltatia-two-channel.json", "LED driver 2 x 25 W, two channels", "outputCurrent", 350L)]
        [InlineData("peltatia-tunable-white.json", "LED driver 40 W tunable white, one channel", "smart_maxTemperature", 71L)]
        public void ReadThenUpload_BelowWpfGroupViews_ReadsEachProductAndWritesItBackVerified(string bus, string product, string parameter, long value)
        {
            // Each bus file holds one product: it is read, uploaded unchanged and verified, then
            // one value is changed in memory and verification must fail.
            using var sim = new SimulatorProcess(bus);
            var window = new Window(new PortSerial(sim.PortPath));
            window.Call("ScanDevicesButtonPressed", true, false);
            var item = window.BusItems.Single();
            // Endpoints from the scan and no NFC tag, the opposite of the NFC test.
            var hw = new HardwareInterfaces(item.EndpointsDictionary, null);
            // The parameter map is chosen by the memory map versions the scan reported.
            var map = new ParameterMapLoader(Path.Combine(AppContext.BaseDirectory, "InstallationConfigFiles")).GetParameterMap(item.MemMapVersions);

            var read = window.Call("ReadFromDriver", item.productDescription, hw, map, ParameterAccessibility.Normal, false);

            // The first item of the read result is the configuration.
            var config = (Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>>)read.GetType().GetField("Item1").GetValue(read);
            Assert.Equal(product, item.productDescription.Name);
            // The first mode's Channel1 value must be the one the driver holds.
            Assert.Equal(value, Convert.ToInt64(config.Values.First()[GroupInstance.Channel1].GetValue(parameter)));

            // Shown as read, so the upload writes back what the driver already holds and
            // verification succeeds.
            window.Show(item, item.productDescription, config);
            window.Call("UploadButtonPressed");
            Assert.Equal("Upload and verify succeeded", window.Log.Last());
            // maxLevel now differs from the driver's value only in memory.
            config.Values.First()[GroupInstance.Channel1].SetValue("maxLevel", 200L, true);
            // The port is opened again before Verify is called directly.
            window.Call("Connect");
            Assert.False((bool)window.Call("Verify", hw, map, ParameterAccessibility.Normal, null));
        }

        [Fact]
        public void Upload_SwitchesModeOfTwoChannelDriver_ThenVerifies()
        {
            using var sim = new SimulatorProcess("peltatia-two-channel.json");
            var window = new Window(new PortSerial(sim.PortPath));
            window.Call("ScanDevicesButtonPressed", true, true);
            // The one-address example, which needs the mode switch logged below.
            window.Show(Example("two-channel-one-address.json"));

            window.Call("UploadButtonPressed");

            Assert.Contains("Switching driver mode to OneAddress", window.Log);
            Assert.Equal("Upload and verify succeeded", window.Log.Last());
            // The same mode byte the command-line test checks, set to 1.
            Assert.Equal(1, SimulatorProcess.Byte(sim.Gear(200001, 5), 1, 7));
            Assert.Equal(180, (int)sim.Gear(200001, 5)["levels"]["powerOn"]);
        }

        [Fact]
        public void Create_BelowWpfWindowAndGroupViews_SecondModeOfDefaultConfigurationUploadsVerified()
        {
            using var sim = new SimulatorProcess("peltatia-two-channel.json");
            var window = new Window(new PortSerial(sim.PortPath));
            window.Call("ScanDevicesButtonPressed", true, true);
            var version = new DriverSoftwareVersion("2.0");
            // The product description comes from the GTIN and software version alone, without
            // reading any driver.
            var product = ((IProductDescriptionProvider)window.Get("productDescriptionProvider")).GetDeviceInfo(4052899000028L, version);

            // The default configuration holds both modes: two channel groups for independent
            // channels, one for one address.
            var config = (Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>>)window.Call("CreateDefaultConfiguration", product);
            Assert.Equal(new[] { GroupInstance.Channel1, GroupInstance.Channel2 }, config[DriverMode.IndependentChannels].Keys);
            Assert.Equal(new[] { GroupInstance.Channel1 }, config[DriverMode.OneAddress].Keys);
            // The info is a plain driver info object rather than a scanned bus item.
            window.Show(new UI_Stub_DriverInfo(4052899000028L, version), product, config);
            // the operating mode box of the shown mode, as HandleControlModelUpdated hands it on
            object handler = Activator.CreateInstance(Program.GetType("FenviNor.ControlUpdateHandler", true), product, window.Get("txInfoStore"), config,
                new ParameterUIEntry[0], new DriverModeFinder());
            // Setting driverMode to 1 in the independent mode's Channel1 box is expected to move
            // the upload to one-address mode, as the log line below checks.
            handler.GetType().GetMethod("HandleUpdate").Invoke(handler, new object[] { DriverMode.IndependentChannels, GroupInstance.Channel1,
                new DropdownParameterViewModel("Operating mode", null, 0, 0, null, null, null), "driverMode", 1L });
            window.Call("UploadButtonPressed");

            Assert.Contains("Switching driver mode to OneAddress", window.Log);
            Assert.Equal("Upload and verify succeeded", window.Log.Last());
            Assert.Equal(1, SimulatorProcess.Byte(sim.Gear(200001, 5), 1, 7));
        }

        [Fact]
        public void LoadAndSave_BelowWpfFileDialogs_RoundTripKeepsEveryValue()
        {
            // No port, since only files are read and written.
            var window = new Window(null);
            window.Show(Example("two-channel-independent.json"));
            string saved = Path.Combine(Path.GetTempPath(), "peltatia-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                window.Call("SaveConfiguration", saved);
                // before keeps the dictionary shown from the example; Show(saved) replaces the
                // field with the one loaded back from the saved file, so the loop compares the
                // two.
                var before = window.Config;
                window.Show(saved);

                foreach (var (mode, instances) in before)
                {
                    foreach (var (instance, values) in instances)
                    {
                        // Pairs sorted by key become key=value strings, so dictionary order does
                        // not matter.
                        Assert.Equal(values.AsDictionary.OrderBy(v => v.Key).Select(v => v.Key + "=" + v.Value),
                            window.Config[mode][instance].AsDictionary.OrderBy(v => v.Key).Select(v => v.Key + "=" + v.Value));
                    }
                }
                // The GTIN of the loaded info must survive the round trip too.
                Assert.Equal(4052899000028L, ((IUI_DriverInfo)window.Property("CurrentInfo")).gtin);
            }
            finally
            {
                File.Delete(saved);
            }
        }

        [Fact]
        public void Load_BelowWpfFileDialog_BrokenFileGivesRedLineAndNothingToShow()
        {
            var window = new Window(null);
            string broken = Path.GetTempFileName();
            File.WriteAllText(broken, "{ \"Gtin\": ");
            try
            {
                // A failed load gives null and shows nothing.
                Assert.Null(window.Call("LoadConfiguration", broken));

                var line = ((IEnumerable<StatusInfo>)window.Property("StatusLog")).Last();
                Assert.StartsWith("Loading " + broken + " failed: ", line.Text);
                // ARGB hex for opaque red.
                Assert.Equal("#ffff0000", line.Colour);
            }
            finally
            {
                File.Delete(broken);
            }
        }

        // Runs automatic mode until done holds for the status log, then switches it off; the run
        // ends without an exception.
        static void RunAutomaticModeUntil(Window window, Func<List<string>, bool> done)
        {
            // The handler blocks for as long as automatic mode runs, hence the worker task.
            var running = Task.Run(() => window.Call("AutomaticModeButtonPressed"));
            // Polls for up to 30 seconds and stops early once the task has ended, so an early exit
            // or exception fails fast; the failure message is the whole log.
            Assert.True(SpinWait.SpinUntil(() => done(window.Log) || running.IsCompleted,
                TimeSpan.FromSeconds(30)), string.Join("\n", window.Log));
            // Switching the property off must let the handler return within the 10-second wait; a
            // task still running or faulted fails the last assertion.
            window.Property("AutomaticModeOn", false);
            running.Wait(TimeSpan.FromSeconds(10));
            Assert.True(running.IsCompletedSuccessfully);
        }

        [Fact]
        public void AutomaticMode_AssignsShortAddressAndWritesEveryCompatibleDriver()
        {
            using var sim = new SimulatorProcess("peltatia-unaddressed.json");
            var window = new Window(new PortSerial(sim.PortPath));
            window.Show(Example("single-channel.json"));
            // Lets automatic mode give unaddressed gear a short address.
            window.Property("AssignShortAddresses", true);

            // One "Verify ok!" per driver: 100004 at address 0 and 100005 once it has an address.
            RunAutomaticModeUntil(window, log => log.Count(l => l == "Verify ok!") >= 2);

            // 100005 ends up at short address 1.
            Assert.Equal(200, (int)sim.Gear(100005, 1)["levels"]["powerOn"]);
            Assert.Equal(200, (int)sim.Gear(100004, 0)["levels"]["powerOn"]);
        }

        [Fact]
        public void AutomaticMode_ReadsModeOfTwoChannelDriver_ThenWritesIt()
        {
            using var sim = new SimulatorProcess("peltatia-two-channel.json");
            var window = new Window(new PortSerial(sim.PortPath));
            window.Show(Example("two-channel-independent.json"));

            // One verified driver is enough on this bus.
            RunAutomaticModeUntil(window, log => log.Contains("Verify ok!"));

            Assert.Equal(100, (int)sim.Gear(200001, 6)["levels"]["powerOn"]);
        }

        [Fact]
        public void NfcTag_ReadBelowWpfAndUploadWritesItsChangedBlocks()
        {
            var fileNames = new FileNames("PELTATIA", new Version(1, 0), new PELTATIANames());
            // A port watcher backed by a folder of tag files; its single port serves the files in
            // FileNames.NFCFileDoubleFolder.
            var port = (IPortNFC)new PortWatcherNFCFileDouble(new BootstrapParameterLoaderFactory(new ParameterMapLoader(fileNames.InstallationConfigFilesPath)))
                .getPorts().Single();
            port.Open();
            // The folder is emptied so the copied tag is the only one the port finds.
            foreach (string old in Directory.GetFiles(FileNames.NFCFileDoubleFolder))
            {
                File.Delete(old);
            }
            string tagFile = Path.Combine(FileNames.NFCFileDoubleFolder, "tag.json");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "nfc-tag-300001.json"), tagFile);
            var window = new Window(port);
            window.Show(Example("single-channel.json"));

            window.Call("UploadButtonPressed");

            // Only changed blocks are written; between this tag and the example, 5 differ.
            Assert.Contains("Writing 5 changed block(s)", window.Log);
            Assert.Equal("Upload and verify succeeded", window.Log.Last());
            // The port is opened again before the tag is read back.
            port.Open();
            IElvotraTag tag = port.GetElvotraTags().Single();
            // Reads the tag with no DALI endpoints, using the map named by the tag's own memory
            // map versions.
            var read = window.Call("ReadFromDriver", window.Get("displayedProductDescription"), new HardwareInterfaces(null, tag),
                new ParameterMapLoader(fileNames.InstallationConfigFilesPath).GetParameterMap(tag.Identity.MemMapVersions), ParameterAccessibility.Normal, true);
            var config = (Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>>)read.GetType().GetField("Item1").GetValue(read);
            // The written output current, 700, reads back from the tag.
            Assert.Equal(700L, Convert.ToInt64(config[DriverMode.Single__INVALID][GroupInstance.Channel1].GetValue("outputCurrent")));
        }

        [Fact]
        public void AutomaticMode_SkipsDriverAlreadyWrittenOnTheNextPass()
        {
            using var sim = new SimulatorProcess("peltatia-single.json");
            var window = new Window(new PortSerial(sim.PortPath));
            window.Show(Example("single-channel.json"));

            // Runs until a pass logs a driver as already configured.
            RunAutomaticModeUntil(window, log => log.Any(l => l.EndsWith("already configured!")));

            // Exactly one upload line, so the later pass did not write the driver again.
            Assert.Single(window.Log, l => l.StartsWith("Uploading to"));
        }
    }
}
