/*
 * Renders bin edges, counts and an x label into WPF BitmapImages in three forms: plain, with
 * automatic overflow, or with overflow plus one labelled extra bin.
 */
using System.Windows.Media.Imaging;

namespace FenviNor.Visualization.Histograms
{
    internal interface IHistogramRenderer
    {
        BitmapImage Render(double[] binEdges, double[] counts, string x_label);
        BitmapImage RenderWithAutoOverflow(double[] binEdges, double[] counts, string x_label);
        BitmapImage RenderWithAutoOverflowAndExtra(double[] binEdges, double[] counts, string extraLabel, double extraCount, string x_label);
    }
}
