/*
 * ReadDriver drives the main window's view model against a simulated tunable white driver. It
 * starts the simulator and opens the window over the simulator's serial port. It then repeats the
 * private steps of a read through reflection, so the smart data view model is filled as it would
 * be after a real read. The tests check that view model's rows, that a reset writes zero back to
 * the gear, and that polling picks up values changed through the simulator's second port. They
 * also check how edits are tracked and validated, and how the auto parameter selector filters by
 * parameter map names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using driver_config_common;
using driver_config_common.Ports;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.AutoParameters;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.DeviceParameterMaps;
using driver_config_common.src.Driver.ParameterMaps;
using driver_config_common.src.DriverInterfaces;
using driver_config_common.src.DriverInterfaces.DALI;
using driver_config_common.src.MVVM;
using Elvotra;
using FenviNor;
using FenviNor.Models;
using FenviNor.ViewModels;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A tunable white driver on the simulator, read into the main window's view model as
    /// ReadFromDali reads it, below the parameter groups and histograms (WPF): its configuration,
    /// statistics and smart data view model, and the bus item the real-time controls are made for.
    /// </summary>
    sealed class ReadDriver : IDisposable
    {
        /// <summary>
        /// Serial number under which the tests look up the simulated gear's memory through
        /// Sim.Gear.
        /// </summary>
        public const long Serial = 300001;
        /// <summary>
        /// Mode and Instance together key the configuration read into Window.Config; Channel
        /// indexes by them, and the hand-built view models in the edit tests use the same pair.
        /// </summary>
        public static readonly DriverMode Mode = DriverMode.Single__INVALID;
        public static readonly GroupInstance Instance = GroupInstance.Channel1;
        /// <summary>
        /// The program assembly, found through a type it defines; New creates types from it by
        /// name.
        /// </summary>
        static readonly Assembly Program = typeof(ProgramReturnCodes).Assembly;

        /// <summary>
        /// Started when a ReadDriver is created and stopped by Dispose, so each test begins with a
        /// fresh simulator holding the state from the JSON file.
        /// </summary>
        public readonly SimulatorProcess Sim = new SimulatorProcess("peltatia-tunable-white.json");
        public readonly PeltatiaMainWindowTests.Window Window;
        /// <summary>
        /// The bus item found by the last scan; every call to Read replaces it.
        /// </summary>
        public DisplayableDaliBusItem Item;
        public List<(DriverMode, GroupInstance, StatisticsParameter)> Statistics;

        public ReadDriver()
        {
            Window = new PeltatiaMainWindowTests.Window(new PortSerial(Sim.PortPath));
            Read();
        }

        public IInstanceConfig Channel => Window.Config[Mode][Instance];

        /// <summary>
        /// Fetched through the window's property on every access rather than cached.
        /// </summary>
        public SmartDataViewModel SmartData => (SmartDataViewModel)Window.Property("ActiveSmartDataViewModel");

        /// <summary>
        /// Creates a program type by its full name, non-public constructors included; GetType with
        /// true throws for an unknown name instead of returning null.
        /// </summary>
        public static object New(string type, params object[] args)
        {
            return Activator.CreateInstance(Program.GetType(type, true), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
        }

        /// <summary>
        /// Passing a Type calls a static method on it with no instance; any other object has the
        /// method looked up on its runtime type. An unknown method name leaves GetMethod null, so
        /// Invoke then fails. An overloaded name makes GetMethod throw an ambiguity error.
        /// </summary>
        public static object Call(object target, string method, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            return type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(target is Type ? null : target, args);
        }

        // Scans the bus, then reads and shows the driver as ReadFromDali and ShowConfiguration do.
        public void Read()
        {
            Window.Call("ScanDevicesButtonPressed", true, false);
            // Single throws unless the scan found exactly one device, so the simulator file must
            // describe one gear.
            Item = Window.BusItems.Single();
            // ReadFromDriver returns a three-part tuple typed as object; the cast below fails if
            // its element types ever differ.
            object read = Window.Call("ReadFromDriver", Item.productDescription, new HardwareInterfaces(Item.EndpointsDictionary, null),
                ((IParameterMapLoader)Window.Get("parameterMapLoader")).GetParameterMap(Item.MemMapVersions), Window.Call("AccessibilityOf", Item), false);
            var (config, autoSmartParams, statistics) = ((Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>>,
                List<(DriverMode, GroupInstance, AutoSmartDataParameter)>, List<(DriverMode, GroupInstance, StatisticsParameter)>))read;
            Statistics = statistics;
            // These fields are set before the smart data update so the window holds the same item,
            // description, configuration and auto parameters that a real read leaves behind.
            Window.Property("CurrentInfo", Item);
            Window.Set("displayedProductDescription", Item.productDescription);
            Window.Set("displayedConfig", config);
            Window.Set("readAutoSmartParams", autoSmartParams);
            Window.Call("UpdateSmartDataViewModel", config, ((IFileObjectStore)Window.Get("fileObjects")).deviceDescriptions.featureGroups,
                Item.productDescription, autoSmartParams);
            Window.Call("Close");
        }

        public void Dispose()
        {
            Sim.Dispose();
        }
    }

    public class PeltatiaSmartDataTests
    {
        // Runs each view update of the poller, then holds the poller until the test lets it go on.
        sealed class PollGate : IDispatcher
        {
            /// <summary>
            /// Polled counts finished view updates for the test to wait on, and Next holds the
            /// poller after each update. Both start at zero, so the first Dispatch blocks until the
            /// test releases Next.
            /// </summary>
            public readonly SemaphoreSlim Polled = new SemaphoreSlim(0);
            public readonly SemaphoreSlim Next = new SemaphoreSlim(0);

            public void Dispatch(Action action)
            {
                // The update runs on the calling thread here rather than on a UI thread, and the
                // caller is then held so the test can change the driver between two polls.
                action();
                Polled.Release();
                Next.Wait();
            }
        }

        [Fact]
        public void Read_BelowWpfGroupViews_SmartDataEntriesHoldMemoryValues_AutoParametersFirstInMemoryOrder()
        {
            using var driver = new ReadDriver();

            var rows = driver.SmartData.smartDataList;

            // Power cycles and Highest temperature, the auto parameters, come first; the other
            // rows follow. Driver temperature is the only value shown with one decimal.
            Assert.Equal(new[] { "Power cycles", "Highest temperature", "Operating time", "Starts", "Driver temperature" }, rows.Select(r => r.Name));
            Assert.Equal(new[] { "300", "71", "1234", "17", "45.0" }, rows.Select(r => r.Value));
            Assert.Equal(new[] { "", "°C", "h", "", "°C" }, rows.Select(r => r.Unit));
        }

        [Fact]
        public void ResetCommand_WritesZeroOfResettableValueToDriver()
        {
            using var driver = new ReadDriver();
            var vm = driver.SmartData;

            // Row 2 is Operating time, which cannot be reset; row 3 is Starts, whose reset is then
            // executed.
            vm.SelectedSmartDataIndex = 2;
            Assert.False(vm.ResetValueButtonEnabled);
            vm.SelectedSmartDataIndex = 3;
            vm.ResetCommand.Execute(null);

            var gear = driver.Sim.Gear(ReadDriver.Serial, 4);
            // Each value is two bytes combined low byte first. Bytes 5 and 6 (Starts) must now be
            // 0, while bytes 3 and 4 (Operating time, which the poller test writes at offset 3)
            // still read 1234.
            Assert.Equal((0, 1234), (SimulatorProcess.Byte(gear, 4, 5) | SimulatorProcess.Byte(gear, 4, 6) << 8,
                SimulatorProcess.Byte(gear, 4, 3) | SimulatorProcess.Byte(gear, 4, 4) << 8));
            // The row shows the zero too, so a reset updates the view model as well as the gear.
            Assert.Equal(new[] { "300", "71", "1234", "0", "45.0" }, driver.SmartData.smartDataList.Select(r => r.Value));
        }

        [Fact]
        public void Poller_PicksUpValueChangedInDriverBetweenPolls()
        {
            using var driver = new ReadDriver();
            var gate = new PollGate();
            driver.SmartData.PollValuesCheckBoxUpdated.Execute(true);
            driver.Window.Set("dispatcher", gate);
            // Twenty seconds bound each wait, so a poller that never dispatches fails the test
            // instead of hanging it.
            Assert.True(gate.Polled.Wait(TimeSpan.FromSeconds(20)));

            // the driver changes through the simulator's second connection
            var port = new PortSerial(driver.Sim.LoggerPortPath);
            Assert.True(port.Open());
            // 4 << 1 | 1 gives 9: short address 4 shifted into an address byte with its low bit
            // set.
            var endpoint = new DaliEndpoint(new DaliPortHelper(port), 4 << 1 | 1);
            // Offset 2 is written before and after the 16-bit write of 1300 at offset 3, the
            // Operating time the poller should then show.
            endpoint.WriteMemory(4, 2, 0x55);
            endpoint.WriteMemory16(4, 3, 1300);
            endpoint.WriteMemory(4, 2, 0x00);
            // The second port is closed before the poller is let go, so the next poll sees the
            // finished change.
            port.Close();
            gate.Next.Release();
            Assert.True(gate.Polled.Wait(TimeSpan.FromSeconds(20)));
            // Polling is turned off while the poller is still held. Next is released last so the
            // poller can return from Dispatch and stop rather than wait forever.
            driver.Window.Call("SetDALISmartDataPoller", false);
            gate.Next.Release();

            Assert.Equal("1300", driver.SmartData.smartDataList.Single(r => r.Name == "Operating time").Value);
        }

        [Fact]
        public void EditedValue_KeepsFirstOriginal_DiscardRestoresIt_NoEditsWhilePolling()
        {
            // A standalone entry and view model with no window or simulator, checked in memory
            // only.
            var entry = new SmartDataEntry(ReadDriver.Mode, "Channel1", "Starts", "", 5L, true, null, new SmartDataEntry.EditableValidator(0, 100));
            var vm = new SmartDataViewModel(new[] { (ReadDriver.Mode, ReadDriver.Instance, "smart_data", "smart_startCount", entry, (Action)null) }, true, null);

            // Two edits in a row: the recorded before value stays the first original, 5, while
            // after follows the latest text, 9.
            vm.smartDataList[0].Value = "7";
            vm.smartDataList[0].Value = "9";
            Assert.Equal(("5", "9"), (vm.EditedEntries.Single().edit.before.GetValue(), vm.EditedEntries.Single().edit.after.GetValue()));
            vm.DiscardEdits();
            Assert.Equal("5", vm.smartDataList[0].Value);
            // After a discard EditedEntries is null, not empty; the second discard must pass with
            // nothing to undo.
            Assert.Null(vm.EditedEntries);
            vm.DiscardEdits();

            Assert.True(vm.IsDataGridRowEditable(vm.smartDataList[0]));
            // Turning polling on makes the same row read-only.
            vm.PollValuesCheckBoxUpdated.Execute(true);
            Assert.False(vm.IsDataGridRowEditable(vm.smartDataList[0]));
        }

        [Theory]
        [InlineData("101", null)]
        [InlineData("abc", null)]
        [InlineData("", "")]
        [InlineData("42", "42")]
        public void EditedText_OutsideLimitsOrNotANumberIsRejected_EmptyIsTheMask(string text, string shown)
        {
            // Limits are 0 to 100. The text 101 lies above them and abc is no number, so both give
            // null; empty text stays empty and 42 passes unchanged.
            var entry = new SmartDataEntry(ReadDriver.Mode, "Channel1", "Code", "", 3L, false, 255L, new SmartDataEntry.EditableValidator(0, 100));

            Assert.Equal(shown, entry.WithStringValue(text)?.GetValue());
        }

        [Fact]
        public void IntegerValueInMilliamps_ShownAsWholeNumber()
        {
            // A whole number of milliamps prints without decimals, unlike the one decimal of the
            // temperature row.
            Assert.Equal("350", new SmartDataEntry(ReadDriver.Mode, "Channel1", "Output current", "mA", 350L, false, null, null).GetValue());
        }

        [Theory]
        [InlineData(new[] { "smart_powerCycles", "smart_maxTemperature", "other" }, new[] { "Highest temperature", "Power cycles" })]
        [InlineData(new[] { "other" }, new string[0])]
        public void Selector_KeepsAutoParametersWhoseIdsTheMapNames(string[] mapNames, string[] labels)
        {
            var autos = new List<IBasedOnParameterIds>
            {
                new AutoSmartDataParameter { PmIds = new[] { "smart_maxTemperature" }, Label = "Highest temperature" },
                new AutoSmartDataParameter { PmIds = new[] { "smart_powerCycles" }, Label = "Power cycles" },
            };

            // The result keeps the order of the auto list, not the map's. The map names
            // powerCycles before maxTemperature, yet Highest temperature comes first. With no
            // matching name nothing is selected.
            var selected = new AutoParameterSelector(autos).Select(mapNames.Select(n => new ParameterMapEntry { Name = n }).ToList(), false);

            Assert.Equal(labels, selected.Cast<AutoSmartDataParameter>().Select(a => a.Label));
        }

        [Theory]
        [InlineData("a,b,x", true)]
        [InlineData("a,x", false)]
        public void Statistics_SelectedOnlyWhenMapNamesEveryCounterAndTheExtraBin(string mapNames, bool selected)
        {
            // The statistics parameter is selected only when the map names both counters, a and b,
            // and the extra bin x; a,x lacks b, so it is left out.
            var statistics = new StatisticsParameter { CountIds = new[] { "a", "b" }, ExtraBin = new StatisticsExtraBin { Id = "x" } };

            var result = new AutoParameterSelector(new List<IBasedOnParameterIds> { statistics })
                .Select(mapNames.Split(',').Select(n => new ParameterMapEntry { Name = n }).ToList(), true);

            Assert.Equal(selected, result.Contains(statistics));
        }
    }
}
