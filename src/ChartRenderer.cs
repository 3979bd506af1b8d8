/*
 * Draws latency charts with GDI+ onto any Graphics, so the same code paints controls, owner-drawn
 * tooltips and off-screen bitmaps. Draw plots series as lines over a shared point index,
 * DrawSummary shows one horizontal bar per item, and DrawHistogram shows the value distribution of
 * one series. PlotBounds and MapPoint are public so hit-testing can reproduce the geometry Draw
 * uses, and any change to margins or mapping must keep both in step. Axis rounding, tick choice,
 * scaling and binning come from ChartMath and HistogramMath.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Timeserver.App;

internal static class ChartRenderer
{
    /// <summary>
    /// Reserves fixed margins for title and axis labels, plus legend space of 20 px per row of four
    /// entries and 10 px padding, capped at 210 px. For example, 5 series need two rows, so 2 * 20
    /// + 10 = 50 px come off the bottom; beyond 40 series the cap applies.
    /// </summary>
    public static Rectangle PlotBounds(Rectangle bounds, int seriesCount, bool showLegend)
    {
        var legendRows = showLegend ? Math.Min(210, ((seriesCount + 3) / 4) * 20 + 10) : 0;
        return Rectangle.FromLTRB(bounds.Left + 58, bounds.Top + 38, bounds.Right - 18, bounds.Bottom - 36 - legendRows);
    }

    /// <summary>
    /// Spreads count points over count - 1 equal gaps, so the first sits on the left edge and the
    /// last on the right. The denominator is kept at least 1, so a count of 0 or 1 does not divide
    /// by zero; y rises from the plot bottom by the fraction ChartMath.Scale returns.
    /// </summary>
    public static PointF MapPoint(Rectangle plot, int index, int count, double value, double minimum, double maximum, bool logarithmic)
    {
        var denominator = Math.Max(1, count - 1);
        return new PointF(
            plot.Left + (float)(plot.Width * index / (double)denominator),
            plot.Bottom - (float)(plot.Height * ChartMath.Scale(value, minimum, maximum, logarithmic)));
    }

    /// <summary>
    /// Paints the background, title, grid, axes, lines and optional legend in that order, so later
    /// layers sit on top. A hit-testing caller must pass the same legend flag to PlotBounds.
    /// </summary>
    public static void Draw(Graphics graphics, Rectangle bounds, IReadOnlyList<ChartSeries> series, string title, bool showLegend, bool logarithmic = false, bool german = true)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Color.White);
        using var titleFont = new Font("Segoe UI Semibold", 11f);
        using var axisFont = new Font("Segoe UI", 8f);
        using var grid = new Pen(Color.FromArgb(220, 226, 231));
        using var axis = new Pen(Color.FromArgb(80, 90, 98), 1.2f);
        using var text = new SolidBrush(Color.FromArgb(45, 55, 62));
        graphics.DrawString(title + (logarithmic ? (german ? " · logarithmisch" : " · logarithmic") : " · linear"), titleFont, text, bounds.Left + 8, bounds.Top + 5);
        var plot = PlotBounds(bounds, series.Count, showLegend);
        // When the area is too small, only the title is drawn.
        if (plot.Width < 100 || plot.Height < 80) return;
        // Both scales share a rounded maximum taken from the values of all series; the linear
        // scale starts at zero.
        var axisMaximum = ChartMath.NiceAxisMaximum(series.SelectMany(item => item.Values));
        var axisMinimum = logarithmic ? ChartMath.NiceLogMinimum(series.SelectMany(item => item.Values)) : 0d;
        // Linear mode gets six evenly spaced ticks, from 0 to the maximum in fifths.
        var ticks = logarithmic
            ? ChartMath.LogTicks(axisMinimum, axisMaximum)
            : Enumerable.Range(0, 6).Select(tick => axisMaximum * tick / 5).ToArray();
        foreach (var value in ticks)
        {
            var y = plot.Bottom - (int)(plot.Height * ChartMath.Scale(value, axisMinimum, axisMaximum, logarithmic));
            graphics.DrawLine(grid, plot.Left, y, plot.Right, y);
            // Labels are right-aligned 6 px left of the plot and centred vertically on their grid
            // line.
            var label = $"{value:0} ms";
            var size = graphics.MeasureString(label, axisFont);
            graphics.DrawString(label, axisFont, text, plot.Left - size.Width - 6, y - size.Height / 2);
        }
        graphics.DrawLine(axis, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
        graphics.DrawLine(axis, plot.Left, plot.Top, plot.Left, plot.Bottom);
        // At least 2 points, so the x spacing below never divides by zero. All series share this
        // count, so shorter series end before the right edge.
        var maximumPoints = Math.Max(2, series.Select(item => item.Values.Count).DefaultIfEmpty(2).Max());
        // Keeps the x labels to about ten: with 23 points every third index is labelled, giving 1,
        // 4, ..., 22.
        var labelEvery = Math.Max(1, (int)Math.Ceiling(maximumPoints / 10.0));
        for (var index = 0; index < maximumPoints; index += labelEvery)
        {
            var x = plot.Left + (int)(plot.Width * index / (double)(maximumPoints - 1));
            graphics.DrawString((index + 1).ToString(), axisFont, text, x - 4, plot.Bottom + 6);
        }
        // When the stepping misses the last point, its number is added at the right edge. For 23
        // points, 22 % 3 = 1, so 23 is drawn; with 25 points index 24 is already labelled.
        if ((maximumPoints - 1) % labelEvery != 0)
        {
            graphics.DrawString(maximumPoints.ToString(), axisFont, text, plot.Right - 6, plot.Bottom + 6);
        }
        foreach (var item in series)
        {
            // A single series gets a thicker line.
            using var pen = new Pen(item.Color, series.Count == 1 ? 2.6f : 1.5f);
            using var brush = new SolidBrush(item.Color);
            PointF? previousPoint = null;
            for (var index = 0; index < item.Values.Count; index++)
            {
                var value = item.Values[index];
                // A missing value breaks the line, leaving a gap instead of joining its
                // neighbours.
                if (value is null) { previousPoint = null; continue; }
                var point = MapPoint(plot, index, maximumPoints, value.Value, axisMinimum, axisMaximum, logarithmic);
                if (previousPoint is { } previous) graphics.DrawLine(pen, previous, point);
                // Every value also gets a 5 px dot, so isolated points between gaps stay visible.
                graphics.FillEllipse(brush, point.X - 2.5f, point.Y - 2.5f, 5, 5);
                previousPoint = point;
            }
        }
        if (!showLegend) return;
        // Legend rows are 20 px apart, matching the height PlotBounds reserved for them.
        var legendTop = plot.Bottom + 28;
        const int columns = 4;
        var columnWidth = Math.Max(150, (bounds.Width - 24) / columns);
        for (var index = 0; index < series.Count; index++)
        {
            var x = bounds.Left + 10 + (index % columns) * columnWidth;
            var y = legendTop + (index / columns) * 20;
            using var pen = new Pen(series[index].Color, 3);
            graphics.DrawLine(pen, x, y + 7, x + 18, y + 7);
            // Names longer than 25 characters are cut to 22 plus an ellipsis.
            var name = series[index].Name.Length > 25 ? series[index].Name[..22] + "…" : series[index].Name;
            graphics.DrawString(name, axisFont, text, x + 23, y);
        }
    }

    /// <summary>
    /// Draws one horizontal bar with an end dot per item: the value is on the x axis and the name
    /// at the left.
    /// </summary>
    public static void DrawSummary(Graphics graphics, Rectangle bounds, IReadOnlyList<SummaryChartItem> items, string title, bool german = true)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Color.White);
        using var titleFont = new Font("Segoe UI Semibold", 11f);
        using var axisFont = new Font("Segoe UI", 8f);
        using var text = new SolidBrush(Color.FromArgb(45, 55, 62));
        using var grid = new Pen(Color.FromArgb(220, 226, 231));
        graphics.DrawString((german ? "Alle Server · " : "All servers · ") + title, titleFont, text, 10, 7);
        // The left 205 px hold the item names, and the right margin leaves room for the value
        // labels.
        var plot = Rectangle.FromLTRB(205, 38, bounds.Right - 62, bounds.Bottom - 22);
        var maximum = ChartMath.NiceAxisMaximum(items.Select(item => item.Value));
        for (var tick = 0; tick <= 5; tick++)
        {
            var value = maximum * tick / 5;
            var x = plot.Left + (int)(plot.Width * tick / 5.0);
            graphics.DrawLine(grid, x, plot.Top, x, plot.Bottom);
            graphics.DrawString($"{value:0} ms", axisFont, text, x - 12, plot.Bottom + 4);
        }
        // Rows share the plot height evenly but are at least 14 px tall. Math.Max(1, ...) keeps an
        // empty list from dividing by zero.
        var rowHeight = Math.Max(14f, plot.Height / (float)Math.Max(1, items.Count));
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            var y = plot.Top + index * rowHeight + rowHeight / 2f;
            graphics.DrawString(item.Name, axisFont, text, 8, y - 7);
            // Items without a value show only their name.
            if (item.Value is null) continue;
            var x = plot.Left + (float)(plot.Width * item.Value.Value / maximum);
            using var pen = new Pen(item.Color, 3);
            using var brush = new SolidBrush(item.Color);
            graphics.DrawLine(pen, plot.Left, y, x, y);
            graphics.FillEllipse(brush, x - 4, y - 4, 8, 8);
            // The value label is kept at least 42 px inside the right edge.
            graphics.DrawString($"{item.Value:0.0}", axisFont, text, Math.Min(x + 6, bounds.Right - 42), y - 7);
        }
    }

        /// <summary>
        /// Draws bars for the per-bin counts that HistogramMath.Create derives from the series
        /// values, in the series colour.
        /// </summary>
        public static void DrawHistogram(
            Graphics graphics,
            Rectangle bounds,
            ChartSeries series,
            bool german
        )
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Only its own area is cleared: the series chart above it shares the graphics.
            graphics.FillRectangle(Brushes.White, bounds);
            using var titleFont = new Font("Segoe UI Semibold", 10f);
            using var font = new Font("Segoe UI", 8f);
            using var text = new SolidBrush(Color.FromArgb(45, 55, 62));
            using var grid = new Pen(Color.FromArgb(220, 226, 231));
            var bins = HistogramMath.Create(series.Values);
            graphics.DrawString(
                german ? "Histogramm der Antwortzeiten" : "Response-time histogram",
                titleFont,
                text,
                bounds.Left + 8,
                bounds.Top + 4
            );
            // With no bins, only the title remains.
            if (bins.Count == 0)
                return;
            var plot = Rectangle.FromLTRB(
                bounds.Left + 48,
                bounds.Top + 32,
                bounds.Right - 12,
                bounds.Bottom - 38
            );
            if (plot.Width < 100 || plot.Height < 60)
                return;
            // At least 1, so the scaling below never divides by zero.
            var maximumCount = Math.Max(1, bins.Max(bin => bin.Count));
            for (var tick = 0; tick <= 4; tick++)
            {
                // Ticks sit at quarters of the highest count, rounded up to whole counts, and each
                // grid line is placed at its rounded count so it matches its label. For a maximum
                // of 6 this gives 0, 2, 3, 5 and 6.
                var count = (int)Math.Ceiling(maximumCount * tick / 4.0);
                var y = plot.Bottom - (int)(plot.Height * count / (double)maximumCount);
                graphics.DrawLine(grid, plot.Left, y, plot.Right, y);
                graphics.DrawString(count.ToString(), font, text, plot.Left - 30, y - 7);
            }
            // Each bin gets an equal slot; the bar is inset 2 px on each side but is never
            // narrower than 1 px.
            var width = (float)plot.Width / bins.Count;
            using var brush = new SolidBrush(Color.FromArgb(170, series.Color));
            using var outline = new Pen(series.Color, 1.5f);
            for (var index = 0; index < bins.Count; index++)
            {
                var height = plot.Height * bins[index].Count / (float)maximumCount;
                var rectangle = new RectangleF(
                    plot.Left + index * width + 2,
                    plot.Bottom - height,
                    Math.Max(1, width - 4),
                    height
                );
                graphics.FillRectangle(brush, rectangle);
                graphics.DrawRectangle(outline, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
                // Each bar is labelled with its bin's lower bound, to at most one decimal.
                var label = $"{bins[index].Lower:0.#}";
                graphics.DrawString(label, font, text, rectangle.X, plot.Bottom + 5);
            }
            graphics.DrawString("ms", font, text, plot.Right - 16, plot.Bottom + 21);
        }
}
