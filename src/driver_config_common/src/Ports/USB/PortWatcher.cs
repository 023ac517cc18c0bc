using System.Collections.Generic;
using driver_config_common.Ports;

namespace driver_config_common.src.Ports.USB
{
    /// <summary>
    /// The connected USB DALI adapters, one PortUSBDali each, named "USB 1", "USB 2", ... in the
    /// order Windows lists them.
    /// </summary>
    public class PortWatcher : IPortWatcher
    {
        private readonly USBWatcher usbWatcher;

        public PortWatcher(USBWatcher usbWatcher)
        {
            this.usbWatcher = usbWatcher;
        }

        public IEnumerable<ICompatiblePort> getPorts()
        {
            var ports = new List<ICompatiblePort>();
            List<string> paths = usbWatcher.GetDaliAdapterPaths();
            for (int i = 0; i < paths.Count; i++)
            {
                ports.Add(new PortUSBDali(paths[i], $"USB {i + 1}"));
            }
            return ports;
        }
    }
}
