using driver_config_common.src.Driver;
using driver_config_common.src.Driver.AutoParameters;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.DeviceParameterMaps;
using driver_config_common.src.Driver.Features;
using driver_config_common.src.Driver.IO;
using System.Net.NetworkInformation;

namespace FenviNor
{
    public interface IAutoSmartParameterScriptGroupBuilder
    {
        /// <summary>
        /// Creates new ScriptGroups, ScriptGroups are required for every mode provided in DriverMode
        /// Will throw an exception if there is no mode available
        /// </summary>
        public ScriptGroup BuildForAll(GroupInstance instance, ParameterMap map, bool isNFC);

        /// <summary>
        /// Creates new ScriptGroups, ScriptGroups are required for every mode provided in DriverMode
        /// Will throw an exception if there is no mode available
        /// </summary>
        public ScriptGroup BuildForSmartDataParams(GroupInstance instance, ParameterMap map, bool isNFC);
    }
}
