using driver_config_common.src.Driver;

namespace driver_config_common.src.DriverInterfaces.DALI
{
    /// <summary>
    /// Whether the product with this GTIN and base software version (major.minor) carries an
    /// extended software version part.
    /// </summary>
    public delegate bool IsElvotraExtendedSwVerDelegate(long gtin, DriverSoftwareVersion baseVersion);
}
