using System;
using System.Reflection;
using System.Threading;
using System.Windows.Input;
using driver_config_common.Ports;
using driver_config_common.src.DriverInterfaces.DALI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The real-time controls of a tunable white driver on the simulator: the settings
    /// DaliCurrentDriverOutputStatusProvider reads, and the view models with the callbacks the main
    /// view model (a later step) gives them, each sending its frames to the driver.
    /// </summary>
    public class PeltatiaRealTimeControlTests
    {
        sealed class Controls : IDisposable
        {
            public readonly SimulatorProcess Sim = new SimulatorProcess("peltatia-tunable-white.json");
            public readonly PortSerial Port;
            public readonly DaliPortHelper Helper;
            public readonly DaliEndpoint Endpoint;
            public readonly ManualResetEventSlim Sent = new ManualResetEventSlim();

            public Controls()
            {
                Port = new PortSerial(Sim.PortPath);
                Helper = new DaliPortHelper(Port);
                Endpoint = new DaliEndpoint(Helper, 4 << 1 | 1);
                var provider = ReadDriver.New("FenviNor.DaliCurrentDriverOutputStatusProvider");
                Settings = ReadDriver.Call(provider, "GetRealtimeControlsInfo", (Func<bool>)Port.Open, (Action)Port.Close, Endpoint);
                Assert.True(Port.Open());
            }

            public object Settings { get; }

            public T Setting<T>(string name)
            {
                return (T)Settings.GetType().GetProperty(name).GetValue(Settings);
            }

            // Direct arc power: the address byte with bit 0 clear.
            public void SendLevel(byte level)
            {
                var framePort = typeof(PortSerial).Assembly.GetType("driver_config_common.Ports.IDaliFramePort");
                framePort.GetMethod("Send").Invoke(Port, new object[] { new byte[] { 0x51, 4 << 1, level } });
                framePort.GetMethod("Recv").Invoke(Port, null);
                Sent.Set();
            }

            // Commands run on a background worker; waits until its callback has sent.
            public void Execute(object vm, string command)
            {
                Sent.Reset();
                ((ICommand)vm.GetType().GetProperty(command).GetValue(vm)).Execute(null);
                Assert.True(Sent.Wait(TimeSpan.FromSeconds(5)));
            }

            public void Dispose()
            {
                Port.Close();
                Sim.Dispose();
            }
        }

        static void Set(object vm, string property, object value)
        {
            vm.GetType().GetProperty(property).SetValue(vm, value);
        }

        [Fact]
        public void LightLevel_ClampedToDriverLimitsReachesGear_OffAndOnRestoresIt()
        {
            using var c = new Controls();
            bool linear = c.Setting<bool>("LinearDimmingCurve");
            var calculator = typeof(FenviNor.ProgramReturnCodes).Assembly.GetType("Elvotra.DirectControlValueCalculator", true);
            var intensity = ReadDriver.New("FenviNor.ViewModels.RealTimeControls.IntensityViewModel", c.Setting<byte>("LightLevel"),
                c.Setting<string>("NoLightOutputFailureMessage"), c.Setting<byte>("SelectedDeviceMinLevel"), c.Setting<byte>("SelectedDeviceMaxLevel"),
                (Action<byte>)c.SendLevel, (Func<byte, double?>)(level => ((ValueTuple<bool, double?>)ReadDriver.Call(calculator, "GetPercentageAndIfValid", level, linear)).Item2));

            Assert.Equal("5.8 %", intensity.GetType().GetProperty("LightLevelPercentageString").GetValue(intensity));
            Set(intensity, "LightLevel", (byte)250);
            Assert.Equal(230, c.Endpoint.QueryActualLevel());
            Set(intensity, "LightLevel", (byte)10);
            Assert.Equal(40, c.Endpoint.QueryActualLevel());

            c.Execute(intensity, "SetLightLevelToZero");
            Assert.Equal(0, c.Endpoint.QueryActualLevel());
            c.Execute(intensity, "SetLightLevelToZero");
            Assert.Equal(40, c.Endpoint.QueryActualLevel());
        }

        [Fact]
        public void ColourTemperatureLimitsReadFromTunableWhiteDriver_NewTemperatureReachesIt()
        {
            using var c = new Controls();
            Assert.True(c.Setting<bool>("ColourTemperatureEnabled"));
            Assert.Equal((2703u, 6494u, 4000u), (c.Setting<uint?>("CurrentColourMin").Value, c.Setting<uint?>("CurrentColourMax").Value, c.Setting<uint?>("CurrentColour").Value));
            Action<uint> colourUpdated = kelvin =>
            {
                c.Endpoint.SetDTR16((ushort)Math.Round(1E6 / kelvin));
                c.Endpoint.SendExtendedCommand(8, 0xE7);
                c.Endpoint.SendExtendedCommand(8, 0xE2);
            };
            var tunableWhite = ReadDriver.New("FenviNor.ViewModels.RealTimeControls.TunableWhiteRealTimeControlViewModel", null, null, null,
                c.Setting<uint?>("CurrentColour").Value, c.Setting<uint?>("CurrentColourMin").Value, c.Setting<uint?>("CurrentColourMax").Value, colourUpdated);

            Set(tunableWhite, "CurrentColourKelvins", 3000u);
            Assert.Equal(333, c.Endpoint.QueryColourValue(2));
            Set(tunableWhite, "CurrentColourKelvins", 9000u);
            Assert.Equal(154, c.Endpoint.QueryColourValue(2));
        }

        [Fact]
        public void ShortAddress_SetThenRemoved_OutOfRangeAddressIgnored()
        {
            using var c = new Controls();
            var moved = new DaliEndpoint(c.Helper, 9 << 1 | 1);
            Action<byte> setAddress = address =>
            {
                c.Endpoint.SetDTR0((byte)(address << 1 | 1));
                c.Endpoint.SendCommand(0x80, true);
                c.Sent.Set();
            };
            Action removeAddress = () =>
            {
                moved.SetDTR0(0xFF);
                moved.SendCommand(0x80, true);
                c.Sent.Set();
            };
            var vm = ReadDriver.New("FenviNor.ViewModels.RealTimeControls.ShortAddressViewModel", (byte)4, setAddress, removeAddress);

            Set(vm, "NewShortAddress", (byte)9);
            Set(vm, "NewShortAddress", (byte)65);
            Set(vm, "NewShortAddress", (byte)0);
            c.Execute(vm, "SetShortAddress");
            Assert.Equal(ReadDriver.Serial, moved.ReadSerial());

            c.Execute(vm, "RemoveShortAddress");
            Assert.Equal(0xFF, new DaliEndpoint(c.Helper, 0xFF).SendQuery(0x96));
        }
    }
}
