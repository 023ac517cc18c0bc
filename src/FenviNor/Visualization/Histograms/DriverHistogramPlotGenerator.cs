/*
 * Builds 500x300 ScottPlot bar charts for histograms. The bins between adjacent edges become bars
 * centred on their midpoints, as wide as the bin and tick-labelled "left-right". The overflow
 * variants treat the first and last counts as underflow and overflow. These are drawn as bars one
 * average bin width wide, sitting just outside the outer edges and labelled "<first" and ">last".
 * The extra-bin variant adds one more bar further right after a gap. The public methods share
 * helpers that append bars to a list owned by the caller and return the matching tick positions
 * and labels.
 */
using System.Collections.Generic;
using System.Linq;

namespace FenviNor.Visualization.Histograms
{
    internal class DriverHistogramPlotGenerator : IDriverHistogramPlotGenerator
    {
        public ScottPlot.Plot GenerateWithDefinedEdges(double[] binEdges, double[] counts, string x_label)
        {
            var bars = new List<ScottPlot.Plottable.Bar>();

            // counts needs at least binEdges.Length - 1 entries, or indexing throws inside the
            // helper.
            var ticks = GetNormalPositionedBars(bars, binEdges, counts);

            var plt = GetBasePlot(x_label);
            plt.AddBarSeries(bars);
            // The tick tuples are split into positions and labels, so the axis shows bin ranges at
            // bar centres.
            plt.XTicks(ticks.Select(a => a.Item1).ToArray(), ticks.Select(a => a.Item2).ToArray());
            plt.AxisAuto();

            return plt;
        }

        public ScottPlot.Plot GenerateWithOverflows(double[] binEdges, double[] counts, string x_label)
        {
            var bars = new List<ScottPlot.Plottable.Bar>();
            // Skip(1) drops the underflow count so that inner count i lines up with bin i. With
            // edges [0,10,20] and counts [u,a,b,o], the bins take a and b, and the helper never
            // reads o.
            var ticks = GetNormalPositionedBars(bars, binEdges, counts.Skip(1).ToArray());

            // The overflow bars and ticks are appended after the inner ones and use the full,
            // unskipped counts array.
            ticks.AddRange(AddOverflowBars(bars, binEdges, counts));

            var plt = GetBasePlot(x_label);
            plt.AddBarSeries(bars);
            plt.XTicks(ticks.Select(a => a.Item1).ToArray(), ticks.Select(a => a.Item2).ToArray());
            plt.AxisAuto();

            return plt;
        }

        public ScottPlot.Plot GenerateWithOverflowsAndExtraBin(double[] binEdges, double[] counts, string extraLabel, double extraCount, string x_label)
        {
            var bars = new List<ScottPlot.Plottable.Bar>();

            var ticks = GetNormalPositionedBars(bars, binEdges, counts.Skip(1).ToArray());

            ticks.AddRange(AddOverflowBars(bars, binEdges, counts));

            var averageBinWidth = GetAverageBinWidth(binEdges);
            //Extra bin
            var extraBinXPosition = binEdges.Last() + averageBinWidth;

            var overflowGap = averageBinWidth * 0.7;
            var extraBinWidth = averageBinWidth;
            // Continuing that example, the gap is 7 and the width 10, so the bar is centred at 30
            // + 7 + 5 = 42. It spans 37 to 47, leaving a visible gap after the overflow bar.
            var extraLabelPosition = extraBinXPosition + overflowGap + (extraBinWidth / 2);
            bars.Add(new ScottPlot.Plottable.Bar
            {
                Value = extraCount,
                Position = extraLabelPosition,
                Thickness = extraBinWidth,
                Label = extraCount.ToString(),
                FillColor = BarColourBlue,
                LineWidth = 1
            });
            ticks.Add((extraLabelPosition, extraLabel));

            var plt = GetBasePlot(x_label);
            plt.AddBarSeries(bars);
            plt.XTicks(ticks.Select(a => a.Item1).ToArray(), ticks.Select(a => a.Item2).ToArray());
            plt.AxisAuto();

            return plt;
        }

