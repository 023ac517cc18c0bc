using System.Collections.Generic;
using System.Linq;

namespace driver_config_common.src.Driver
{
    public interface IProductDescriptionProvider
    {
        ProductDescription GetDeviceInfo(long gtin, DriverSoftwareVersion swVersion);
    }

    /// <summary>
    /// Finds the product description of a GTIN and software version among the loaded products.
    /// </summary>
    public class ProductDescriptionProvider : IProductDescriptionProvider
    {
        private readonly List<ProductDescription> products;

        public ProductDescriptionProvider(IEnumerable<ProductDescription> products)
        {
            this.products = products.ToList();
        }

        /// <summary>
        /// A description matches when the GTIN is equal and its software version, if it names one,
        /// has the same major and minor number. A null swVersion matches on the GTIN alone.
        /// Returns null when nothing matches.
        /// </summary>
        public ProductDescription GetDeviceInfo(long gtin, DriverSoftwareVersion swVersion)
        {
            foreach (ProductDescription product in products.Where(p => p.Gtin == gtin))
            {
                if (swVersion == null || product.SoftwareVersion == null)
                {
                    return product;
                }
                DriverSoftwareVersion productVersion = new DriverSoftwareVersion(product.SoftwareVersion);
                if (productVersion.Major == swVersion.Major && productVersion.Minor == swVersion.Minor)
                {
                    return product;
                }
            }
            return null;
        }
    }
}
