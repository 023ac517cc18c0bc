using System.Collections.Generic;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.DriverInterfaces.DALI;

namespace driver_config_common.src.Driver.IO
{
    /// <summary>
    /// Writes feature groups to one logical control gear by running their DALI write scripts,
    /// or to its tag memory by running their NFC write scripts.
    /// </summary>
    public class GroupUploader
    {
        private readonly IParser parser;

        public GroupUploader(IParser parser)
        {
            this.parser = parser;
        }

        /// <summary>
        /// Runs the write script of each group in order. The scripts work on a copy of the
        /// instance configuration, so the values they set for themselves stay out of it.
        /// </summary>
        public void Upload(IEnumerable<ScriptGroup> groups, IInstanceConfig config, DaliParameterOperator parameterOperator, IDaliEndpoint endpoint)
        {
            foreach (ScriptGroup group in groups)
            {
                var scratch = new InstanceConfig(new Dictionary<string, dynamic>(config.AsDictionary));
                parser.ParseScripts(new[] { group.GetScripts(parameterOperator).write }, scratch, parameterOperator, null, endpoint);
            }
        }
    }
}
