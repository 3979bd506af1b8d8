namespace Timeserver.Core;

/// <summary>
/// Statistics over one server's round-trip times in milliseconds; failed requests count as
/// attempts but not as values, and without a successful value every statistic is null.
/// </summary>
public sealed record LatencySummary(int Attempts, int Successful, double? Minimum, double? Median, double? Mean, double? Maximum)
{
    public static LatencySummary FromSamples(IReadOnlyList<double?> samples)
    {
        var values = samples.Where(value => value.HasValue).Select(value => value!.Value).Order().ToArray();
        if (values.Length == 0) return new(samples.Count, 0, null, null, null, null);
        // An even count takes the mean of the two middle values: 10, 20, 30, 40 gives 25.
        var middle = values.Length / 2;
        var median = values.Length % 2 == 1 ? values[middle] : (values[middle - 1] + values[middle]) / 2;
        return new(samples.Count, values.Length, values[0], median, values.Average(), values[^1]);
    }
}
