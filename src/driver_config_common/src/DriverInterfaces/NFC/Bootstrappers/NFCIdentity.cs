using driver_config_common.src.Driver;
using driver_config_common.src.Driver.ParameterMaps;

namespace driver_config_common.src.DriverInterfaces.NFC.Bootstrappers
{
    /// <summary>
    /// A driver's identity as read from its tag; the revisions are null where its map names none.
    /// </summary>
    public class NFCIdentity
    {
        public long Gtin { get; set; }
        public long Serial { get; set; }
        public DriverSoftwareVersion SwVersion { get; set; }
        public MemMapVersions MemMapVersions { get; set; }
        public char? ProductRevision { get; set; }
        public uint? HardwareRevision { get; set; }
    }
}
