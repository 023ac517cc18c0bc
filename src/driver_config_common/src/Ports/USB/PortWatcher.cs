using System.Collections.Generic;
using System.IO.Ports;
using driver_config_common.Ports;
using driver_config_common.src.DriverInterfaces.NFC;

namespace driver_config_common.src.Ports.USB
{
    /// <summary>
    /// The serial ports, one PortSerial each, the connected USB DALI adapters, one PortUSBDali
    /// each, named "USB 1", "USB 2", ... in the order Windows lists them, and the USB NFC readers,
    /// one PortNFCPcsc each.
    /// </summary>
    public class PortWatcher : IPortWatcher
    {
        private readonly USBWatcher usbWatcher;
        private readonly ElvotraTagFactory tagFactory;

        public PortWatcher(USBWatcher usbWatcher, ElvotraTagFactory tagFactory)
        {
            this.usbWatcher = usbWatcher;
            this.tagFactory = tagFactory;
        }

        public IEnumerable<ICompatiblePort> getPorts()
        {
            var ports = new List<ICompatiblePort>();
            foreach (string name in SerialPort.GetPortNames())
            {
                ports.Add(new PortSerial(name));
            }
            List<string> paths = usbWatcher.GetDaliAdapterPaths();
            for (int i = 0; i < paths.Count; i++)
            {
                ports.Add(new PortUSBDali(paths[i], $"USB {i + 1}"));
            }
            foreach (string reader in PortNFCPcsc.ListReaders())
            {
                ports.Add(new PortNFCPcsc(reader, tagFactory));
            }
            return ports;
        }
    }
}
