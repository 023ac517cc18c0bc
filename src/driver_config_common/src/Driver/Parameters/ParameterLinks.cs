using System.Collections.Generic;
using System.Linq;

namespace driver_config_common.src.Driver.Parameters
{
    /// <summary>
    /// One link: when the variable Source changes, every variable in Targets takes its value.
    /// </summary>
    public class ParameterLink
    {
        public string Source { get; set; }
        public List<string> Targets { get; set; } = new List<string>();
    }

    /// <summary>
    /// The links of one feature group or of one instance description.
    /// </summary>
    public class ParameterLinks
    {
        public List<ParameterLink> Links { get; set; } = new List<ParameterLink>();
    }

    public static class ParameterLinkCombiner
    {
        /// <summary>
        /// Both sequences in one, the inter-group links first; null sequences and null entries
        /// are left out.
        /// </summary>
        public static IEnumerable<ParameterLinks> CombineLinks(IEnumerable<ParameterLinks> interGroupLinks, IEnumerable<ParameterLinks> linksFromTx)
        {
            IEnumerable<ParameterLinks> first = interGroupLinks ?? Enumerable.Empty<ParameterLinks>();
            IEnumerable<ParameterLinks> second = linksFromTx ?? Enumerable.Empty<ParameterLinks>();
            return first.Concat(second).Where(l => l != null).ToList();
        }
    }

    /// <summary>
    /// Answers which variables follow a changed variable.
    /// </summary>
    public class ParameterLinkParser
    {
        private readonly Dictionary<string, List<string>> targetsBySource = new Dictionary<string, List<string>>();

        public ParameterLinkParser(IEnumerable<ParameterLinks> links)
        {
            foreach (ParameterLinks group in links ?? Enumerable.Empty<ParameterLinks>())
            {
                foreach (ParameterLink link in group.Links ?? new List<ParameterLink>())
                {
                    if (!targetsBySource.TryGetValue(link.Source, out List<string> targets))
                    {
                        targets = new List<string>();
                        targetsBySource[link.Source] = targets;
                    }
                    targets.AddRange(link.Targets ?? new List<string>());
                }
            }
        }

        public IEnumerable<string> GetTargets(string source)
        {
            if (targetsBySource.TryGetValue(source, out List<string> targets))
            {
                return targets;
            }
            return Enumerable.Empty<string>();
        }
    }
}
