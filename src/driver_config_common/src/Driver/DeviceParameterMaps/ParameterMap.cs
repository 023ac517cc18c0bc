using System.Collections.Generic;
using System.Linq;

namespace driver_config_common.src.Driver.DeviceParameterMaps
{
    /// <summary>
    /// Where each parameter of one memory map version lives in the gear's memory banks.
    /// </summary>
    public class ParameterMap
    {
        public List<ParameterMapEntry> Parameters { get; set; } = new List<ParameterMapEntry>();
        // where a driver's identity lies on its NFC tag
        public List<BootstrapEntry> Bootstrap { get; set; } = new List<BootstrapEntry>();
    }

    public class ParameterMapEntry
    {
        public string Name { get; set; }
        public long? DaliBank { get; set; }
        public long? DaliAddress { get; set; }
        // the instance the entry belongs to; null for entries of every instance
        public GroupInstance? Instance { get; set; }
    }

    public class ParameterMapFilter
    {
        /// <summary>
        /// The entries of map that belong to instance: its own and those of every instance.
        /// </summary>
        public ParameterMap GetMapForGroupInstance(GroupInstance instance, ParameterMap map)
        {
            return new ParameterMap
            {
                Parameters = map.Parameters.Where(p => p.Instance == null || p.Instance == instance).ToList()
            };
        }
    }
}
