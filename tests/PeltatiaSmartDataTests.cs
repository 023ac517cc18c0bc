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
using driver_config_common.src.Driver.Features;
using driver_config_common.src.Driver.IO;
using driver_config_common.src.Driver.IO.InfineonNLM;
using driver_config_common.src.Driver.ParameterMaps;
using driver_config_common.src.DriverInterfaces;
using driver_config_common.src.DriverInterfaces.DALI;
using Elvotra;
using FenviNor;
using FenviNor.Models;
using FenviNor.ViewModels;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A tunable white driver on the simulator, read as the window reads it: its feature groups
    /// with the read-only and smart data ones, plus the auto parameters its parameter map has.
    /// The main view model that joins these parts comes later, so its few steps are spelt out here.
    /// </summary>
    sealed class ReadDriver : IDisposable
    {
        public const long Serial = 300001;
        public static readonly DriverMode Mode = DriverMode.Single__INVALID;
        public static readonly GroupInstance Instance = GroupInstance.Channel1;
        static readonly Assembly Program = typeof(ProgramReturnCodes).Assembly;

        public readonly SimulatorProcess Sim = new SimulatorProcess("peltatia-tunable-white.json");
        public readonly PortSerial Port;
        public readonly DaliEndpoint Endpoint;
        public readonly DeviceDescriptions Descriptions;
        public readonly ProductDescription Product;
        public readonly ParameterMap Map;
        public readonly IAutoParameterBuilder AutoBuilder;
        readonly IAutoSmartParameterScriptGroupBuilder scriptBuilder;
        readonly FeaturegroupTransactionInfoStore store;
        public Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> Config;

        public ReadDriver()
        {
            Port = new PortSerial(Sim.PortPath);
            Assert.True(Port.Open());
            Endpoint = new DaliEndpoint(new DaliPortHelper(Port), 4 << 1 | 1);
            var fileNames = new FileNames("PELTATIA", new Version(1, 0), new PELTATIANames());
            var files = new FileObjectStore(fileNames);
            files.LoadFiles();
            Descriptions = files.deviceDescriptions;
            Product = new ProductDescriptionProvider(Descriptions.products).GetDeviceInfo(Endpoint.ReadGTIN(), Endpoint.ReadSwVersion(_ => false));
            Map = new ParameterMapLoader(fileNames.InstallationConfigFilesPath).GetParameterMap(Endpoint.ReadMemoryMapVersions());
            AutoBuilder = (IAutoParameterBuilder)New("FenviNor.AutoParameterBuilder", new AutoParameterSelector(Descriptions.autoParameters), new ParameterMapFilter());
            scriptBuilder = (IAutoSmartParameterScriptGroupBuilder)New("FenviNor.AutoSmartParameterScriptGroupBuilder", AutoBuilder);
            store = new FeaturegroupTransactionInfoStore(Descriptions.featureGroups);
            Read();
        }

        public IInstanceConfig Channel => Config[Mode][Instance];

        HardwareInterfaces Hw => new HardwareInterfaces(new Dictionary<string, IDaliEndpoint> { { Instance.ToString(), Endpoint } });

        public static object New(string type, params object[] args)
        {
            return Activator.CreateInstance(Program.GetType(type, true), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
        }

        public static object Call(object target, string method, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            return type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(target is Type ? null : target, args);
        }

        public void Read()
        {
            Config = new UniversalParameterDownloader(store, new InfineonParameterLoader(), new Parser(), Descriptions.featureGroups, new AvailableModeCalculator())
                .ReadMainConfig(Product, Hw, ParameterAccessibility.Normal, instance => scriptBuilder.BuildForAll(instance, Map, false), false, true, Map, null, false);
        }

        /// <summary>
        /// The smart data rows of the channel as the main view model makes them: "smart_" values
        /// and the read-only groups' smart parameters, ordered by SmartParameterOrderer and
        /// converted to entries.
        /// </summary>
        public List<(string group, string name, SmartDataEntry entry)> SmartDataEntries()
        {
            var groups = Descriptions.featureGroups.Where(g => Product.ModeDescriptions[Mode][Instance].Groups.Contains(g.Key) &&
                (g.Value.Type == FeatureGroup.GroupType.SMART_PARAMETERS || g.Value.Type == FeatureGroup.GroupType.READ_ONLY)).ToList();
            var readOnlyIds = groups.Where(g => g.Value.Type == FeatureGroup.GroupType.READ_ONLY).SelectMany(g => g.Value.SmartParameters.Select(p => p.Id)).ToList();
            var values = Channel.AsDictionary;
            var autos = AutoBuilder.BuildAutoSmartDataParams(Instance, Map, false);
            var unordered = values.Where(v => v.Key.StartsWith("smart_")).Concat(values.Where(v => readOnlyIds.Contains(v.Key))).Select(v =>
            {
                var group = groups.FirstOrDefault(g => g.Value.SmartParameters.Any(p => p.Id == v.Key));
                ISmartParameter param = group.Value?.SmartParameters.First(p => p.Id == v.Key) ?? (ISmartParameter)autos.First(a => a.PmIds.Contains(v.Key));
                return (group.Key, v.Key, (object)v.Value, param);
            }).ToList();
            var orderer = New("FenviNor.SmartParameters.SmartParameterOrderer", New("FenviNor.SmartParameters.DaliInfoRetriever", Map));
            var ordered = (IEnumerable<(string, string, object, ISmartParameter)>)Call(orderer, "OrderSmartParameters", unordered);
            var converter = Program.GetType("FenviNor.SmartParameterToSmartDataEntryConverter", true);
            return ordered.Select(p => (p.Item1, p.Item2, (SmartDataEntry)Call(converter, "Convert", Mode, Instance, p.Item4, p.Item3))).ToList();
        }

        /// <summary>
        /// Writes the channel's values of group to the driver with the group's write script.
        /// </summary>
        public void WriteGroup(string group)
        {
            var (op, ep) = InstanceMappedParameterOperatorCreator.Create(Hw, Map, false, Instance);
            new GroupUploader(new Parser()).Upload(store.GetUploadScripts(new[] { group }, true), Channel, op, ep);
        }

        public void Dispose()
        {
            Port.Close();
            Sim.Dispose();
        }
    }

    public class PeltatiaSmartDataTests
    {
        static SmartDataViewModel ViewModel(ReadDriver driver, Action<string, string> onReset)
        {
            return new SmartDataViewModel(driver.SmartDataEntries().Select(e => (ReadDriver.Mode, ReadDriver.Instance, e.group, e.name, e.entry,
                (Action)(() => onReset(e.group, e.name)))), true, null);
        }

        [Fact]
        public void ReadDriver_SmartDataEntriesHoldMemoryValues_AutoParametersFirstInMemoryOrder()
        {
            using var driver = new ReadDriver();

            var entries = driver.SmartDataEntries().Select(e => e.entry).ToList();

            Assert.Equal(new[] { "Power cycles", "Highest temperature", "Operating time", "Starts", "Driver temperature" }, entries.Select(e => e.Name));
            Assert.Equal(new[] { "300", "71", "1234", "17", "45.0" }, entries.Select(e => e.GetValue()));
            Assert.Equal(new[] { "", "°C", "h", "", "°C" }, entries.Select(e => e.Unit));
        }

        [Fact]
        public void ResetCommand_WritesZeroOfResettableValueToDriver()
        {
            using var driver = new ReadDriver();
            var vm = ViewModel(driver, (group, name) =>
            {
                driver.Channel.SetValue(name, 0L, true);
                driver.WriteGroup(group);
            });

            vm.SelectedSmartDataIndex = 2;
            Assert.False(vm.ResetValueButtonEnabled);
            vm.SelectedSmartDataIndex = 3;
            vm.ResetCommand.Execute(null);

            Assert.Equal(0, driver.Endpoint.ReadMemory16(4, 5));
            Assert.Equal(1234, driver.Endpoint.ReadMemory16(4, 3));
        }

        [Fact]
        public void Poller_PicksUpValueChangedInDriver()
        {
            using var driver = new ReadDriver();
            var vm = ViewModel(driver, (group, name) => { });
            driver.Endpoint.WriteMemory(4, 2, 0x55);
            driver.Endpoint.WriteMemory16(4, 3, 1300);
            driver.Endpoint.WriteMemory(4, 2, 0x00);
            using var polled = new ManualResetEventSlim();

            Action poll = () =>
            {
                driver.Read();
                vm.UpdateData(driver.SmartDataEntries().Select(e => (e.name, ReadDriver.Mode, ReadDriver.Instance, e.group, e.entry)));
                polled.Set();
            };
            object poller = ReadDriver.New("FenviNor.SmartDataPoller", (Func<bool>)driver.Port.Open, (Action)driver.Port.Close, poll);
            Assert.True(polled.Wait(TimeSpan.FromSeconds(20)));
            ReadDriver.Call(poller, "stop");

            Assert.Equal("1300", vm.smartDataList.Single(r => r.Name == "Operating time").Value);
        }

        [Fact]
        public void EditedValue_KeepsFirstOriginal_DiscardRestoresIt_NoEditsWhilePolling()
        {
            var entry = new SmartDataEntry(ReadDriver.Mode, "Channel1", "Starts", "", 5L, true, null, new SmartDataEntry.EditableValidator(0, 100));
            var vm = new SmartDataViewModel(new[] { (ReadDriver.Mode, ReadDriver.Instance, "smart_data", "smart_startCount", entry, (Action)null) }, true, null);

            vm.smartDataList[0].Value = "7";
            vm.smartDataList[0].Value = "9";
            Assert.Equal(("5", "9"), (vm.EditedEntries.Single().edit.before.GetValue(), vm.EditedEntries.Single().edit.after.GetValue()));
            vm.DiscardEdits();
            Assert.Equal("5", vm.smartDataList[0].Value);
            Assert.Null(vm.EditedEntries);

            Assert.True(vm.IsDataGridRowEditable(vm.smartDataList[0]));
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
            var entry = new SmartDataEntry(ReadDriver.Mode, "Channel1", "Code", "", 3L, false, 255L, new SmartDataEntry.EditableValidator(0, 100));

            Assert.Equal(shown, entry.WithStringValue(text)?.GetValue());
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

            var selected = new AutoParameterSelector(autos).Select(mapNames.Select(n => new ParameterMapEntry { Name = n }).ToList(), false);

            Assert.Equal(labels, selected.Cast<AutoSmartDataParameter>().Select(a => a.Label));
        }

        [Theory]
        [InlineData("a,b,x", true)]
        [InlineData("a,b", false)]
        public void Statistics_SelectedOnlyWhenMapNamesEveryCounterAndTheExtraBin(string mapNames, bool selected)
        {
            var statistics = new StatisticsParameter { CountIds = new[] { "a", "b" }, ExtraBin = new StatisticsExtraBin { Id = "x" } };

            var result = new AutoParameterSelector(new List<IBasedOnParameterIds> { statistics })
                .Select(mapNames.Split(',').Select(n => new ParameterMapEntry { Name = n }).ToList(), true);

            Assert.Equal(selected, result.Contains(statistics));
        }
    }
}
