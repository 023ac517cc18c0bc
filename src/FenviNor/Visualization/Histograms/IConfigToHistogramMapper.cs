using System.Collections.Generic;
using System.Windows.Media;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.AutoParameters;
using driver_config_common.src.Driver.Config;

namespace FenviNor.Visualization.Histograms
{
    /// <summary>
    /// Turns the statistics counters of a read configuration into histogram images.
    /// </summary>
    internal interface IConfigToHistogramMapper
    {
        List<ImageSource> GetHistograms(Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> config,
            List<(DriverMode mode, GroupInstance instance, StatisticsParameter histogramData)> parameters);
    }
}
