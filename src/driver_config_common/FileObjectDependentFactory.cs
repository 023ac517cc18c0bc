/*
 * Builds the objects that depend on the loaded description files: the product description provider
 * and the feature group transaction store, both from IFileObjectStore.deviceDescriptions, and the
 * main config loader. The loader takes the store, so the store must be created first. Call these
 * only after LoadFiles, because deviceDescriptions is null until then.
 */
using System.Collections.Immutable;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.Features;
using driver_config_common.src.Driver.IO;
using driver_config_common.src.Driver.ParameterMaps;

namespace driver_config_common
{
    /// <summary>
    /// Creates the objects that need the loaded files.
    /// </summary>
    public interface IFileObjectDependentFactory
    {
        IProductDescriptionProvider CreateProductDescriptionProvider(IFileObjectStore files);
        IFeaturegroupTransactionInfoStore CreateStore(IFileObjectStore files);
        IMainConfigLoader CreateMainConfigLoader(IFeaturegroupTransactionInfoStore txInfoStore, IParser parser, ImmutableDictionary<string, FeatureGroup> featureGroups);
    }

    public class FileObjectDependentFactory : IFileObjectDependentFactory
    {
        public FileObjectDependentFactory(ParameterMapLoader parameterMapLoader)
        {
        }

        public IProductDescriptionProvider CreateProductDescriptionProvider(IFileObjectStore files)
        {
            // Reads deviceDescriptions, which only LoadFiles sets; before that call the access
            // throws NullReferenceException.
            return new ProductDescriptionProvider(files.deviceDescriptions.products);
        }

        public IFeaturegroupTransactionInfoStore CreateStore(IFileObjectStore files)
        {
            // The store gets the same feature group dictionary that was read from features.json.
            return new FeaturegroupTransactionInfoStore(files.deviceDescriptions.featureGroups);
        }

        public IMainConfigLoader CreateMainConfigLoader(IFeaturegroupTransactionInfoStore txInfoStore, IParser parser, ImmutableDictionary<string, FeatureGroup> featureGroups)
        {
            // Each call builds a new loader; nothing is cached here.
            return new MainConfigLoader(txInfoStore, parser, featureGroups);
        }
    }
}
