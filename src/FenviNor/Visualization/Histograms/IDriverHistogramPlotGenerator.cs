/*
 * Builds ScottPlot plots from bin edges, counts and an x label in three forms: as given, with
 * overflows, or with overflows plus one labelled extra bin.
 */
namespace FenviNor.Visualization.Histograms
{
    internal interface IDriverHistogramPlotGenerator
    {
        ScottPlot.Plot GenerateWithDefinedEdges(double[] binEdges, double[] counts, string x_label);
        ScottPlot.Plot GenerateWithOverflows(double[] binEdges, double[] counts, string x_label);
        ScottPlot.Plot GenerateWithOverflowsAndExtraBin(double[] binEdges, double[] counts, string extraLabel, double extraCount, string x_label);
    }
}
