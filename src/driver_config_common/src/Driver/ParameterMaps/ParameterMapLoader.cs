using System.Collections.Generic;
using System.IO;
using driver_config_common.src.Driver.DeviceParameterMaps;
using Newtonsoft.Json;
using NLog;

namespace driver_config_common.src.Driver.ParameterMaps
{
    public interface IParameterMapLoader
    {
        ParameterMap GetParameterMap(MemMapVersions versions);
    }

    /// <summary>
    /// Reads the parameter map of a memory map version from the file
    /// ParameterMaps/&lt;major&gt;.&lt;minor&gt;.json of the installation config folder.
    /// </summary>
    public class ParameterMapLoader : IParameterMapLoader
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly string installationConfigFilesPath;
        private readonly Dictionary<string, ParameterMap> loaded = new Dictionary<string, ParameterMap>();

        public ParameterMapLoader(string installationConfigFilesPath)
        {
            this.installationConfigFilesPath = installationConfigFilesPath;
        }

        /// <summary>
        /// The map of versions, loaded once. Without versions, or without a file for them, the map
        /// is empty, so only scripts that name no map entry can run.
        /// </summary>
        public ParameterMap GetParameterMap(MemMapVersions versions)
        {
            if (versions == null)
            {
                logger.Warn("No memory map version, using an empty parameter map");
                return new ParameterMap();
            }

            string key = versions.Major + "." + versions.Minor;
            lock (loaded)
            {
                if (loaded.TryGetValue(key, out ParameterMap map))
                {
                    return map;
                }
                string path = Path.Combine(installationConfigFilesPath, "ParameterMaps", key + ".json");
                if (File.Exists(path))
                {
                    map = JsonConvert.DeserializeObject<ParameterMap>(File.ReadAllText(path)) ?? new ParameterMap();
                }
                else
                {
                    logger.Warn($"No parameter map for memory map version {key} ({path}), using an empty one");
                    map = new ParameterMap();
                }
                loaded[key] = map;
                return map;
            }
        }
    }
}
