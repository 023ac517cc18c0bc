using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using driver_config_common.Ports;
using driver_config_common.src.DriverInterfaces.DALI;
using driver_config_common.src.MVVM;
using FenviNor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs dispatched actions at once, one at a time.
    /// </summary>
    sealed class LockingDispatcher : IDispatcher
    {
        public readonly object Lock = new object();

        public void Dispatch(Action action)
        {
            lock (Lock)
            {
                action();
            }
        }
    }

    public class PeltatiaLoggerTests
    {
        [Fact]
        public void Logger_DecodesFramesOfQuerySentThroughSameSimulator()
        {
            using var sim = new SimulatorProcess("peltatia-single.json");
            var dispatcher = new LockingDispatcher();
            var ports = new ObservableCollection<ICompatiblePort> { new PortSerial(sim.LoggerPortPath) };
            // The logger window's view model is internal to the program, hence reflection.
            var vmType = typeof(ProgramReturnCodes).Assembly.GetType("Elvotra.LoggerDecoderViewModel");
            object vm = Activator.CreateInstance(vmType, dispatcher, ports);
            var log = (ObservableCollection<StatusInfo>)vmType.GetProperty("DaliActionLog").GetValue(vm);

            vmType.GetProperty("selectedCompatiblePort").SetValue(vm, 0);
            var port = new PortSerial(sim.PortPath);
            Assert.True(port.Open());
            // QUERY MAX LEVEL to short address 3
            Assert.Equal(254, new DaliEndpoint(new DaliPortHelper(port), 7).SendQuery(0xA1));
            port.Close();

            StatusInfo[] lines = Array.Empty<StatusInfo>();
            for (int i = 0; i < 100 && lines.Length < 3; i++)
            {
                Thread.Sleep(20);
                lock (dispatcher.Lock)
                {
                    lines = log.ToArray();
                }
            }
            Assert.Equal("Succesfully opened port " + sim.LoggerPortPath, lines[0].Text);
            Assert.EndsWith(" 0x54: 0x07 0xA1 | Device 4: Query max level", lines[1].Text);
            Assert.Equal("#FF0A0000", lines[1].Colour);
            Assert.EndsWith(" 0x64: 0x00 0xFE | - Response = 254", lines[2].Text);
            Assert.Equal("#FF999190", lines[2].Colour);
        }
    }
}
