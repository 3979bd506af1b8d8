/*
 * Computes chart axes: a rounded linear maximum, a rounded logarithmic minimum, tick positions for
 * log axes, and the mapping of a value to a 0–1 position on either kind of axis. The two-argument
 * Scale and the one-argument LogTicks fix the log axis minimum at 1.
 */
namespace Timeserver.App;

public static class ChartMath
{
    /// <summary>
    /// Picks a step of 1, 2, 5 or 10 times a power of ten near a fifth of the largest value, then
    /// rounds the maximum up to a multiple of it. For example, a maximum of 37 gives a rough step
    /// of 7.4, a step of 10 and an axis of 40. Nulls are skipped, no values act as 1, and the
    /// result is at least 1.
    /// </summary>
    public static double NiceAxisMaximum(IEnumerable<double?> values)
    {
        double maximum = values.Where(value => value.HasValue).Select(value => value!.Value).DefaultIfEmpty(1).Max();
        double roughStep = Math.Max(1, maximum / 5.0);
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(roughStep)));
        double fraction = roughStep / magnitude;
        int multiplier = fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10;
        double tick = Math.Max(1, multiplier * magnitude);
        return Math.Max(tick, Math.Ceiling(maximum / tick) * tick);
    }
    /// <summary>
    /// Rounds the smallest positive value down to 1, 2 or 5 times its power of ten, so 0.37 gives
    /// 0.2 and 740 gives 500; without positive values it returns 1.
    /// </summary>
    public static double NiceLogMinimum(IEnumerable<double?> values)
    {
        double minimum = values.Where(value => value is > 0).Select(value => value!.Value).DefaultIfEmpty(1).Min();
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(minimum)));
        return new double[] { magnitude, 2 * magnitude, 5 * magnitude }
            .Where(candidate => candidate <= minimum)
            .DefaultIfEmpty(magnitude / 10)
            .Max();
    }
    public static double Scale(double value, double axisMinimum, double axisMaximum, bool logarithmic)
    {
        // A linear axis always starts at zero and ignores axisMinimum; its maximum is floored at
        // 1.
        if (!logarithmic)
            return value / Math.Max(1, axisMaximum);
        // Values below the minimum map to 0 and values above the maximum clamp to 1; with minimum
        // 1 and maximum 100, a value of 10 maps to 0.5.
        double minimum = Math.Max(double.Epsilon, axisMinimum);
        double maximum = Math.Max(minimum * 1.0001, axisMaximum);
        return Math.Clamp((Math.Log10(Math.Max(minimum, value)) - Math.Log10(minimum))
            / (Math.Log10(maximum) - Math.Log10(minimum)), 0, 1);
    }
    public static double Scale(double value, double axisMaximum, bool logarithmic)
        => Scale(value, logarithmic ? 1 : 0, axisMaximum, logarithmic);

    /// <summary>
    /// Returns the minimum, every 1-2-5 multiple of a power of ten inside the range, and the
    /// maximum, sorted without duplicates; for example, 3 to 40 gives 3, 5, 10, 20, 40.
    /// </summary>
    public static IReadOnlyList<double> LogTicks(double axisMinimum, double axisMaximum)
    {
        var ticks = new List<double> { axisMinimum };
        for (double power = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(double.Epsilon, axisMinimum)))); power <= axisMaximum; power *= 10)
        {
            foreach (double multiplier in new[] { 1.0, 2.0, 5.0 })
                if (multiplier * power >= axisMinimum && multiplier * power <= axisMaximum) ticks.Add(multiplier * power);
        }
        if (ticks[^1] != axisMaximum) ticks.Add(axisMaximum);
        return ticks.Distinct().Order().ToArray();
    }
    public static IReadOnlyList<double> LogTicks(double axisMaximum) => LogTicks(1, axisMaximum);
}
