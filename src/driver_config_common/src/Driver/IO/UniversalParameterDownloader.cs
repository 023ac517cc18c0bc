/*
 * Reads a driver's configuration. It first finds the driver's mode, then, for every mode editable
 * from it, reads every instance that reaches control gear by running the chosen groups' read
 * scripts through InfineonParameterLoader. The transaction info store supplies the script for each
 * group id, featureGroups decides which groups count as settings, and AvailableModeCalculator
 * gives the editable modes. The result maps mode, then instance, to the values read, the same
 * shape that Configuration's in-memory constructor takes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.DeviceParameterMaps;
using driver_config_common.src.Driver.Features;
using driver_config_common.src.Driver.IO.InfineonNLM;
using driver_config_common.src.DriverInterfaces;
using driver_config_common.src.DriverInterfaces.DALI;
using NLog;

namespace driver_config_common.src.Driver.IO
{
    /// <summary>
    /// Reads a full configuration back from a driver.
    /// </summary>
    public class UniversalParameterDownloader
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IFeaturegroupTransactionInfoStore txInfoStore;
        private readonly InfineonParameterLoader instanceLoader;
        private readonly IParser parser;
        private readonly ImmutableDictionary<string, FeatureGroup> featureGroups;
        private readonly AvailableModeCalculator modeCalculator;

        public UniversalParameterDownloader(IFeaturegroupTransactionInfoStore txInfoStore, InfineonParameterLoader infineonLoader, IParser parser,
            ImmutableDictionary<string, FeatureGroup> featureGroups, AvailableModeCalculator modeCalculator)
        {
            this.txInfoStore = txInfoStore;
            this.instanceLoader = infineonLoader;
            this.parser = parser;
            this.featureGroups = featureGroups;
            this.modeCalculator = modeCalculator;
        }

        /// <summary>
        /// Reads the driver's mode (multi-mode products) and then every instance of the modes that
        /// mode can edit; the callers pass false for readAllModes. getExtraScripts may add a
        /// script group per instance (null: none). Groups of type READ_ONLY, SMART_PARAMETERS and
        /// Test are read only with includeReadOnlyGroups. An instance without a logical control
        /// gear is left out. When the driver's mode is not one the product describes,
        /// incompatibleConnectorModeCallback is called and the result is empty. A group that
        /// fails to read is left out with skipFailedGroups, and throws otherwise.
        /// </summary>
        public Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> ReadMainConfig(ProductDescription description, HardwareInterfaces hw,
            ParameterAccessibility access, Func<GroupInstance, ScriptGroup> getExtraScripts, bool readAllModes, bool includeReadOnlyGroups, ParameterMap map,
            Action incompatibleConnectorModeCallback, bool skipFailedGroups)
        {
            var result = new Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>>();

            // The mode is read first because it decides which modes are read; a single-mode
            // product needs no read for it.
            DriverMode deviceMode = ReadDriverMode(description, hw, map);
            if (!description.ModeDescriptions.ContainsKey(deviceMode))
            {
                logger.Warn($"Driver is in mode {deviceMode}, which the product does not describe");
                incompatibleConnectorModeCallback?.Invoke();
                // The result is an empty dictionary, not null.
                return result;
            }

            // Modes the product does not describe are skipped silently. If the editable modes are
            // A and B and the product describes only A, only A is read.
            foreach (DriverMode mode in modeCalculator.GetEditableModes(deviceMode).Where(m => description.ModeDescriptions.ContainsKey(m)).ToList())
            {
                var instances = new Dictionary<GroupInstance, IInstanceConfig>();
                foreach (var instance in description.ModeDescriptions[mode])
                {
                    // An unreachable instance gets no entry at all; access appears only in the
                    // log.
                    if (!InstanceMappedParameterOperatorCreator.Reaches(hw, instance.Key))
                    {
                        logger.Info($"Instance {instance.Key} of mode {mode} has no control gear (access {access}), not read");
                        continue;
                    }
                    var (parameterOperator, endpoint) = InstanceMappedParameterOperatorCreator.Create(hw, map, false, instance.Key);

                    var groups = new List<ScriptGroup>();
                    // Groups keep the order in which the product description lists them.
                    foreach (string groupId in instance.Value.Groups)
                    {
                        // A group id missing from features.json counts as settings and is always
                        // read.
                        if (includeReadOnlyGroups || IsSettingsGroup(groupId))
                        {
                            // Only the script group is used from the store's result.
                            groups.Add(txInfoStore.GetTxInfoMatchingSingleGroupIdentifier(groupId).Item1);
                        }
                    }
                    ScriptGroup extra = getExtraScripts?.Invoke(instance.Key);
                    if (extra != null)
                    {
                        groups.Add(extra);
                    }

                    // Each instance gets its own operator and endpoint from Create above.
                    instances[instance.Key] = ReadInstance(groups, parameterOperator, endpoint, skipFailedGroups);
                }
                // A mode whose instances all lack control gear still gets an entry, with an empty
                // dictionary.
                result[mode] = instances;
            }
            return result;
        }

        private bool IsSettingsGroup(string groupId)
        {
            if (!featureGroups.TryGetValue(groupId, out FeatureGroup group))
            {
                return true;
            }
            // Test, SMART_PARAMETERS and READ_ONLY groups fall through to false.
            return group.Type == FeatureGroup.GroupType.Params || group.Type == FeatureGroup.GroupType.Input;
        }

        private IInstanceConfig ReadInstance(List<ScriptGroup> groups, DaliParameterOperator parameterOperator, IDaliEndpoint endpoint, bool skipFailedGroups)
        {
            if (!skipFailedGroups)
            {
                // Without skipping, all groups are read in one call, and a failure in any group
                // ends the whole ReadMainConfig.
                return instanceLoader.LoadInstance(parser, groups, parameterOperator, endpoint);
            }

            var config = new InstanceConfig();
            foreach (ScriptGroup group in groups)
            {
                try
                {
                    // One call per group, so a failing group loses only its own values.
                    IInstanceConfig read = instanceLoader.LoadInstance(parser, new[] { group }, parameterOperator, endpoint);
                    foreach (var value in read.AsDictionary)
                    {
                        // Values are stored as read, with no literal parsing. A later group that
                        // reads the same id overwrites the earlier value.
                        config.SetValue(value.Key, value.Value, true);
                    }
                }
                catch (Exception e)
                {
                    // Any exception is caught here, logged, and the remaining groups are still
                    // read.
                    logger.Warn(e, "Reading a feature group failed, left out");
                }
            }
            return config;
        }

        /// <summary>
        /// Single__INVALID for a single-mode product; otherwise the mode the read script of the
        /// bootstrap group reports, through the device-wide instance.
        /// </summary>
        private DriverMode ReadDriverMode(ProductDescription description, HardwareInterfaces hw, ParameterMap map)
        {
            MultiModeBootstrapInfo info = description.MultiModeBootstrapInfo;
            if (info == null)
            {
                return DriverMode.Single__INVALID;
            }
            // This instance serves as the device-wide instance for reading the mode.
            GroupInstance deviceInstance = GroupInstance.ManualProfileEvenness;
            var (parameterOperator, endpoint) = InstanceMappedParameterOperatorCreator.Create(hw, map, false, deviceInstance);
            ScriptGroup modeGroup = txInfoStore.GetTxInfoMatchingSingleGroupIdentifier(info.GroupToRead).Item1;
            // Failures here propagate; skipFailedGroups does not cover the mode read.
            IInstanceConfig modeConfig = instanceLoader.LoadInstance(parser, new[] { modeGroup }, parameterOperator, endpoint);
            // The read values are wrapped under Single__INVALID in the shape that DriverModeFinder
            // takes.
            var config = new Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>>
            {
                { DriverMode.Single__INVALID, new Dictionary<GroupInstance, IInstanceConfig> { { deviceInstance, modeConfig } } }
            };
            return new DriverModeFinder().GetDriverMode(info, config);
        }
    }
}
