using System;
using System.Collections.Generic;
using System.Linq;
using driver_config_common.src.Driver.Config;
using NLog;

namespace driver_config_common.src.Driver.IO
{
    /// <summary>
    /// Compares a reference configuration with one read back from a driver.
    /// </summary>
    public class ConfigurationVerifier
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly Dictionary<DriverMode, Dictionary<GroupInstance, InstanceDescription>> modeDescriptions;

        public ConfigurationVerifier(Dictionary<DriverMode, Dictionary<GroupInstance, InstanceDescription>> modeDescriptions)
        {
            this.modeDescriptions = modeDescriptions;
        }

        /// <summary>
        /// Checks every value of the reference in modesToVerify (configMode when null) against
        /// the value read. A mode the read lacks fails; an instance the read lacks (no control
        /// gear to read it from) is left out; a value the read lacks or holds differently fails.
        /// Values named in readValueIsAlwaysCorrect are not compared: the value read replaces the
        /// reference's. Returns (all matching, reference modified).
        /// </summary>
        public (bool, bool) DoVerifyOf(Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> reference, IEnumerable<DriverMode> modesToVerify,
            Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> read, DriverMode configMode, string[] readValueIsAlwaysCorrect)
        {
            var alwaysCorrect = new HashSet<string>(readValueIsAlwaysCorrect ?? new string[0]);
            IEnumerable<DriverMode> modes = modesToVerify ?? new[] { configMode };
            bool matching = true;
            bool modified = false;

            foreach (DriverMode mode in modes)
            {
                if (!reference.TryGetValue(mode, out Dictionary<GroupInstance, IInstanceConfig> referenceInstances))
                {
                    continue;
                }
                if (!read.TryGetValue(mode, out Dictionary<GroupInstance, IInstanceConfig> readInstances))
                {
                    logger.Error($"Mode {mode} was not read back");
                    matching = false;
                    continue;
                }

                foreach (var instance in referenceInstances)
                {
                    if (modeDescriptions.TryGetValue(mode, out var described) && !described.ContainsKey(instance.Key))
                    {
                        continue;
                    }
                    if (!readInstances.TryGetValue(instance.Key, out IInstanceConfig readConfig))
                    {
                        logger.Info($"Instance {instance.Key} of mode {mode} was not read back, not verified");
                        continue;
                    }

                    foreach (var value in instance.Value.AsDictionary.ToList())
                    {
                        object readValue = readConfig.GetValue(value.Key, false);
                        if (alwaysCorrect.Contains(value.Key))
                        {
                            if (readValue != null && !AreEqual(value.Value, readValue))
                            {
                                instance.Value.SetValue(value.Key, readValue, true);
                                modified = true;
                            }
                            continue;
                        }
                        if (readValue == null)
                        {
                            logger.Error($"{mode} {instance.Key} {value.Key}: not read back");
                            matching = false;
                        }
                        else if (!AreEqual(value.Value, readValue))
                        {
                            logger.Error($"{mode} {instance.Key} {value.Key}: wrote {value.Value}, read {readValue}");
                            matching = false;
                        }
                    }
                }
            }
            return (matching, modified);
        }

        /// <summary>
        /// Booleans compare as booleans, whole numbers of any type by value, anything else by
        /// Equals.
        /// </summary>
        private static bool AreEqual(object a, object b)
        {
            if (a is bool || b is bool)
            {
                return a is bool && b is bool && (bool)a == (bool)b;
            }
            if (IsWholeNumber(a) && IsWholeNumber(b))
            {
                return Convert.ToInt64(a) == Convert.ToInt64(b);
            }
            return Equals(a, b);
        }

        private static bool IsWholeNumber(object value)
        {
            return value is long || value is int || value is short || value is byte || value is ushort || value is uint || value is sbyte;
        }
    }
}
