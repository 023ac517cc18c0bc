/*
 * Checks the bars the histogram plot generator builds from counter values, reached by reflection
 * through ReadDriver, so no image is ever rendered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ConfigToHistogramMapper and HistogramRenderer hand out WPF images, so these tests stop at
    /// the plot their generator builds from the counters.
    /// </summary>
    public class PeltatiaHistogramTests
    {
        /// <summary>
        /// Creates the generator by name, calls the given method and takes the bars of the plot's
        /// only plottable; Single throws unless the plot holds exactly one.
        /// </summary>
        static List<ScottPlot.Plottable.Bar> Bars(string method, params object[] args)
        {
            var plot = (ScottPlot.Plot)ReadDriver.Call(ReadDriver.New("FenviNor.Visualization.Histograms.DriverHistogramPlotGenerator"), method, args);
            return plot.GetPlottables().Single().Bars;
        }

        [Fact]
        public void StatisticsCounters_BecomeBinsOverflowsAndExtraBin_BelowWpf()
        {
            using var driver = new ReadDriver();

            // The first statistics entry's third item gives edges, counter ids, the extra bin and
            // the axis label; every counter value is read from the driver's channel by id.
            var statistics = driver.Statistics.Single().Item3;
            double Value(string id) => Convert.ToDouble(driver.Channel.GetValue(id, true));
            var bars = Bars("GenerateWithOverflowsAndExtraBin", statistics.Edges, statistics.CountIds.Select(Value).ToArray(),
                statistics.ExtraBin.Label, Value(statistics.ExtraBin.Id), statistics.XLabel);

            // The sequences are compared in order, so the bars must come out in exactly this
            // order: the bar at 10 follows those at 30 and 50.
            Assert.Equal(new double[] { 120, 600, 5, 30, 7 }, bars.Select(b => b.Value));
            Assert.Equal(new double[] { 30, 50, 10, 70, 104 }, bars.Select(b => b.Position));
            Assert.All(bars, b => Assert.Equal(20, b.Thickness));
        }

        [Fact]
        public void DefinedEdges_GiveOneBarPerBinAcrossIt()
        {
            var bars = Bars("GenerateWithDefinedEdges", new double[] { 0, 10, 30 }, new double[] { 4, 6 }, "x");

            // Edges 0, 10, 30 make bins 0–10 and 10–30: count 4 sits at the middle 5 with width
            // 10, count 6 at 20 with width 20.
            Assert.Equal(new[] { (4d, 5d, 10d), (6d, 20d, 20d) }, bars.Select(b => (b.Value, b.Position, b.Thickness)));
        }
    }
}
