/*
 * Merges the read and write operations of many parameters into one read script and one write
 * script, in the order the parameters are enumerated.
 */
using driver_config_common.src.Driver.AutoParameters;
using driver_config_common.src.Driver.IO;
using System.Collections.Generic;
using System.Linq;

namespace FenviNor
{
    class AutoSmartParameterScriptGroupGenerator
    {
        public ScriptGroup GenerateAutoSmartParameterScriptGroup(IEnumerable<IBasedOnParameterIds> smartParameters)
        {
            ScriptGroup script = null;
            // A null input gives a null ScriptGroup, whereas an empty one gives scripts with empty
            // operation arrays.
            if (smartParameters != null) {
                var readOperations = new List<Newtonsoft.Json.Linq.JToken>();
                var writeOperations = new List<Newtonsoft.Json.Linq.JToken>();
                foreach (var param in smartParameters) {
                    readOperations.AddRange(param.ReadOperations);
                    writeOperations.AddRange(param.WriteOperations);
                }
                var readScript = new Script(readOperations.ToArray());
                var writeScript = new Script(writeOperations.ToArray());
                var hwInterface = new GroupHWInterfaceScripts(readScript, writeScript);
                // The same script pair is passed for both interface arguments, and the third
                // argument is null.
                script = new ScriptGroup(hwInterface, hwInterface, null);
            }
            return script;
        }
    }
}
