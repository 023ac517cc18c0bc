/*
 * Combines an IAutoParameterBuilder with a script generator. It picks the automatic parameters for
 * a group instance, either all of them or only the smart data ones, and turns their read and write
 * operations into one ScriptGroup.
 */
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.AutoParameters;
using driver_config_common.src.Driver.DeviceParameterMaps;
using driver_config_common.src.Driver.IO;
using System.Collections.Generic;

namespace FenviNor
{
    class AutoSmartParameterScriptGroupBuilder : IAutoSmartParameterScriptGroupBuilder
    {
        private readonly IAutoParameterBuilder builder;
        /// <summary>
        /// The generator has no fields, so one instance is reused for both build methods.
        /// </summary>
        private readonly AutoSmartParameterScriptGroupGenerator gen = new AutoSmartParameterScriptGroupGenerator();
        public AutoSmartParameterScriptGroupBuilder(IAutoParameterBuilder builder_)
        {
            builder = builder_;
        }

        public ScriptGroup BuildForAll(GroupInstance instance, ParameterMap map, bool isNFC)
        {
            List<IBasedOnParameterIds> autoParams = builder.BuildAllAutoParams(instance, map, isNFC);
            return gen.GenerateAutoSmartParameterScriptGroup(autoParams);
        }

        public ScriptGroup BuildForSmartDataParams(GroupInstance instance, ParameterMap map, bool isNFC)
        {
            List<AutoSmartDataParameter> autoParams = builder.BuildAutoSmartDataParams(instance, map, isNFC);
            return gen.GenerateAutoSmartParameterScriptGroup(autoParams);
        }
    }
}
