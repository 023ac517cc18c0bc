using System.Collections.Generic;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;

namespace FenviNor.ModConfig
{
    internal interface IConfigurationFileWriter
    {
        /// <summary>
        /// Writes the configuration file; null on success.
        /// </summary>
        ProgramReturnCodes? Write(long gtin, DriverSoftwareVersion swVersion, Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> parameters);
    }
}
