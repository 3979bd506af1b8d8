/*
 * Shows all latency series in one chart and names the line under the mouse pointer in a plain
 * tooltip. Painting and RenderBitmap both call ChartRenderer.Draw with the legend shown.
 * OnMouseMove repeats Draw's axis and point computation through PlotBounds and MapPoint to
 * hit-test, so the two must stay in step.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Timeserver.App;

internal sealed class LatencyChartControl : Control
{
    public string ChartTitle { get; set; } = "Alle Zeitserver-Abfragen";
    public bool German { get; set; } = true;

    public bool Logarithmic { get; set; }
    private readonly ToolTip _hover = new()
    {
        InitialDelay = 100,
        ReshowDelay = 50,
        AutoPopDelay = 5000
    };
    private string? _hoveredName;
    private IReadOnlyList<ChartSeries> _series = Array.Empty<ChartSeries>();
    public LatencyChartControl()
    {
        // Double buffering avoids flicker, because Draw clears the whole area on every paint.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        BackColor = Color.White;
    }
    public void SetSeries(IReadOnlyList<ChartSeries> series) { _series = series; Invalidate(); }
    protected override void Dispose(bool disposing)
    {
        if (disposing) _hover.Dispose();
        base.Dispose(disposing);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        ChartRenderer.Draw(e.Graphics, ClientRectangle, _series, ChartTitle, true, Logarithmic, German);
    }
protected override void OnMouseLeave(EventArgs e)
{
    base.OnMouseLeave(e);
    _hover.Hide(this);
    _hoveredName = null;
}

protected override void OnMouseMove(MouseEventArgs e)
{
    base.OnMouseMove(e);
    var plot = ChartRenderer.PlotBounds(ClientRectangle, _series.Count, true);
    if (!plot.Contains(e.Location) || _series.Count == 0)
    {
        _hover.Hide(this);
        _hoveredName = null;
        return;
    }
    // Uses the same axis range and point count as Draw; otherwise hit points would drift from the
    // drawn lines.
    var axisMaximum = ChartMath.NiceAxisMaximum(_series.SelectMany(item => item.Values));
    var axisMinimum = Logarithmic ? ChartMath.NiceLogMinimum(_series.SelectMany(item => item.Values)) : 0;
    var maximumPoints = Math.Max(2, _series.Select(item => item.Values.Count).DefaultIfEmpty(2).Max());
    string? closestName = null;
    // Only lines within 11 px of the pointer count as hovered.
    var closestDistance = 11.0;
    foreach (var item in _series)
    {
        PointF? previous = null;
        for (var index = 0; index < item.Values.Count; index++)
        {
            if (item.Values[index] is null) { previous = null; continue; }
            var point = ChartRenderer.MapPoint(plot, index, maximumPoints, item.Values[index]!.Value, axisMinimum, axisMaximum, Logarithmic);
            // Measures to the segment from the previous point, so the pointer also hits the line
            // between dots. The first point after a gap is measured as a dot.
            var distance = previous is { } last
                ? DistanceToSegment(e.Location, last, point)
                : Math.Sqrt(Math.Pow(point.X - e.X, 2) + Math.Pow(point.Y - e.Y, 2));
            if (distance < closestDistance) { closestDistance = distance; closestName = item.Name; }
            previous = point;
        }
    }
    // The tooltip is only shown again when the hovered line changes, not on every move.
    if (closestName == _hoveredName) return;
    _hoveredName = closestName;
    if (closestName is null) _hover.Hide(this);
    else _hover.Show(closestName, this, e.X + 12, e.Y + 12, 5000);
}

private static double DistanceToSegment(Point point, PointF start, PointF end)
{
    var dx = end.X - start.X;
    var dy = end.Y - start.Y;
    if (dx == 0 && dy == 0) return Math.Sqrt(Math.Pow(point.X - start.X, 2) + Math.Pow(point.Y - start.Y, 2));
    // Projects the pointer onto the segment and clamps to its ends. For a segment from (0,0) to
    // (10,0), the point (15,3) gives t = 1.5, clamped to 1, so the distance is measured from
    // (10,0) and is about 5.83.
    var t = Math.Clamp(((point.X - start.X) * dx + (point.Y - start.Y) * dy) / (dx * dx + dy * dy), 0, 1);
    var px = start.X + t * dx;
    var py = start.Y + t * dy;
    return Math.Sqrt(Math.Pow(point.X - px, 2) + Math.Pow(point.Y - py, 2));
}
    /// <summary>
    /// Renders the chart off-screen at the given size; the caller owns the returned bitmap and must
    /// dispose it.
    /// </summary>
    public Bitmap RenderBitmap(int width = 1600, int height = 1000)
    {
        var bitmap = new Bitmap(width, height);
        using var graphics = Graphics.FromImage(bitmap);
        ChartRenderer.Draw(graphics, new Rectangle(0, 0, width, height), _series, ChartTitle, true, Logarithmic, German);
        return bitmap;
    }
}
