/*
 * Shows an owner-drawn tooltip holding either one series, as a line chart above its histogram, or
 * a summary chart across items. ShowSeries and ShowSummary set the state and open the tooltip; the
 * Popup handler sizes it and the Draw handler paints from whichever field is set.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Timeserver.App;

internal sealed class GraphToolTip : IDisposable
{
    public bool German { get; set; } = true;
    private ChartSeries? _series;
    private IReadOnlyList<SummaryChartItem>? _summary;
    private readonly ToolTip _toolTip = new()
    {
        OwnerDraw = true,
        InitialDelay = 250,
        ReshowDelay = 100,
        AutoPopDelay = 15000,
        ShowAlways = true
    };
    private string _title = "";

    public GraphToolTip()
    {
        // Sets the size for each mode before painting: 620 x 560 for a series, 780 x 690 for a
        // summary.
        _toolTip.Popup += (_, e) => e.ToolTipSize = _summary is null ? new Size(620, 560) : new Size(780, 690);
        _toolTip.Draw += (_, e) =>
        {
            e.Graphics.FillRectangle(Brushes.White, e.Bounds);
            var bounds = Rectangle.Inflate(e.Bounds, -4, -4);
            // The summary is checked first, so each Show method clears the other field.
            if (_summary is not null)
            {
                ChartRenderer.DrawSummary(e.Graphics, bounds, _summary, _title, German);
            }
            else if (_series is not null)
            {
                // The top 285 px hold the line chart without a legend. The rest, 267 px after the
                // 4 px inset, holds the histogram.
                var chartArea = new Rectangle(bounds.Left, bounds.Top, bounds.Width, 285);
                var histogramArea = new Rectangle(bounds.Left, bounds.Top + 285, bounds.Width, bounds.Height - 285);
                ChartRenderer.Draw(
                    e.Graphics,
                    chartArea,
                    [_series],
                    $"{_series.Name} · {_series.Values.Count} {(German ? "Abfragen" : "requests")}",
                    false,
                    false,
                    German
                );
                ChartRenderer.DrawHistogram(e.Graphics, histogramArea, _series, German);
            }
            ControlPaint.DrawBorder(e.Graphics, e.Bounds, Color.FromArgb(75, 95, 108), ButtonBorderStyle.Solid);
        };
    }

    public void ShowSeries(Control owner, Point location, ChartSeries series)
    {
        _summary = null;
        _series = series;
        // The text is a single space; the visible content comes from the Draw handler.
        _toolTip.Show(" ", owner, location, 15000);
    }

    public void ShowSummary(Control owner, Point location, IReadOnlyList<SummaryChartItem> items, string title)
    {
        _series = null;
        _summary = items;
        _title = title;
        _toolTip.Show(" ", owner, location, 15000);
    }

    public void Hide(Control owner) => _toolTip.Hide(owner);
    public void Dispose() => _toolTip.Dispose();
}
