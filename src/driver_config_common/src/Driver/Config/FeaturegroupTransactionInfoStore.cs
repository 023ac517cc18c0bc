using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using driver_config_common.src.Driver.Features;
using driver_config_common.src.Driver.IO;
using driver_config_common.src.Driver.Parameters;

namespace driver_config_common.src.Driver.Config
{
    /// <summary>
    /// The scripts ("transaction info") of each feature group, by group id.
    /// </summary>
    public interface IFeaturegroupTransactionInfoStore
    {
        (ScriptGroup, ParameterLinks) GetTxInfoMatchingSingleGroupIdentifier(string groupId);
        IEnumerable<(ScriptGroup, ParameterLinks)> GetTxInfoMatchingMultipleGroupIdentifiers(IEnumerable<string> groupIds, ScriptGroupSelection selection);
        IEnumerable<ScriptGroup> GetUploadScripts(IEnumerable<string> groupIds, bool includeAllGroupTypes);
    }

    public class FeaturegroupTransactionInfoStore : IFeaturegroupTransactionInfoStore
    {
        private readonly Dictionary<string, ScriptGroup> scriptGroups = new Dictionary<string, ScriptGroup>();
        private readonly Dictionary<string, FeatureGroup.GroupType> groupTypes = new Dictionary<string, FeatureGroup.GroupType>();

        public FeaturegroupTransactionInfoStore(ImmutableDictionary<string, FeatureGroup> featureGroups)
        {
            foreach (var group in featureGroups)
            {
                FeatureGroupScripts dali = group.Value.DaliScripts;
                var daliScripts = new GroupHWInterfaceScripts(new Script(dali?.Read), new Script(dali?.Write));
                FeatureGroupScripts nfc = group.Value.NfcScripts;
                var nfcScripts = new GroupHWInterfaceScripts(new Script(nfc?.Read), new Script(nfc?.Write));
                scriptGroups[group.Key] = new ScriptGroup(daliScripts, nfcScripts, group.Value.ParameterLinks);
                groupTypes[group.Key] = group.Value.Type;
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown group id.
        /// </summary>
        public (ScriptGroup, ParameterLinks) GetTxInfoMatchingSingleGroupIdentifier(string groupId)
        {
            if (!scriptGroups.TryGetValue(groupId, out ScriptGroup group))
            {
                throw new KeyNotFoundException("No feature group '" + groupId + "'");
            }
            return (group, group.links);
        }

        /// <summary>
        /// The groups in the order of groupIds; throws KeyNotFoundException for an unknown id.
        /// </summary>
        public IEnumerable<(ScriptGroup, ParameterLinks)> GetTxInfoMatchingMultipleGroupIdentifiers(IEnumerable<string> groupIds, ScriptGroupSelection selection)
        {
            return groupIds.Select(GetTxInfoMatchingSingleGroupIdentifier).ToList();
        }

        /// <summary>
        /// The script groups to write for groupIds, in their order: those with a DALI write script
        /// and, unless includeAllGroupTypes, only groups of type Params or Input (settings, not
        /// read-only values, smart data or tests).
        /// </summary>
        public IEnumerable<ScriptGroup> GetUploadScripts(IEnumerable<string> groupIds, bool includeAllGroupTypes)
        {
            var result = new List<ScriptGroup>();
            foreach (string groupId in groupIds)
            {
                ScriptGroup group = GetTxInfoMatchingSingleGroupIdentifier(groupId).Item1;
                if (group.dali_scripts.write.Operations.Length == 0)
                {
                    continue;
                }
                FeatureGroup.GroupType type = groupTypes[groupId];
                if (includeAllGroupTypes || type == FeatureGroup.GroupType.Params || type == FeatureGroup.GroupType.Input)
                {
                    result.Add(group);
                }
            }
            return result;
        }
    }
}
