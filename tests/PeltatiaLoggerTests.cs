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
        /// <summary>
        /// The logger window's view model polling the simulator's logger connection.
        /// </summary>
        internal sealed class BusLog
        {
            readonly LockingDispatcher dispatcher = new LockingDispatcher();
            readonly ObservableCollection<StatusInfo> log;
            readonly object vm;

            public BusLog(SimulatorProcess sim)
            {
                // The logger window's view model is internal to the program, hence reflection.
                var vmType = typeof(ProgramReturnCodes).Assembly.GetType("Elvotra.LoggerDecoderViewModel");
                vm = Activator.CreateInstance(vmType, dispatcher, new ObservableCollection<ICompatiblePort> { new PortSerial(sim.LoggerPortPath) });
                log = (ObservableCollection<StatusInfo>)vmType.GetProperty("DaliActionLog").GetValue(vm);
                Select(0);
            }

            // Selects the port at index (-1 none) as the window's list does, giving the selection
            public int Select(int index)
            {
                var selected = vm.GetType().GetProperty("selectedCompatiblePort");
                selected.SetValue(vm, index);
                return (int)selected.GetValue(vm);
            }

            // The lines so far, once there are count of them or two seconds have passed
            public StatusInfo[] Lines(int count)
            {
                StatusInfo[] lines = Array.Empty<StatusInfo>();
                for (int i = 0; i < 100 && lines.Length < count; i++)
                {
                    Thread.Sleep(20);
                    lock (dispatcher.Lock)
                    {
                        lines = log.ToArray();
                    }
                }
                return lines;
            }
        }

        [Fact]
        public void Logger_DecodesMemoryReadSentThroughSameSimulator_WithTheDtr0ItUsed()
        {
            using var sim = new SimulatorProcess("peltatia-single.json");
            var log = new BusLog(sim);

            var port = new PortSerial(sim.PortPath);
            Assert.True(port.Open());
            // bank 5, location 3 of short address 3: the output current's low byte
            Assert.Equal(94, new DaliEndpoint(new DaliPortHelper(port), 7).ReadMemory(5, 3));
            port.Close();

            StatusInfo[] lines = log.Lines(5);
            Assert.Equal("Succesfully opened port " + sim.LoggerPortPath, lines[0].Text);
            Assert.EndsWith(" 0x50: 0xA3 0x03 | DTR0 = 3", lines[2].Text);
            Assert.EndsWith(" 0x54: 0x07 0xC5 | Device 4: Read memory [0x05:0x03]", lines[3].Text);
            Assert.Equal("#FF0A0000", lines[3].Colour);
            Assert.EndsWith(" 0x64: 0x00 0x5E | - Response = 94", lines[4].Text);
            Assert.Equal("#FF999190", lines[4].Colour);

            // a cleared selection only closes the port
            Assert.Equal(-1, log.Select(-1));
        }
    }
}
