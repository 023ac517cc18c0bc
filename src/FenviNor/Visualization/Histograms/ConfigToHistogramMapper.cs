/*
 * Turns statistics parameters into histogram images. For each (mode, instance, parameter) tuple,
 * it reads the count values by id from that instance's config. It then compares the number of
 * edges with the number of counts to pick a render path. One more edge than counts means every
 * count sits between two edges. One fewer edge means the first and last counts are underflow and
 * overflow, optionally joined by an extra bin read from the same config. Any other shape throws.
 */
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.AutoParameters;
using driver_config_common.src.Driver.Config;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Windows.Media;

namespace FenviNor.Visualization.Histograms
{
    internal class ConfigToHistogramMapper : IConfigToHistogramMapper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IHistogramRenderer histogramRenderer;
        public ConfigToHistogramMapper(IHistogramRenderer histogramRenderer)
        {
            this.histogramRenderer = histogramRenderer;
        }

        /// <summary>
        /// Returns one image per parameter, in the same order. Each config entry must exist for
        /// that mode and instance, or the lookup throws.
        /// </summary>
        public List<ImageSource> GetHistograms(Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> config, List<(DriverMode mode, GroupInstance instance, StatisticsParameter histogramData)> parameters)
        {
            var results = new List<ImageSource>();

            foreach (var parameter in parameters)
            {
                var mode = parameter.mode;
                var instance = parameter.instance;
                // The local function captures this iteration's mode and instance. The dictionary
                // indexers throw KeyNotFoundException when either is missing from config.
                double getConfigValue(string id) => Convert.ToDouble(config[mode][instance].GetValue(id, true));

                var statisticsParameter = parameter.histogramData;
                var counts = new List<double>();
                foreach (var countId in statisticsParameter.CountIds)
                {
                    counts.Add(getConfigValue(countId));
                }

                // Edges [0,10,20] with 2 counts take this branch, giving bins 0-10 and 10-20.
                if (statisticsParameter.Edges.Length == counts.Count + 1)
                {
                    results.Add(histogramRenderer.Render(statisticsParameter.Edges, counts.ToArray(), statisticsParameter.XLabel));
                }
                else if (statisticsParameter.Edges.Length == counts.Count - 1)
                {
                    if(statisticsParameter.ExtraBin is not null)
                    {
                        var extraCount = getConfigValue(statisticsParameter.ExtraBin.Id);
                        results.Add(histogramRenderer.RenderWithAutoOverflowAndExtra(statisticsParameter.Edges, counts.ToArray(), statisticsParameter.ExtraBin.Label, extraCount, statisticsParameter.XLabel));
                    }
                    else
                    {
                        results.Add(histogramRenderer.RenderWithAutoOverflow(statisticsParameter.Edges, counts.ToArray(), statisticsParameter.XLabel));
                    }
                }
                else
                {
                    // Throwing partway through loses the images already rendered for earlier
                    // parameters.
                    throw new ArgumentException("There must be one more or one less count than edges");
                }
            }
            return results;
        }
    }
}
