/*
 * Groups non-null values into equal-width bins. The target number of bins is the square root of
 * the count, rounded up and capped at 20, and the bin width is rounded up to 1, 2, 5 or 10 times a
 * power of ten.
 */
namespace Timeserver.App;

public static class HistogramMath
{
    public static IReadOnlyList<HistogramBin> Create(IEnumerable<double?> source)
    {
        var values = source.Where(value => value.HasValue).Select(value => value!.Value).Order().ToArray();
        if (values.Length == 0) return Array.Empty<HistogramBin>();
        int bins = Math.Clamp((int)Math.Ceiling(Math.Sqrt(values.Length)), 1, 20);
        // A spread below 1 counts as 1. Example: 9 values from 3 to 41 give 3 target bins, a raw
        // width of 12.67, a width of 20, a lower edge of 0, and bins 0–20, 20–40 and 40–60.
        double rawWidth = Math.Max(1.0, values[^1] - values[0]) / bins;
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(rawWidth)));
        double fraction = rawWidth / magnitude;
        double width = (fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10) * magnitude;
        double lower = Math.Floor(values[0] / width) * width;
        int binCount = Math.Max(1, (int)Math.Floor((values[^1] - lower) / width) + 1);
        var counts = new int[binCount];
        foreach (double value in values)
            counts[Math.Min(binCount - 1, (int)Math.Floor((value - lower) / width))]++;
        return Enumerable.Range(0, binCount)
            .Select(index => new HistogramBin(lower + index * width, lower + (index + 1) * width, counts[index]))
            .ToArray();
    }
}
