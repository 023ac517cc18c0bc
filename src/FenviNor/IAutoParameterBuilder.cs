/*
 * Turns a group instance and its parameter map into auto parameters: smart-data parameters, which
 * also take the NFC flag, and statistics parameters.
 */
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.AutoParameters;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.DeviceParameterMaps;
using driver_config_common.src.Driver.Features;
using System.Collections.Generic;

namespace FenviNor
{
    public interface IAutoParameterBuilder
    {
        /// <summary>
        /// Creates new AutoSmartDataParameters, given required input
        /// </summary>
        public List<AutoSmartDataParameter> BuildAutoSmartDataParams(GroupInstance instance, ParameterMap map, bool isNFC);

        public List<StatisticsParameter> BuildStatisticsParams(GroupInstance instance, ParameterMap map);

        /// <summary>
        /// Returns both kinds through their shared IBasedOnParameterIds type, so callers can treat
        /// them as one list.
        /// </summary>
        public List<IBasedOnParameterIds> BuildAllAutoParams(GroupInstance instance, ParameterMap map, bool isNFC);
    }
}
