/*
 * Immutable records that carry chart input: colored series of nullable values, single summary
 * values, and histogram bins with their counts.
 */
using System.Drawing;

namespace Timeserver.App;

public sealed record ChartSeries(string Name, IReadOnlyList<double?> Values, Color Color);

internal sealed record SummaryChartItem(string Name, double? Value, Color Color);

public sealed record HistogramBin(double Lower, double Upper, int Count);
