/*
 * Spreads count check times irregularly across a period, starting at zero and ending exactly at
 * the period.
 */
namespace Timeserver.App;

public static class TestScheduleMath
{
    public static IReadOnlyList<TimeSpan> CreateIrregularOffsets(int count, TimeSpan period, Random? random = null)
    {
        if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
        if (period <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(period));
        // A single check runs only at offset zero.
        if (count == 1) return [TimeSpan.Zero];
        random ??= Random.Shared;
        // Each gap gets a random weight in [0.75, 1.25), and the weights are normalized by their
        // total, so no gap is more than about 1.67 times another.
        var intervals = Enumerable.Range(0, count - 1).Select(_ => 0.75 + random.NextDouble() * 0.5).ToArray();
        double total = intervals.Sum();
        var result = new List<TimeSpan>(count) { TimeSpan.Zero };
        double elapsed = 0;
        foreach (var interval in intervals)
        {
            elapsed += interval;
            result.Add(TimeSpan.FromTicks((long)Math.Round(period.Ticks * elapsed / total)));
        }
        // Sets the last offset to the period directly so that tick rounding cannot leave it short
        // or over.
        result[^1] = period;
        return result;
    }
}
