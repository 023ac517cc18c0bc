using System.Collections.Generic;
using driver_config_common.Ports;
using driver_config_common.src.DriverInterfaces.NFC.Bootstrappers;
using driver_config_common.src.Ports.USB;

namespace driver_config_common.src.DriverInterfaces.NFC
{
    /// <summary>
    /// Used instead of the USB watcher when no reader is at hand (--enable-file-nfc): one NFC port
    /// whose tags are the files of FileNames.NFCFileDoubleFolder.
    /// </summary>
    public class PortWatcherNFCFileDouble : IPortWatcher
    {
        private readonly PortNFCFile port;

        public PortWatcherNFCFileDouble(BootstrapParameterLoaderFactory factory)
        {
            port = new PortNFCFile(FileNames.NFCFileDoubleFolder, new ElvotraTagFactory(new STBootstrapperFactory(factory)));
        }

        public IEnumerable<ICompatiblePort> getPorts()
        {
            return new List<ICompatiblePort> { port };
        }
    }
}
