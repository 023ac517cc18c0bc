using System.Collections.Generic;
using driver_config_common.src.Driver.Parameters;
using Newtonsoft.Json.Linq;

namespace driver_config_common.src.Driver.IO
{
    /// <summary>
    /// A list of script steps, each a JSON array [name, args...].
    /// </summary>
    public class Script
    {
        public Script(JToken[] operations)
        {
            Operations = operations ?? new JToken[0];
        }

        public JToken[] Operations { get; }
    }

    /// <summary>
    /// Read and write script of one hardware interface.
    /// </summary>
    public class GroupHWInterfaceScripts
    {
        public GroupHWInterfaceScripts(Script read, Script write)
        {
            this.read = read;
            this.write = write;
        }

        public Script read { get; }
        public Script write { get; }
    }

    /// <summary>
    /// Scripts of one feature group per hardware interface, and the links between its variables.
    /// </summary>
    public class ScriptGroup
    {
        public ScriptGroup(GroupHWInterfaceScripts daliScripts, GroupHWInterfaceScripts nfcScripts, ParameterLinks links)
        {
            dali_scripts = daliScripts;
            nfc_scripts = nfcScripts;
            this.links = links;
        }

        public GroupHWInterfaceScripts dali_scripts { get; }
        public GroupHWInterfaceScripts nfc_scripts { get; }

        // the NFC scripts when the operator acts on a tag, else the DALI scripts
        public GroupHWInterfaceScripts GetScripts(DaliParameterOperator parameterOperator)
        {
            return parameterOperator?.NfcBuffer != null ? nfc_scripts : dali_scripts;
        }
        public ParameterLinks links { get; }
    }

    public enum ScriptGroupSelection
    {
        GetAllScriptGroups,
    }
}
