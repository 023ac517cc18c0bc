using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Features;
using Newtonsoft.Json;

namespace driver_config_common
{
    /// <summary>
    /// Holds the loaded device description files.
    /// </summary>
    public interface IFileObjectStore
    {
        void LoadFiles();
        DeviceDescriptions deviceDescriptions { get; }
    }

    /// <summary>
    /// The feature groups (features.json) and products (products.json) the application knows.
    /// </summary>
    public class DeviceDescriptions
    {
        public DeviceDescriptions(ImmutableDictionary<string, FeatureGroup> featureGroups, IEnumerable<ProductDescription> products)
        {
            this.featureGroups = featureGroups;
            this.products = ImmutableList.CreateRange(products);
        }

        public ImmutableDictionary<string, FeatureGroup> featureGroups { get; }
        public ImmutableList<ProductDescription> products { get; }
    }

    public class FileObjectStore : IFileObjectStore
    {
        private readonly IFileNames fileNames;

        public FileObjectStore(IFileNames fileNames)
        {
            this.fileNames = fileNames;
        }

        public DeviceDescriptions deviceDescriptions { get; private set; }

        /// <summary>
        /// Reads features.json ({ "FeatureGroups": { id: group } }) and products.json
        /// ({ "Products": [ product ] }) from the installation config folder. Throws when either
        /// is missing or malformed.
        /// </summary>
        public void LoadFiles()
        {
            string folder = fileNames.InstallationConfigFilesPath;
            var features = JsonConvert.DeserializeObject<FeaturesFile>(File.ReadAllText(Path.Combine(folder, "features.json")));
            var products = JsonConvert.DeserializeObject<ProductsFile>(File.ReadAllText(Path.Combine(folder, "products.json")));
            if (features?.FeatureGroups == null || products?.Products == null)
            {
                throw new InvalidDataException("Installation config files in " + folder + " lack their feature groups or products");
            }
            deviceDescriptions = new DeviceDescriptions(features.FeatureGroups.ToImmutableDictionary(), products.Products);
        }

        private class FeaturesFile
        {
            public Dictionary<string, FeatureGroup> FeatureGroups { get; set; }
        }

        private class ProductsFile
        {
            public List<ProductDescription> Products { get; set; }
        }
    }
}
