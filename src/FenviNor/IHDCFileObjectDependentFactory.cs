/*
 * Creates builders that need per-file data: the auto-parameter and script-group builder pair from
 * auto parameters, and the UI builder from a mode calculator and feature groups.
 */
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.AutoParameters;
using driver_config_common.src.Driver.Features;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace FenviNor
{
    internal interface IHDCFileObjectDependentFactory
    {
        public (IAutoParameterBuilder, IAutoSmartParameterScriptGroupBuilder) CreateAutoSmartParameterBuilders(List<IBasedOnParameterIds> autoParams);

        public IParameterUIBuilder CreateParameterUIBuilder(AvailableModeCalculator availableModeCalculator, ImmutableDictionary<string, FeatureGroup> groupsJson);
    }
}
