using System;
using System.Collections.Generic;
using driver_config_common.src.Driver.Config;

namespace driver_config_common.src.Driver
{
    /// <summary>
    /// Finds the mode a configuration is for, from the raw mode value it holds.
    /// </summary>
    public class DriverModeFinder
    {
        /// <summary>
        /// A single-mode product (info null) is always Single__INVALID. For a multi-mode product
        /// the first instance configuration holding info.CompareId gives the raw value, which
        /// ModeMap turns into the mode; with no such value, or a value ModeMap lacks, the answer
        /// is Single__INVALID.
        /// </summary>
        public DriverMode GetDriverMode(MultiModeBootstrapInfo info, Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> config)
        {
            if (info == null || config == null)
            {
                return DriverMode.Single__INVALID;
            }

            foreach (Dictionary<GroupInstance, IInstanceConfig> instances in config.Values)
            {
                foreach (IInstanceConfig instanceConfig in instances.Values)
                {
                    object raw = instanceConfig.GetValueNoThrow(info.CompareId, true);
                    if (raw == null)
                    {
                        continue;
                    }
                    long rawValue = Convert.ToInt64(raw);
                    if (info.ModeMap.TryGetValue(rawValue, out DriverMode mode))
                    {
                        return mode;
                    }
                    return DriverMode.Single__INVALID;
                }
            }
            return DriverMode.Single__INVALID;
        }
    }
}
