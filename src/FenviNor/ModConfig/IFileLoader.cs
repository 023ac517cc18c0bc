using System.Collections.Generic;
using driver_config_common.src.Driver.Config;

namespace FenviNor.ModConfig
{
    internal interface IFileLoader
    {
        /// <summary>
        /// The base configuration, the changes and what the control tree is built from; or the
        /// return code of the first failure.
        /// </summary>
        (ProgramReturnCodes?, (FileLoader.ConfigLoadResult, List<ModConfigChange>, IFeaturegroupTransactionInfoStore, IParameterUIBuilder)?) LoadFiles();
    }
}
