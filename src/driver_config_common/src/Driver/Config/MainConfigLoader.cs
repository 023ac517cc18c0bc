using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using driver_config_common.src.Driver.Features;
using driver_config_common.src.Driver.IO;
using Newtonsoft.Json.Linq;

namespace driver_config_common.src.Driver.Config
{
    public interface IMainConfigLoader
    {
        Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> LoadConfigFromFile(Configuration config, Dictionary<DriverMode, Dictionary<GroupInstance, InstanceDescription>> modeDescriptions, bool fillDefaults);
    }

    /// <summary>
    /// Turns a saved configuration into the instance configurations of a product.
    /// </summary>
    public class MainConfigLoader : IMainConfigLoader
    {
        private readonly IFeaturegroupTransactionInfoStore txInfoStore;
        private readonly IParser parser;
        private readonly ImmutableDictionary<string, FeatureGroup> featureGroups;

        public MainConfigLoader(IFeaturegroupTransactionInfoStore txInfoStore, IParser parser, ImmutableDictionary<string, FeatureGroup> featureGroups)
        {
            this.txInfoStore = txInfoStore;
            this.parser = parser;
            this.featureGroups = featureGroups;
        }

        /// <summary>
        /// Keeps the saved modes and instances that the product describes, each with its saved
        /// values. With fillDefaults, a parameter of the instance's groups that the file lacks
        /// gets its DefaultValue, resolved like a script argument (so it may name another
        /// variable), as true or false for a boolean parameter. Throws KeyNotFoundException when
        /// a description names an unknown group.
        /// </summary>
        public Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> LoadConfigFromFile(Configuration config, Dictionary<DriverMode, Dictionary<GroupInstance, InstanceDescription>> modeDescriptions, bool fillDefaults)
        {
            var result = new Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>>();
            foreach (var mode in config.Parameters)
            {
                if (!modeDescriptions.TryGetValue(mode.Key, out Dictionary<GroupInstance, InstanceDescription> instanceDescriptions))
                {
                    continue;
                }
                var instances = new Dictionary<GroupInstance, IInstanceConfig>();
                foreach (var instance in mode.Value)
                {
                    if (!instanceDescriptions.TryGetValue(instance.Key, out InstanceDescription description))
                    {
                        continue;
                    }
                    // every group the instance names must have its scripts
                    txInfoStore.GetTxInfoMatchingMultipleGroupIdentifiers(description.Groups, ScriptGroupSelection.GetAllScriptGroups);

                    var instanceConfig = new InstanceConfig(new Dictionary<string, dynamic>(instance.Value));
                    if (fillDefaults)
                    {
                        FillDefaults(instanceConfig, description);
                    }
                    instances[instance.Key] = instanceConfig;
                }
                result[mode.Key] = instances;
            }
            return result;
        }

        private void FillDefaults(InstanceConfig instanceConfig, InstanceDescription description)
        {
            foreach (string groupId in description.Groups)
            {
                if (!featureGroups.TryGetValue(groupId, out FeatureGroup group))
                {
                    continue;
                }
                foreach (Parameter parameter in group.Parameters ?? new List<Parameter>())
                {
                    if (parameter.Id == null || parameter.DefaultValue == null || instanceConfig.GetValue(parameter.Id, false) != null)
                    {
                        continue;
                    }
                    object value = parser.ResolveValue(new JValue(parameter.DefaultValue), instanceConfig);
                    instanceConfig.SetValue(parameter.Id, parameter.Type == "boolean" ? Convert.ToBoolean(value) : value, true);
                }
            }
        }
    }
}
