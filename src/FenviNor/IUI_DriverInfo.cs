/*
 * Exposes a driver's identifying data: software and memory map versions, optional product and
 * hardware revisions, GTIN and serial number.
 */
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.ParameterMaps;
using Newtonsoft.Json.Linq;
using NLog;

namespace FenviNor
{
    public interface IUI_DriverInfo
    {
        public DriverSoftwareVersion swVersion { get; }
        public MemMapVersions MemMapVersions { get; }
        public char? productRevision { get; }
        public uint? hardwareRevision { get; }
        public long gtin { get; }
        public long serial { get; }
    }
}
