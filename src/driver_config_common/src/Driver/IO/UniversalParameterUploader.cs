using System;
using System.Collections.Generic;
using System.Linq;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.DeviceParameterMaps;
using driver_config_common.src.DriverInterfaces;
using driver_config_common.src.DriverInterfaces.DALI;
using NLog;

namespace driver_config_common.src.Driver.IO
{
    public interface IUniversalParameterUploader
    {
        (bool, IEnumerable<DriverMode>) UploadTo(ProductDescription description, Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> config,
            HardwareInterfaces hw, ParameterAccessibility access, ParameterMap map, Action<string> progress, bool uploadAllModes);
    }

    /// <summary>
    /// Uploads a full configuration to a driver that is already in the configuration's mode.
    /// </summary>
    public class UniversalParameterUploader : IUniversalParameterUploader
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly AvailableModeCalculator modeCalculator;
        private readonly GroupUploader groupUploader;
        private readonly Func<IEnumerable<string>, IEnumerable<ScriptGroup>> getUploadScripts;
        private readonly DriverModeFinder driverModeFinder;

        /// <param name="getUploadScripts">the script groups to write for the group ids of one instance, in upload order</param>
        public UniversalParameterUploader(AvailableModeCalculator modeCalculator, GroupUploader groupUploader,
            Func<IEnumerable<string>, IEnumerable<ScriptGroup>> getUploadScripts, DriverModeFinder driverModeFinder)
        {
            this.modeCalculator = modeCalculator;
            this.groupUploader = groupUploader;
            this.getUploadScripts = getUploadScripts;
            this.driverModeFinder = driverModeFinder;
        }

        /// <summary>
        /// Writes every instance of the modes the configuration's mode can edit (uploadAllModes, which
        /// every caller passes false, changes nothing). An instance without a logical control
        /// gear is left out when access is OneChannelOnly and fails the upload otherwise.
        /// progress (may be null) hears of each instance written. Returns (success, modes
        /// uploaded); a bus error is thrown.
        /// </summary>
        public (bool, IEnumerable<DriverMode>) UploadTo(ProductDescription description, Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> config,
            HardwareInterfaces hw, ParameterAccessibility access, ParameterMap map, Action<string> progress, bool uploadAllModes)
        {
            DriverMode configMode = driverModeFinder.GetDriverMode(description.MultiModeBootstrapInfo, config);
            List<DriverMode> modes = modeCalculator.GetEditableModes(configMode)
                .Where(m => config.ContainsKey(m) && description.ModeDescriptions.ContainsKey(m))
                .ToList();
            if (modes.Count == 0)
            {
                logger.Error($"Configuration holds no mode to upload (configuration mode {configMode})");
                return (false, modes);
            }

            foreach (DriverMode mode in modes)
            {
                foreach (var instance in config[mode])
                {
                    if (!description.ModeDescriptions[mode].TryGetValue(instance.Key, out InstanceDescription instanceDescription))
                    {
                        continue;
                    }

                    if (!InstanceMappedParameterOperatorCreator.Reaches(hw, instance.Key))
                    {
                        if (access == ParameterAccessibility.OneChannelOnly)
                        {
                            logger.Info($"Instance {instance.Key} of mode {mode} has no control gear, left out");
                            continue;
                        }
                        logger.Error($"Instance {instance.Key} of mode {mode} has no control gear");
                        return (false, modes);
                    }

                    var (parameterOperator, ep) = InstanceMappedParameterOperatorCreator.Create(hw, map, false, instance.Key);
                    IEnumerable<ScriptGroup> groups = getUploadScripts(instanceDescription.Groups);
                    logger.Debug($"Uploading mode {mode}, instance {instance.Key}");
                    groupUploader.Upload(groups, instance.Value, parameterOperator, ep);
                    progress?.Invoke($"Uploaded {mode} {instance.Key}");
                }
            }
            return (true, modes);
        }
    }
}
