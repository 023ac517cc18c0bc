// Stand-in for the DALI bus adapter and its control gear (a device), not the product's code.
// Serves the adapter wire protocol ([length][payload] both ways) on a serial port path.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DaliBusSimulator
{
    public static class Program
    {
        static IPortChannel _channel;
        static PosixSignalRegistration _sigterm;
        static PosixSignalRegistration _sigint;

        static int Usage()
        {
            Console.Error.WriteLine("usage: DaliBusSimulator --bus <bus.json> --port <path> [--save <state.json>]");
            return 1;
        }

        public static int Main(string[] args)
        {
            string busPath = null;
            string portPath = null;
            string savePath = null;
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
                        portPath = args[++i];
                        break;
                    case "--save":
                        savePath = args[++i];
                        break;
                    default:
                        return Usage();
                }
            }
            if (busPath == null || portPath == null)
            {
                return Usage();
            }

            Bus bus = Bus.Load(busPath);
            string saved = null;
            if (savePath != null)
            {
                saved = bus.ToJson();
                bus.Save(savePath);
            }

            if (OperatingSystem.IsWindows())
            {
                _channel = new SerialChannel(portPath);
            }
            else
            {
                _channel = new PseudoTerminal(portPath);
                _sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
                _sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
            }
            Console.Out.WriteLine("READY " + portPath);
            Console.Out.Flush();

            while (true)
            {
                int length = _channel.ReadByte();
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
                    int b = _channel.ReadByte();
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
                foreach (var reply in bus.Process(payload))
                {
                    var wire = new byte[reply.Length + 1];
                    wire[0] = (byte)reply.Length;
                    Array.Copy(reply, 0, wire, 1, reply.Length);
                    _channel.Write(wire);
                }
                if (savePath != null)
                {
                    // Written only when the gear's stored state changed.
                    string json = bus.ToJson();
                    if (json != saved)
                    {
                        bus.Save(savePath);
                        saved = json;
                    }
                }
            }
            _channel.Dispose();
            return 0;
        }

        static void OnSignal(PosixSignalContext context)
        {
            // Removes the link; the default handling then ends the process.
            if (_channel != null)
            {
                _channel.Dispose();
            }
        }
    }
}
