/*
 * Loads the three JSON description files from the installation config folder named by IFileNames
 * and keeps them together as one DeviceDescriptions object. deviceDescriptions stays null until
 * LoadFiles runs, and each later call replaces it as a whole. The private nested classes mirror
 * the top-level shape of each file so that Newtonsoft.Json can fill them. Their other keys are
 * ignored under the default settings.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.AutoParameters;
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
    /// The feature groups (features.json), products (products.json) and auto parameters
    /// (AutoParameters.json) the application knows.
    /// </summary>
    public class DeviceDescriptions
    {
        /// <summary>
        /// Products are copied into an immutable list. The feature group dictionary and the auto
        /// parameter list are kept as given, so the auto parameter list stays mutable and is shared
        /// with whoever built it.
        /// </summary>
        public DeviceDescriptions(ImmutableDictionary<string, FeatureGroup> featureGroups, IEnumerable<ProductDescription> products, List<IBasedOnParameterIds> autoParameters)
        {
            this.featureGroups = featureGroups;
            this.products = ImmutableList.CreateRange(products);
            this.autoParameters = autoParameters;
        }

        public ImmutableDictionary<string, FeatureGroup> featureGroups { get; }
        public ImmutableList<ProductDescription> products { get; }
        public List<IBasedOnParameterIds> autoParameters { get; }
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
        /// Reads features.json ({ "FeatureGroups": { id: group } }), products.json
        /// ({ "Products": [ product ] }) and AutoParameters.json ({ "SmartData": [ ... ],
        /// "Statistics": [ ... ] }) from the installation config folder. Throws when one is
        /// missing or malformed.
        /// </summary>
        public void LoadFiles()
        {
            string folder = fileNames.InstallationConfigFilesPath;
            var features = JsonConvert.DeserializeObject<FeaturesFile>(File.ReadAllText(Path.Combine(folder, "features.json")));
            var products = JsonConvert.DeserializeObject<ProductsFile>(File.ReadAllText(Path.Combine(folder, "products.json")));
            // A file that is empty or holds just null deserializes to null. A file without the
            // expected key leaves that property null. Both cases end in the same
            // InvalidDataException.
            if (features?.FeatureGroups == null || products?.Products == null)
            {
                throw new InvalidDataException("Installation config files in " + folder + " lack their feature groups or products");
            }
            // This file is read only after the first two pass their check, so a bad features or
            // products file is reported before it is opened.
            var auto = JsonConvert.DeserializeObject<AutoParametersFile>(File.ReadAllText(Path.Combine(folder, "AutoParameters.json")));
            // The auto parameter list holds every SmartData entry first and then every Statistics
            // entry, each seen through IBasedOnParameterIds. The group ids stay the keys used in
            // features.json.
            deviceDescriptions = new DeviceDescriptions(features.FeatureGroups.ToImmutableDictionary(), products.Products,
                auto.SmartData.Cast<IBasedOnParameterIds>().Concat(auto.Statistics).ToList());
        }

        /// <summary>
        /// Only FeatureGroups is read from features.json.
        /// </summary>
        private class FeaturesFile
        {
            public Dictionary<string, FeatureGroup> FeatureGroups { get; set; }
        }

        private class ProductsFile
        {
            public List<ProductDescription> Products { get; set; }
        }

        private class AutoParametersFile
        {
            public List<AutoSmartDataParameter> SmartData { get; set; }
            public List<StatisticsParameter> Statistics { get; set; }
        }
    }
}
