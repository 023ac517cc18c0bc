/*
 * Plain data holder pairing a device's display name with its gtin and driver software version.
 */
using driver_config_common.src.Driver;

namespace FenviNor
{
    public class DeviceInfo
    {
        public string DisplayName { get; set; }
        public long gtin;
        public DriverSoftwareVersion version;
    }
}
