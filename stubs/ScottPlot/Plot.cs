// Stand-in for the ScottPlot 4 renderer (not served), not the product's code: just the members
// the histogram code calls. It draws the given bars, ticks and axis labels with System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace ScottPlot
{
    public class Plot
    {
        const int MarginLeft = 60;
        const int MarginRight = 20;
        const int MarginTop = 20;
        const int MarginBottom = 80;

        readonly int width;
        readonly int height;
        readonly List<Plottable.BarSeries> series = new List<Plottable.BarSeries>();
        double[] tickPositions = new double[0];
        string[] tickLabels = new string[0];
        double? xMin, xMax, yMin, yMax;

        public Plot(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public Renderable.Axis XAxis { get; } = new Renderable.Axis();
        public Renderable.Axis YAxis { get; } = new Renderable.Axis();

        public Plottable.BarSeries AddBarSeries(List<Plottable.Bar> bars)
        {
            var barSeries = new Plottable.BarSeries(bars);
            series.Add(barSeries);
            return barSeries;
        }

        public Plottable.BarSeries[] GetPlottables()
        {
            return series.ToArray();
        }

        public void XTicks(double[] positions, string[] labels)
        {
            tickPositions = positions;
            tickLabels = labels;
        }

        /// <summary>
        /// Fits the axes to the bars, widened by 5% (horizontal) and 10% (vertical) of their span;
        /// limits set before are replaced, those set after win.
        /// </summary>
        public void AxisAuto()
        {
            const double horizontalMargin = .05, verticalMargin = .1;
            var bars = series.SelectMany(s => s.Bars).ToList();
            if (bars.Count == 0)
            {
                return;
            }
            double left = bars.Min(b => b.Position - b.Thickness / 2);
            double right = bars.Max(b => b.Position + b.Thickness / 2);
            double top = Math.Max(bars.Max(b => b.Value), 0);
            double bottom = Math.Min(bars.Min(b => b.Value), 0);
            double spanX = Math.Max(right - left, 1);
            double spanY = Math.Max(top - bottom, 1);
            xMin = left - spanX * horizontalMargin;
            xMax = right + spanX * horizontalMargin;
            yMin = bottom == 0 ? 0 : bottom - spanY * verticalMargin;
            yMax = top + spanY * verticalMargin;
        }

        /// <summary>
        /// Only the lower Y limit can be set here, while ScottPlot's SetAxisLimits takes optional
        /// xMin, xMax, yMin and yMax.
        /// </summary>
        public void SetAxisLimits(double yMin)
        {
            this.yMin = yMin;
        }

        /// <summary>
        /// No grid lines are drawn, unlike ScottPlot 4, which shows a grid by default.
        /// </summary>
        public Bitmap Render(bool lowQuality)
        {
            var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = lowQuality ? SmoothingMode.None : SmoothingMode.AntiAlias;
                g.Clear(Color.White);
                var area = new RectangleF(MarginLeft, MarginTop, width - MarginLeft - MarginRight, height - MarginTop - MarginBottom);
                double x0 = xMin ?? 0, x1 = xMax ?? 1, y0 = yMin ?? 0, y1 = yMax ?? 1;
                float X(double x) => area.Left + (float)((x - x0) / (x1 - x0) * area.Width);
                float Y(double y) => area.Bottom - (float)((y - y0) / (y1 - y0) * area.Height);

                using (var font = new Font(FontFamily.GenericSansSerif, 9))
                {
                    foreach (var bar in series.SelectMany(s => s.Bars))
                    {
                        float left = X(bar.Position - bar.Thickness / 2), right = X(bar.Position + bar.Thickness / 2);
                        float top = Y(Math.Max(bar.Value, 0)), bottom = Y(Math.Min(bar.Value, 0));
                        using (var fill = new SolidBrush(bar.FillColor))
                        {
                            g.FillRectangle(fill, left, top, right - left, bottom - top);
                        }
                        if (bar.LineWidth > 0)
                        {
                            using (var pen = new Pen(Color.Black, bar.LineWidth))
                            {
                                g.DrawRectangle(pen, left, top, right - left, bottom - top);
                            }
                        }
                        if (bar.Label != null)
                        {
                            var size = g.MeasureString(bar.Label, font);
                            g.DrawString(bar.Label, font, Brushes.Black, (left + right - size.Width) / 2, top - size.Height);
                        }
                    }
                    g.DrawRectangle(Pens.Black, area.X, area.Y, area.Width, area.Height);
                    DrawXTicks(g, font, area, X);
                    DrawYTicks(g, font, area, y0, y1, Y);
                    DrawAxisLabels(g, area);
                }
            }
            return bitmap;
        }

        void DrawXTicks(Graphics g, Font font, RectangleF area, Func<double, float> X)
        {
            for (int i = 0; i < tickPositions.Length; i++)
            {
                float x = X(tickPositions[i]);
                g.DrawLine(Pens.Black, x, area.Bottom, x, area.Bottom + 4);
                var state = g.Save();
                g.TranslateTransform(x, area.Bottom + 6);
                g.RotateTransform(XAxis.TickRotation);
                var size = g.MeasureString(tickLabels[i], font);
                g.DrawString(tickLabels[i], font, Brushes.Black, XAxis.TickRotation == 0 ? -size.Width / 2 : 0, 0);
                g.Restore(state);
            }
        }

        /// <summary>
        /// Always draws six labels spread evenly over the visible range, ends included, so a range
        /// of 0 to 11 is labelled 0, 2.2, 4.4, 6.6, 8.8 and 11; ScottPlot picks rounded tick
        /// spacing instead.
        /// </summary>
        static void DrawYTicks(Graphics g, Font font, RectangleF area, double y0, double y1, Func<double, float> Y)
        {
            const int count = 5;
            for (int i = 0; i <= count; i++)
            {
                double value = y0 + (y1 - y0) * i / count;
                string text = value.ToString("0.#");
                var size = g.MeasureString(text, font);
                g.DrawLine(Pens.Black, area.Left - 4, Y(value), area.Left, Y(value));
                g.DrawString(text, font, Brushes.Black, area.Left - 6 - size.Width, Y(value) - size.Height / 2);
            }
        }

        void DrawAxisLabels(Graphics g, RectangleF area)
        {
            using (var font = new Font(FontFamily.GenericSansSerif, 11))
            {
                if (XAxis.Text != null)
                {
                    var size = g.MeasureString(XAxis.Text, font);
                    g.DrawString(XAxis.Text, font, Brushes.Black, area.Left + (area.Width - size.Width) / 2, height - size.Height - 2);
                }
                if (YAxis.Text != null)
                {
                    var state = g.Save();
                    g.TranslateTransform(2, area.Top + area.Height / 2);
                    g.RotateTransform(-90);
                    var size = g.MeasureString(YAxis.Text, font);
                    g.DrawString(YAxis.Text, font, Brushes.Black, -size.Width / 2, 0);
                    g.Restore(state);
                }
            }
        }
    }
}

namespace ScottPlot.Plottable
{
    public class Bar
    {
        public double Value { get; set; }
        public double Position { get; set; }
        public double Thickness { get; set; }
        public string Label { get; set; }
        public Color FillColor { get; set; }
        public float LineWidth { get; set; }
    }

    public class BarSeries
    {
        public BarSeries(List<Bar> bars)
        {
            Bars = bars;
        }

        public List<Bar> Bars { get; }
    }
}

namespace ScottPlot.Renderable
{
    public class Axis
    {
        internal string Text { get; private set; }
        internal float TickRotation { get; private set; }

        public void Label(string label)
        {
            Text = label;
        }

        public void TickLabelStyle(float rotation)
        {
            TickRotation = rotation;
        }
    }
}
