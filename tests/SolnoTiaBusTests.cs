using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using DaliBusSimulator;
using Newtonsoft.Json;
using SolnoTia;
using Xunit;

namespace Tests
{
    // SolnoTia's model and DALI library on the simulated bus. Their constructors need WPF and WMI,
    // so both are created without them and given the fields those constructors set.
    public class SolnoTiaBench
    {
        const BindingFlags Instance = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

        public Bus Bus;
        public DaliLibrary Dali;
        public AppModel Model;

        public SolnoTiaBench(Bus bus)
        {
            Bus = bus;
            var adapter = new SolnoTiaAdapter(bus);

            Dali = (DaliLibrary)RuntimeHelpers.GetUninitializedObject(typeof(DaliLibrary));
            Set(Dali, "m_adapters", new List<DaliLibrary.Adapter> { adapter });
            Set(Dali, "m_activeAdapter", null);

            Model = (AppModel)RuntimeHelpers.GetUninitializedObject(typeof(AppModel));
            Set(Model, "_dali", Dali);
            Set(Model, "_dynamicVariables", new Dictionary<string, object>());
            string folder = AppContext.BaseDirectory;
            Set(Model, "_deviceDescriptionFile", JsonConvert.DeserializeObject(File.ReadAllText(Path.Combine(folder, "devices.json"))));
            Set(Model, "_languages", JsonConvert.DeserializeObject(File.ReadAllText(Path.Combine(folder, "languages.json"))));
            Model.SetCurrentLanguage("en");
            // Command-line mode makes StatusCommandLine print instead of reaching the window.
            Set(Model, "_commandLineMode", true);
            Set(Model, "_parametersByGroup", new ObservableCollection<ParameterGroupModel>());
            Set(Model, "_parameterInfoList", new ObservableCollection<SolnoTia.ParameterInfo>());
            Set(Model, "_daliBusItems", new ObservableCollection<AppModel.DaliBusItem>());
            Set(Model, "_deviceAddress", (byte)0xFF);
            Set(Model, "_port", "SIM");
            Set(Model, "_lastSerials", new List<long>());
            Assert.True(Model.Connect("SIM"));
        }

        public static SolnoTiaBench Load(string busFile)
        {
            return new SolnoTiaBench(Bus.Load(Path.Combine(AppContext.BaseDirectory, "data", busFile)));
        }

        public static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, Instance).SetValue(target, value);
        }

        public object Call(string method, params object[] args)
        {
            try
            {
                return typeof(AppModel).GetMethod(method, Instance).Invoke(Model, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        public List<AppModel.DaliBusItem> ScanDaliBus(bool assignShort)
        {
            return (List<AppModel.DaliBusItem>)Call("ScanDaliBus", assignShort);
        }

        // Selects the device description by GTIN and the gear at DALI short address n (0..63),
        // as reading device data does, below its first status call.
        public void UseDevice(long gtin, int shortAddress)
        {
            Assert.True((bool)Call("ReadDeviceDescriptionByGTIN", "" + gtin, null));
            Set(Model, "_deviceAddress", DeviceAddress(shortAddress));
        }

        // The feature groups of the current device, as CreateParameterGroups would list them; the
        // group models are made without their controls, which need the running application.
        public void FillGroups()
        {
            dynamic device = typeof(AppModel).GetField("_currentDevice", Instance).GetValue(Model);
            dynamic file = typeof(AppModel).GetField("_deviceDescriptionFile", Instance).GetValue(Model);
            Model.ParametersByGroup.Clear();
            foreach (dynamic group in device.groups)
            {
                string name = group.Value;
                var model = (ParameterGroupModel)RuntimeHelpers.GetUninitializedObject(typeof(ParameterGroupModel));
                Set(model, "_json", file.featureGroups[name]);
                Model.ParametersByGroup.Add(model);
            }
        }

        public object Value(string name)
        {
            return Model.GetValue(name, true);
        }

        // The address byte of DALI short address n (0..63).
        public static byte DeviceAddress(int shortAddress)
        {
            return (byte)(shortAddress * 2 + 1);
        }
    }

    public class SolnoTiaBusTests
    {
        [Fact]
        public void MuteGear_QueryGetsNoResponse_AndScanSkipsIt()
        {
            var bench = SolnoTiaBench.Load("solnotia-bus.json");
            bench.Bus.GearAt(4).Mute = true;

            Assert.Throws<DaliLibrary.NoResponseException>(() => bench.Dali.SendQuery(SolnoTiaBench.DeviceAddress(4), 0x91));
            Assert.Throws<DaliLibrary.NoResponseException>(() => bench.Dali.ReadGTIN(SolnoTiaBench.DeviceAddress(4)));
            Assert.Equal(new List<byte> { 5, 13 }, bench.Model.ListBusDevices(false));
        }

        [Fact]
        public void BusyAdapter_LibraryResendsUntilTheFrameIsTaken()
        {
            var bench = SolnoTiaBench.Load("solnotia-bus.json");
            bench.Bus.BusyReplies = 9;
            byte address = SolnoTiaBench.DeviceAddress(2);

            Assert.Equal(4052899000101L, bench.Dali.ReadGTIN(address));
            // WRITE MEMORY LOCATION has a second reply, which must still pair with its request.
            bench.Dali.WriteMemory(address, 5, 2, 0x55);
            bench.Dali.WriteMemory16(address, 5, 4, 0x1234);
            Assert.Equal(0x1234, bench.Dali.ReadMemory16(address, 5, 4));
            Assert.Equal(0x34, bench.Bus.GearAt(2).GetBank(5).Bytes[4]);
        }

        [Fact]
        public void CompareGTIN_TellsTheLoadedDeviceFromAnother()
        {
            var bench = SolnoTiaBench.Load("solnotia-bus.json");
            bench.UseDevice(4052899000101L, 2);

            Assert.True(bench.Model.CompareGTIN(SolnoTiaBench.DeviceAddress(2)));
            Assert.False(bench.Model.CompareGTIN(SolnoTiaBench.DeviceAddress(6)));
        }

        [Fact]
        public void AutomaticUpload_BelowWpfStatus_EmptyBusGives10()
        {
            var bench = new SolnoTiaBench(Bus.FromJson("{ \"gear\": [] }"));
            bench.UseDevice(4052899000101L, 2);

            Assert.Equal(10, bench.Model.AutomaticUpload());
        }

        [Fact]
        public void AutomaticUpload_BelowWpfStatus_NoMatchingGtinGives6()
        {
            var bench = SolnoTiaBench.Load("solnotia-bus.json");
            bench.UseDevice(4052899000101L, 2);
            // One addressed gear of another type: the broadcast query gets a single answer, so
            // the scan goes on through QUERY MISSING SHORT ADDRESS to the per-address listing.
            bench.Bus.Gear.RemoveAll(g => g.Gtin != 4052899000202L);

            Assert.Equal(6, bench.Model.AutomaticUpload());
        }
    }
}
