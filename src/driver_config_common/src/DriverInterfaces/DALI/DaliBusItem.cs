using driver_config_common.src.Driver;
using driver_config_common.src.Driver.ParameterMaps;

namespace driver_config_common.src.DriverInterfaces.DALI
{
    /// <summary>
    /// What a bus scan found at one address. Identity fields stay 0 or null for collisions and
    /// for gear without short address.
    /// </summary>
    public class DaliBusItem
    {
        public long gtin;
        public long serial;
        public DriverSoftwareVersion swVersion;
        // DALI numbering, 0..63 (see DaliNetwork.DeviceAddressToShortAddress); 255 for gear
        // without short address
        public byte shortAddress;
        public MemMapVersions memMapVersions;
        public DaliBusItemType type;
        public MultiLogicalControlGearInfo multiLogicalControlGearInfo;
        public char? productRevision;
        public uint? hardwareRevision;
    }
}
