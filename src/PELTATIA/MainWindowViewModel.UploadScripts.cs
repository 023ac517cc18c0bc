using System.Collections.Generic;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.IO;

namespace PELTATIA
{
    internal partial class MainWindowViewModel
    {
        /// <summary>
        /// The script groups to write for one instance's groups, in upload order.
        /// </summary>
        public static IEnumerable<ScriptGroup> GetUploadScriptsFor(IFeaturegroupTransactionInfoStore txInfoStore, IEnumerable<string> groupIds, bool includeAllGroupTypes)
        {
            return txInfoStore.GetUploadScripts(groupIds, includeAllGroupTypes);
        }
    }
}
