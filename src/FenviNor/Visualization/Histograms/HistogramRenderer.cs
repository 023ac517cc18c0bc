/*
 * Renders histograms as WPF images in three shapes: fixed edges only, with automatic underflow and
 * overflow bins, and with those plus an extra bin. Each method first checks how the number of
 * edges relates to the number of counts. It then has the injected plot generator build a ScottPlot
 * plot, renders it to a full-quality System.Drawing bitmap, and passes that to the injected
 * converter.
 */
using NLog;
using System;
using System.Text;
using System.Windows.Media.Imaging;

namespace FenviNor.Visualization.Histograms
{
    internal class HistogramRenderer : IHistogramRenderer
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public HistogramRenderer(IDriverHistogramPlotGenerator histogramPlotGenerator, IBitmapConverter bitmapConverter)
        {
            this.histogramPlotGenerator = histogramPlotGenerator;
            this.bitmapConverter = bitmapConverter;
        }

        public BitmapImage Render(double[] binEdges, double[] counts, string x_label)
        {
            logger.Trace("Rendering histogram for X label {}", x_label);
            // Three edges require exactly two counts. The exception message names only the two
            // parameters.
            if(binEdges.Length != counts.Length + 1)
                throw new ArgumentException(nameof(binEdges) +", "+ nameof(counts));

            // The using declaration disposes the System.Drawing bitmap when the method returns,
            // after Convert has produced the WPF image.
            using var histogram = histogramPlotGenerator.GenerateWithDefinedEdges(binEdges, counts, x_label).Render(lowQuality: false);

            return bitmapConverter.Convert(histogram);
        }
        public BitmapImage RenderWithAutoOverflow(double[] binEdges, double[] counts, string x_label)
        {
            logger.Trace("Rendering histogram with overflows for X label {}", x_label);
            // Here the first and last counts are the overflow bins, so three edges require exactly
            // four counts.
            if(binEdges.Length != counts.Length-1)
                throw new ArgumentException(nameof(binEdges) +", "+ nameof(counts));

            using var histogram = histogramPlotGenerator.GenerateWithOverflows(binEdges, counts, x_label).Render(lowQuality: false);
            return bitmapConverter.Convert(histogram);
        }

        public BitmapImage RenderWithAutoOverflowAndExtra(double[] binEdges, double[] counts, string extraLabel, double extraCount, string x_label)
        {
            logger.Trace("Rendering histogram with overflows for X label {} with extra bin label {}", x_label, extraLabel);
            // extraCount is a single value outside the counts array, so it plays no part in this
            // length check.
            if(binEdges.Length != counts.Length-1)
                throw new ArgumentException(nameof(binEdges) +", "+ nameof(counts));

            using var histogram = histogramPlotGenerator.GenerateWithOverflowsAndExtraBin(binEdges, counts, extraLabel, extraCount, x_label).Render(lowQuality: false);
            return bitmapConverter.Convert(histogram);
        }

        private readonly IDriverHistogramPlotGenerator histogramPlotGenerator;
        private readonly IBitmapConverter bitmapConverter;
    }
}
