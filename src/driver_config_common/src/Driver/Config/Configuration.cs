/*
 * Loads and saves a driver configuration as JSON, mapping mode, then instance, then variable id to
 * a value. Loading from a file checks that the file exists, parses it, requires Gtin and
 * Parameters, and turns each JSON value into a long, double, bool, string or null. Every failure
 * reaches the caller as ConfigurationLoadFailedException with its error kind. The other
 * constructor copies values from in-memory instance configs, and WriteToFile writes the same shape
 * back, indented.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace driver_config_common.src.Driver.Config
{
    /// <summary>
    /// Why a saved configuration could not be loaded. The callers spell the two errors in two
    /// styles; the upper-case names are aliases.
    /// </summary>
    public enum ConfigurationLoadError
    {
        file_not_found,
        load_failed,
        /// <summary>
        /// The aliases share their values with the lower-case names, so FILE_NOT_FOUND ==
        /// file_not_found holds and either spelling matches in a switch.
        /// </summary>
        FILE_NOT_FOUND = file_not_found,
        ERROR_DESERIALIZING = load_failed,
    }

    public class ConfigurationLoadFailedException : Exception
    {
        /// <summary>
        /// inner carries the parsing or conversion exception when there is one.
        /// </summary>
        public ConfigurationLoadFailedException(ConfigurationLoadError error, string message, Exception inner = null)
            : base(message, inner)
        {
            Error = error;
        }

        public ConfigurationLoadError Error { get; }
    }

    /// <summary>
    /// A saved configuration file (JSON): the product's GTIN and software version and the saved
    /// values per mode and instance, for example
    /// { "Gtin": "4052899000011", "SwVersion": "1.2",
    ///   "Parameters": { "Single__INVALID": { "Channel1": { "maxLevel": 254 } } } }
    /// </summary>
    public class Configuration
    {
        public Configuration(string fileName)
        {
            // Checked first so a missing file reports file_not_found rather than the I/O exception
            // that File.ReadAllText would throw.
            if (!File.Exists(fileName))
            {
                throw new ConfigurationLoadFailedException(ConfigurationLoadError.file_not_found, "Configuration file not found: " + fileName);
            }

            ConfigurationFile file;
            try
            {
                file = JsonConvert.DeserializeObject<ConfigurationFile>(File.ReadAllText(fileName));
            }
            catch (Exception e)
            {
                throw new ConfigurationLoadFailedException(ConfigurationLoadError.load_failed, "Configuration file could not be read: " + fileName, e);
            }
            // An empty file, or one holding just null, deserializes to null. SwVersion may be
            // absent and then stays null.
            if (file == null || file.Gtin == null || file.Parameters == null)
            {
                throw new ConfigurationLoadFailedException(ConfigurationLoadError.load_failed, "Configuration file lacks its GTIN or parameters: " + fileName);
            }

            try
            {
                Gtin = file.Gtin;
                SwVersion = file.SwVersion == null ? null : new DriverSoftwareVersion(file.SwVersion);
                Parameters = new Dictionary<DriverMode, Dictionary<GroupInstance, Dictionary<string, object>>>();
                foreach (var mode in file.Parameters)
                {
                    var instances = new Dictionary<GroupInstance, Dictionary<string, object>>();
                    foreach (var instance in mode.Value)
                    {
                        // ToValue may set RequiredConversion. For example, "maxLevel": "0xFE"
                        // becomes long 254 and sets the flag, while "maxLevel": 254 becomes long
                        // 254 without it.
                        instances[instance.Key] = instance.Value.ToDictionary(v => v.Key, v => ToValue(v.Value));
                    }
                    Parameters[mode.Key] = instances;
                }
            }
            catch (Exception e)
            {
                throw new ConfigurationLoadFailedException(ConfigurationLoadError.load_failed, "Configuration file holds values that cannot be used: " + fileName, e);
            }
        }

        public Configuration(long gtin, DriverSoftwareVersion swVersion, Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> parameters)
        {
            // The GTIN is kept as its decimal text, for example 4052899000011 becomes
            // "4052899000011".
            Gtin = gtin.ToString();
            SwVersion = swVersion;
            // Each instance's values go into a new dictionary, so later sets on the instance
            // configs do not show here. The value objects themselves are shared.
            Parameters = parameters.ToDictionary(
                m => m.Key,
                m => m.Value.ToDictionary(i => i.Key, i => new Dictionary<string, object>(i.Value.AsDictionary)));
        }

        public string Gtin { get; set; }
        public DriverSoftwareVersion SwVersion { get; set; }

        /// <summary>
        /// True when the file held values as text ("0x1F", "true") that loading turned into
        /// numbers or booleans, as files from earlier versions do.
        /// </summary>
        public bool RequiredConversion { get; set; }

        public Dictionary<DriverMode, Dictionary<GroupInstance, Dictionary<string, object>>> Parameters { get; set; }

        public void WriteToFile(string fileName)
        {
            var file = new ConfigurationFile
            {
                Gtin = Gtin,
                SwVersion = SwVersion?.ToString(),
                Parameters = Parameters.ToDictionary(
                    m => m.Key,
                    m => m.Value.ToDictionary(i => i.Key, i => i.Value.ToDictionary(v => v.Key, v => v.Value == null ? JValue.CreateNull() : JToken.FromObject(v.Value))))
            };
            File.WriteAllText(fileName, JsonConvert.SerializeObject(file, Formatting.Indented));
        }

        private object ToValue(JToken token)
        {
            // Integer tokens become long and Float tokens become double. Strings are tried as
            // literals first.
            switch (token.Type)
            {
                case JTokenType.Integer:
                    return token.Value<long>();
                case JTokenType.Boolean:
                    return token.Value<bool>();
                case JTokenType.Float:
                    return token.Value<double>();
                case JTokenType.String:
                    {
                        string text = token.Value<string>();
                        // "42" becomes long 42 and "True" becomes true, and both set the flag;
                        // "abc" parses to null and stays text without setting it.
                        object parsed = InstanceConfig.ParseLiteral(text);
                        if (parsed != null)
                        {
                            RequiredConversion = true;
                            return parsed;
                        }
                        return text;
                    }
                case JTokenType.Null:
                    return null;
                default:
                    // Arrays, objects and other token kinds stop the load; the constructor's catch
                    // reports them as load_failed.
                    throw new FormatException("Unsupported configuration value: " + token);
            }
        }

        // The file as stored.
        private class ConfigurationFile
        {
            public string Gtin { get; set; }
            public string SwVersion { get; set; }
            public Dictionary<DriverMode, Dictionary<GroupInstance, Dictionary<string, JToken>>> Parameters { get; set; }
        }
    }
}
