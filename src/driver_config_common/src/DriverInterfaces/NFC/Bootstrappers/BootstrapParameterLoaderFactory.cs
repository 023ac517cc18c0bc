using System.Collections.Generic;
using System.Linq;
using driver_config_common.src.Driver.DeviceParameterMaps;
using driver_config_common.src.Driver.ParameterMaps;

namespace driver_config_common.src.DriverInterfaces.NFC.Bootstrappers
{
    public class BootstrapParameterLoaderFactory
    {
        private readonly ParameterMapLoader parameterMapLoader;

        public BootstrapParameterLoaderFactory(ParameterMapLoader parameterMapLoader)
        {
            this.parameterMapLoader = parameterMapLoader;
        }

        public BootstrapParameterLoader Create(MemMapVersions versions)
        {
            return new BootstrapParameterLoader(parameterMapLoader.GetParameterMap(versions).Bootstrap);
        }
    }

    /// <summary>
    /// Reads the identity values that the bootstrap entries of a parameter map place in the
    /// memory banks.
    /// </summary>
    public class BootstrapParameterLoader
    {
        private readonly List<BootstrapEntry> entries;

        public BootstrapParameterLoader(List<BootstrapEntry> entries)
        {
            this.entries = entries ?? new List<BootstrapEntry>();
        }

        /// <summary>
        /// The entry's bytes, most significant first; null when the map has no such entry.
        /// </summary>
        public long? Read(IMemoryBanks memory, string name)
        {
            BootstrapEntry entry = entries.FirstOrDefault(e => e.Name == name);
            if (entry == null)
            {
                return null;
            }
            long value = 0;
            for (int i = 0; i < entry.Length; i++)
            {
                value = (value << 8) | memory.ReadMemory(entry.DaliBank, (byte)(entry.DaliAddress + i));
            }
            return value;
        }
    }
}
