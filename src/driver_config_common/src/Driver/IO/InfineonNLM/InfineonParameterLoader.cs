using System.Collections.Generic;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.DriverInterfaces.DALI;

namespace driver_config_common.src.Driver.IO.InfineonNLM
{
    /// <summary>
    /// Reads the parameters of one logical control gear by running read scripts.
    /// </summary>
    public class InfineonParameterLoader
    {
        /// <summary>
        /// Runs the DALI read script (on a tag the NFC one) of each group in order into one new
        /// instance configuration.
        /// </summary>
        public IInstanceConfig LoadInstance(IParser parser, IEnumerable<ScriptGroup> groups, DaliParameterOperator parameterOperator, IDaliEndpoint endpoint)
        {
            var config = new InstanceConfig();
            foreach (ScriptGroup group in groups)
            {
                parser.ParseScripts(new[] { group.GetScripts(parameterOperator).read }, config, parameterOperator, null, endpoint);
            }
            return config;
        }
    }
}
