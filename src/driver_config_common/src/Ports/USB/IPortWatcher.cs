using System.Collections.Generic;
using driver_config_common.Ports;

namespace driver_config_common.src.Ports.USB
{
    /// <summary>
    /// Lists the adapters that are connected now.
    /// </summary>
    public interface IPortWatcher
    {
        IEnumerable<ICompatiblePort> getPorts();
    }
}
