/*
 * Wires up the builders that need data from a loaded file. The automatic parameter list becomes an
 * AutoParameterSelector inside an AutoParameterBuilder, and the script group builder is given that
 * same builder instance, so both returned objects select from one list. The parameter UI builder
 * is made from the mode calculator and group definitions passed in.
 */
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.AutoParameters;
using driver_config_common.src.Driver.IO;
using System.Collections.Generic;
using System.Collections.Immutable;
using driver_config_common.src.Driver.Features;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.DeviceParameterMaps;
using Elvotra;

namespace FenviNor
{
    /// <summary>
    /// Builds objects that depend on the loaded PELTATIA file contents.
    /// </summary>
    class PELTATIAFileObjectDependentFactory : IHDCFileObjectDependentFactory
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public (IAutoParameterBuilder, IAutoSmartParameterScriptGroupBuilder) CreateAutoSmartParameterBuilders(List<IBasedOnParameterIds> autoParams)
        {
            logger.Debug("Creating automatic smart parameter builders");
            var autoParameterBuilder = new AutoParameterBuilder(
                new AutoParameterSelector(autoParams),
                new ParameterMapFilter());

            // Sharing the instance means the scripts are generated from exactly the parameters
            // that the first builder returns.
            var autoSmartParameterScriptGroupBuilder = new AutoSmartParameterScriptGroupBuilder(autoParameterBuilder);
            return (autoParameterBuilder, autoSmartParameterScriptGroupBuilder);
        }

        public IParameterUIBuilder CreateParameterUIBuilder(AvailableModeCalculator availableModeCalculator,
            ImmutableDictionary<string, FeatureGroup> groupsJson)
        {
            logger.Debug("Creating parameter UI builder");
            return new ParameterUIBuilder(availableModeCalculator, groupsJson);
        }
    }
}