        private static readonly System.Drawing.Color BarColourBlue = System.Drawing.Color.FromArgb(255, 31, 119, 180);

        /// <summary>
        /// The result equals (last edge - first edge) / (edge count - 1), so [0,10,30] gives 15.
        /// With fewer than two edges it computes 0/0, which is NaN in double arithmetic.
        /// </summary>
        private static double GetAverageBinWidth(double[] binEdges)
        {
            double sum = 0;
            int numOfElements = 0;
            for (int i = 0; i < binEdges.Length - 1; i++)
            {
                sum += binEdges[i + 1] - binEdges[i];
                numOfElements++;
            }

            return sum / numOfElements;
        }

        private static ScottPlot.Plot GetBasePlot(string x_label)
        {
            var pltToSave = new ScottPlot.Plot(500, 300); // 5, 3 ratio like other datasheet images

            pltToSave.YAxis.Label("Count [s]");
            pltToSave.XAxis.Label(x_label);
            pltToSave.XAxis.TickLabelStyle(rotation: 45);
            // The Y axis starts at zero so bar heights are not shown from a shifted baseline.
            pltToSave.SetAxisLimits(yMin: 0);
            return pltToSave;
        }

        private List<(double, string)> GetNormalPositionedBars(List<ScottPlot.Plottable.Bar> bars, double[] binEdges, double[] counts)
        {
            var ticks = new List<(double, string)>();

            // The loop runs for each adjacent edge pair, so n edges produce n - 1 bars and ticks.
            for (int i = 0; i < binEdges.Length - 1; i++)
            {
                double binLeft = binEdges[i];
                double binRight = binEdges[i + 1];
                double binLabelPosition = (binLeft + binRight) / 2;

                double count = counts[i];
                bars.Add(new ScottPlot.Plottable.Bar
                {
                    Value = count,
                    Position = binLabelPosition,
                    Thickness = binRight - binLeft,
                    Label = count.ToString(),
                    FillColor = BarColourBlue,
                    LineWidth = 1
                });
                // string.Format uses the current culture, so fractional edges such as 2.5 may be
                // shown with a comma separator.
                ticks.Add((binLabelPosition, string.Format("{0}-{1}", binLeft, binRight)));
            }

            return ticks;
        }

        private static (double, string)[] AddOverflowBars(List<ScottPlot.Plottable.Bar> bars, double[] binEdges, double[] counts)
        {
            var averageBinWidth = GetAverageBinWidth(binEdges);
            // A half-width offset puts the overflow bar flush against the outer edge. With edges
            // [0,10,20], the underflow bar is centred at -5 and spans -10 to 0.
            var overflowDistance = averageBinWidth / 2;

            var overflowTicks = new List<(double, string)>
            {
                new (binEdges[0] - overflowDistance, string.Format("<{0}", binEdges[0])),
                new (binEdges.Last() + overflowDistance, string.Format(">{0}", binEdges.Last()))
            };

            // The underflow bar takes counts[0], and the overflow bar below takes the last count.
            // Both use the average width, since they have no edges of their own.
            bars.Add(new ScottPlot.Plottable.Bar
            {
                Value = counts[0],
                Position = overflowTicks[0].Item1,
                Thickness = averageBinWidth,
                Label = counts[0].ToString(),
                FillColor = BarColourBlue,
                LineWidth = 1
            });
            bars.Add(new ScottPlot.Plottable.Bar
            {
                Value = counts.Last(),
                Position = overflowTicks[1].Item1,
                Thickness = averageBinWidth,
                Label = counts.Last().ToString(),
                FillColor = BarColourBlue,
                LineWidth = 1
            });
            return overflowTicks.ToArray();
        }
    }
}
