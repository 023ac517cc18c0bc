// Stand-in for the DALI bus adapter and its control gear (a device), not the product's code.
// Serves the adapter wire protocol ([length][payload] both ways) on one or more serial port paths.
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace DaliBusSimulator
{
    public static class Program
    {
        static readonly List<IPortChannel> _channels = new List<IPortChannel>();
        static readonly object _saveLock = new object();
        static PosixSignalRegistration _sigterm;
        static PosixSignalRegistration _sigint;
        static Bus _bus;
        static string _savePath;
        static string _saved;

        static int Usage()
        {
            Console.Error.WriteLine("usage: DaliBusSimulator --bus <bus.json> --port <path> [--port <path> ...] [--save <state.json>]");
            return 1;
        }

        public static int Main(string[] args)
        {
            string busPath = null;
            var portPaths = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (i + 1 >= args.Length)
                {
                    return Usage();
                }
                switch (args[i])
                {
                    case "--bus":
                        busPath = args[++i];
                        break;
                    case "--port":
                        portPaths.Add(args[++i]);
                        break;
                    case "--save":
                        _savePath = args[++i];
                        break;
                    default:
                        return Usage();
                }
            }
            if (busPath == null || portPaths.Count == 0)
            {
                return Usage();
            }

            _bus = Bus.Load(busPath);
            if (_savePath != null)
            {
                _saved = _bus.ToJson();
                _bus.Save(_savePath);
            }

            foreach (string portPath in portPaths)
            {
                _channels.Add(OperatingSystem.IsWindows() ? new SerialChannel(portPath) : new PseudoTerminal(portPath));
            }
            if (!OperatingSystem.IsWindows())
            {
                _sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
                _sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
            }
            Console.Out.WriteLine("READY " + string.Join(" ", portPaths));
            Console.Out.Flush();

            // One connection per port, all on the same bus
            var threads = new List<Thread>();
            foreach (IPortChannel channel in _channels)
            {
                var thread = new Thread(() => Serve(channel));
                thread.Start();
                threads.Add(thread);
            }
            foreach (Thread thread in threads)
            {
                thread.Join();
            }
            return 0;
        }

        static void Serve(IPortChannel channel)
        {
            var writeLock = new object();
            bool logging = false;
            // Frames of every connection go to this one while its logging is on; one it can't take
            // at once is dropped, so the bus does not wait for a log nobody reads
            Action<byte[]> report = packet =>
            {
                if (logging)
                {
                    lock (writeLock)
                    {
                        channel.TryWrite(Wire(packet));
                    }
                }
            };
            _bus.FrameLogged += report;
            while (true)
            {
                int length = channel.ReadByte();
                if (length < 0)
                {
                    break;
                }
                if (length == 0)
                {
                    continue;
                }
                var payload = new byte[length];
                bool complete = true;
                for (int i = 0; i < length; i++)
                {
                    int b = channel.ReadByte();
                    if (b < 0)
                    {
                        complete = false;
                        break;
                    }
                    payload[i] = (byte)b;
                }
                if (!complete)
                {
                    break;
                }
                if (Bus.IsLoggingSwitch(payload))
                {
                    logging = payload[2] == 1;
                }
                foreach (var reply in _bus.Process(payload))
                {
                    Write(channel, reply, writeLock);
                }
                Save();
            }
            _bus.FrameLogged -= report;
            channel.Dispose();
        }

        static void Write(IPortChannel channel, byte[] payload, object writeLock)
        {
            lock (writeLock)
            {
                channel.Write(Wire(payload));
            }
        }

        static byte[] Wire(byte[] payload)
        {
            var wire = new byte[payload.Length + 1];
            wire[0] = (byte)payload.Length;
            Array.Copy(payload, 0, wire, 1, payload.Length);
            return wire;
        }

        static void Save()
        {
            if (_savePath == null)
            {
                return;
            }
            lock (_saveLock)
            {
                // Written only when the gear's stored state changed.
                string json = _bus.ToJson();
                if (json != _saved)
                {
                    _bus.Save(_savePath);
                    _saved = json;
                }
            }
        }

        static void OnSignal(PosixSignalContext context)
        {
            // Removes the links; the default handling then ends the process.
            foreach (IPortChannel channel in _channels)
            {
                channel.Dispose();
            }
        }
    }
}
