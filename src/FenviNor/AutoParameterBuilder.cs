/*
 * Narrows a parameter map to one group instance with ParameterMapFilter, then asks
 * AutoParameterSelector which automatic parameters apply. The two typed methods run that same path
 * and keep only entries of the wanted type.
 */
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.AutoParameters;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.DeviceParameterMaps;
using driver_config_common.src.Driver.IO;
using System.Collections.Generic;
using System.Linq;

namespace FenviNor
{
    class AutoParameterBuilder : IAutoParameterBuilder
    {
        private readonly AutoParameterSelector autoSmartDataSelector;
        private readonly ParameterMapFilter filter;

        public AutoParameterBuilder(AutoParameterSelector selector, ParameterMapFilter filt)
        {
            autoSmartDataSelector = selector;
            filter = filt;
        }

        public List<AutoSmartDataParameter> BuildAutoSmartDataParams(GroupInstance instance, ParameterMap map, bool isNFC)
        {

            // OfType drops entries of other types, so statistics parameters never appear in this
            // list.
            return BuildAllAutoParams(instance, map, isNFC).OfType<AutoSmartDataParameter>().ToList();
        }

        public List<IBasedOnParameterIds> BuildAllAutoParams(GroupInstance instance, ParameterMap map, bool isNFC)
        {
            ParameterMap newMap = filter.GetMapForGroupInstance(instance, map);
            return autoSmartDataSelector.Select(newMap.Parameters, isNFC);
        }

        public List<StatisticsParameter> BuildStatisticsParams(GroupInstance instance, ParameterMap map)
        {
            // Always selects with isNFC set to true, whatever the caller wants, before keeping
            // only StatisticsParameter entries.
            return BuildAllAutoParams(instance, map, true).OfType<StatisticsParameter>().ToList();
        }
    }
}
