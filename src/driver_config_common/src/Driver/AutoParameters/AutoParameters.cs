using System.Collections.Generic;
using System.Linq;
using driver_config_common.src.Driver.DeviceParameterMaps;
using driver_config_common.src.Driver.Features;
using Newtonsoft.Json.Linq;

namespace driver_config_common.src.Driver.AutoParameters
{
    /// <summary>
    /// A value made from parameter map entries, with the script steps that read and write it.
    /// </summary>
    public interface IBasedOnParameterIds
    {
        IEnumerable<JToken> ReadOperations { get; }
        IEnumerable<JToken> WriteOperations { get; }
    }

    /// <summary>
    /// A smart data value shown for every driver whose parameter map names all of PmIds.
    /// </summary>
    public class AutoSmartDataParameter : ISmartParameter, IBasedOnParameterIds
    {
        public IEnumerable<string> PmIds { get; set; }
        public IEnumerable<JToken> ReadOperations { get; set; }
        public IEnumerable<JToken> WriteOperations { get; set; }
        public SmartParameter.ValueType Type { get; set; }
        public string Label { get; set; }
        public string Unit { get; set; }
        public bool IsResettable { get; set; }
        public long? Mask { get; set; }
        public SmartParameterEditSettingsType EditSettings { get; set; }
    }

    /// <summary>
    /// Statistics counters shown as a histogram: one count per bin between Edges, or, with one
    /// count more than edges, the counts below the first and above the last edge around them.
    /// </summary>
    public class StatisticsParameter : IBasedOnParameterIds
    {
        public IEnumerable<string> CountIds { get; set; }
        public double[] Edges { get; set; }
        public string XLabel { get; set; }
        public StatisticsExtraBin ExtraBin { get; set; }
        public IEnumerable<JToken> ReadOperations { get; set; }
        public IEnumerable<JToken> WriteOperations { get; set; }
    }

    /// <summary>
    /// A counter shown beside the bins under its own label, such as time with an unknown value.
    /// </summary>
    public class StatisticsExtraBin
    {
        public string Id { get; set; }
        public string Label { get; set; }
    }

    /// <summary>
    /// Picks, out of the auto parameters the application knows, those a driver has.
    /// </summary>
    public class AutoParameterSelector
    {
        private readonly List<IBasedOnParameterIds> autoParams;

        public AutoParameterSelector(List<IBasedOnParameterIds> autoParams)
        {
            this.autoParams = autoParams;
        }

        /// <summary>
        /// The auto parameters, in their order, whose ids all name one of parameters. DALI and
        /// NFC reach the same map entries (the tag holds the memory banks), so isNFC selects the
        /// same.
        /// </summary>
        public List<IBasedOnParameterIds> Select(List<ParameterMapEntry> parameters, bool isNFC)
        {
            var names = new HashSet<string>(parameters.Select(p => p.Name));
            return autoParams.Where(a => Ids(a).All(names.Contains)).ToList();
        }

        private static IEnumerable<string> Ids(IBasedOnParameterIds autoParam)
        {
            if (autoParam is AutoSmartDataParameter smartData)
            {
                return smartData.PmIds;
            }
            var statistics = (StatisticsParameter)autoParam;
            if (statistics.ExtraBin != null)
            {
                return statistics.CountIds.Append(statistics.ExtraBin.Id);
            }
            return statistics.CountIds;
        }
    }
}
