/*
 * Root of a modification config file: a format version and the list of changes. LoadFile reads the
 * file text and deserializes it with an error handler that collects every message instead of
 * throwing. It reports the outcome as a load error plus an optional config object.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
namespace FenviNor.ModConfig
{
    class SerializableModConfig
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        [JsonProperty("version", Required = Required.Always)]
        public Int64 Version { get; set; }

        [JsonProperty("changes", Required = Required.Always)]
        public List<ModConfigChange> Changes { get; set; } = new();

        /// <summary>
        /// Load mod-config file without needing a DeviceParameters
        /// </summary>
        public static (driver_config_common.src.Driver.Config.ConfigurationLoadError?, SerializableModConfig?) LoadFile(string file_path)
        {
            (var error, var str) = SafeFileToStringLoader.LoadFile(file_path);
            // A null text means the read failed, and the reader's error is passed back unchanged.
            if (str is null)
            {
                return (error, null);
            }
            List<string> deSerErrors = new List<string>();
            // Marking each error handled lets deserialization continue, so every problem in the
            // file gets logged, not only the first.
            SerializableModConfig? sc = JsonConvert.DeserializeObject<SerializableModConfig>(str, new JsonSerializerSettings
            {
                Error = (sender, args) =>
                {
                    deSerErrors.Add(args.ErrorContext.Error.Message);
                    args.ErrorContext.Handled = true;
                }
            });
            // Any collected error rejects the whole file, even if an object came back.
            if (deSerErrors.Count > 0)
            {
                foreach (var err in deSerErrors)
                {
                    logger.Error("Error parsing device config file: " + err);
                }
                return (driver_config_common.src.Driver.Config.ConfigurationLoadError.ERROR_DESERIALIZING, null);
            }
            else if (sc == null)
            {
                logger.Error("Configuration deserialized to null");
                return (driver_config_common.src.Driver.Config.ConfigurationLoadError.ERROR_DESERIALIZING, null);
            } else if (sc.Version > 1)
            {
                // A version above 1 is refused with the same deserialization error and nothing
                // logged; 0 and 1 pass.
                return (driver_config_common.src.Driver.Config.ConfigurationLoadError.ERROR_DESERIALIZING, null);
            }

            // The reader's error is returned as is. LoadFiles treats any non-null error as failure
            // even when an object is present.
            return (error, sc);
        }
    }
}
