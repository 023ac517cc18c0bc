using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.Features;

namespace Elvotra
{
    /// <summary>
    /// Helper class to load default values on creating a new configuration
    /// </summary>
    internal class DefaultConfigurationLoader
    {
        private readonly ImmutableDictionary<string, FeatureGroup> featureGroups;

        /// <summary>
        /// Create a new instance with the driver feature model.
        /// </summary>
        /// <param name="fg">Driver feature groups</param>
        public DefaultConfigurationLoader(ImmutableDictionary<string, FeatureGroup> fg)
        {
            featureGroups = fg;
        }

        /// <summary>
        /// Load default values to an instance config from all the FeatureGroups with matching groupName keys.
        /// Only implemented for input and test variables, output variables cannot have defaults
        /// </summary>
        /// <param name="config">The instance configuration to load defaults to</param>
        public void Load(IEnumerable<string> groupNames, IInstanceConfig config)
        {
            // Only Input and Test groups whose key is in groupNames contribute. An empty
            // groupNames loads nothing.
            foreach (var variable in featureGroups
                         .Where(fg => fg.Value.Type == FeatureGroup.GroupType.Input ||
                                      fg.Value.Type == FeatureGroup.GroupType.Test)
                         .Where(fg => groupNames.Contains(fg.Key))
                         .SelectMany(fg => fg.Value.TestConfigurations.A))
            {
                // Pairs are written in enumeration order, one SetValue call per entry.
                config.SetValue(variable.Key, variable.Value, false);
            }
        }
    }
}
