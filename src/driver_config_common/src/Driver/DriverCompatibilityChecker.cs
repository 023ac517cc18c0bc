namespace driver_config_common.src.Driver
{
    public interface IDriverCompatibilityChecker
    {
        bool IsCompatible(long gtin, DriverSoftwareVersion swVersion);
    }

    /// <summary>
    /// Decides whether a driver found on the bus can take a configuration made for one product.
    /// </summary>
    public class DriverCompatibilityChecker : IDriverCompatibilityChecker
    {
        private readonly IProductDescriptionProvider provider;
        private readonly long gtin;
        private readonly DriverSoftwareVersion swVersion;

        public DriverCompatibilityChecker(IProductDescriptionProvider provider, long gtin, DriverSoftwareVersion swVersion)
        {
            this.provider = provider;
            this.gtin = gtin;
            this.swVersion = swVersion;
        }

        /// <summary>
        /// Compatible when the driver has the configuration's GTIN and its software version leads
        /// to the same product description as the configuration's.
        /// </summary>
        public bool IsCompatible(long gtin, DriverSoftwareVersion swVersion)
        {
            if (gtin != this.gtin)
            {
                return false;
            }
            ProductDescription configured = provider.GetDeviceInfo(this.gtin, this.swVersion);
            ProductDescription found = provider.GetDeviceInfo(gtin, swVersion);
            return configured != null && ReferenceEquals(configured, found);
        }
    }
}
