/*
 * Immutable record of a driver's identity for the UI: gtin, serial, software version and memory
 * map versions, plus optional product and hardware revisions, all set once in the constructor.
 */
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.ParameterMaps;

namespace FenviNor
{
    public class NFCDriverInfo : IUI_DriverInfo
    {
        public NFCDriverInfo(long gtin, long serial,
            DriverSoftwareVersion swVersion, MemMapVersions MemMapVersions,
            char? productRevision, uint? hardwareRevision)
        {
            this.gtin = gtin;
            this.serial = serial;
            this.swVersion = swVersion;
            this.MemMapVersions = MemMapVersions;
            this.productRevision = productRevision;
            this.hardwareRevision = hardwareRevision;
        }
        public long gtin { get; }
        public long serial { get; }
        public DriverSoftwareVersion swVersion { get; }
        public MemMapVersions MemMapVersions { get; }
        /// <summary>
        /// Either revision may be null, and the constructor stores every value without checking it.
        /// </summary>
        public char? productRevision { get; }
        public uint? hardwareRevision { get; }
    }
}
