/*
 * Divides an available width among table columns. Each column starts at its preferred width,
 * raised to its minimum if needed. Any overflow is taken from the room each column has above its
 * minimum, in proportion to that room, and the remaining difference is then corrected one unit at
 * a time.
 */
namespace Timeserver.App;

public static class ColumnWidthPlanner
{
    public static int[] Fit(
        IReadOnlyList<int> preferred,
        IReadOnlyList<int> minimum,
        IReadOnlyList<bool> stretch,
        int available)
    {
        // Throws when the three lists differ in length; empty lists return an empty array.
        if (preferred.Count != minimum.Count || preferred.Count != stretch.Count)
            throw new ArgumentException("Spaltenangaben haben unterschiedliche Längen.");
        if (preferred.Count == 0) return Array.Empty<int>();
        var widths = preferred.Select((value, index) => Math.Max(minimum[index], value)).ToArray();
        int preferredTotal = widths.Sum();
        if (preferredTotal > available)
        {
            int reducible = widths.Select((value, index) => Math.Max(0, value - minimum[index])).Sum();
            int overflow = preferredTotal - available;
            for (int index = 0; index < widths.Length; index++)
            {
                // Example: widths 300 and 100 with minimums 100 and 50 and 250 available give an
                // overflow of 150 over a reducible 250, so the reductions are 120 and 30 and the
                // widths become 180 and 70.
                int reduction = reducible == 0 ? 0
                    : (int)Math.Round(overflow * Math.Max(0, widths[index] - minimum[index]) / (double)reducible);
                widths[index] = Math.Max(minimum[index], widths[index] - reduction);
            }
        }
        var stretchable = Enumerable.Range(0, widths.Length).Where(index => stretch[index]).ToArray();
        if (stretchable.Length == 0) stretchable = Enumerable.Range(0, widths.Length).ToArray();
        int next = 0;
        // Leftover space, mostly from rounding, goes round-robin to the stretch columns, or to all
        // columns if none stretches.
        while (widths.Sum() < available)
        {
            widths[stretchable[next % stretchable.Length]]++;
            next++;
        }
        // Excess is removed one unit at a time from the widest column still above its minimum;
        // once every column is at its minimum, the result stays wider than available.
        while (widths.Sum() > available)
        {
            int index = Enumerable.Range(0, widths.Length)
                .Where(candidate => widths[candidate] > minimum[candidate])
                .OrderByDescending(candidate => widths[candidate])
                .FirstOrDefault(-1);
            if (index < 0) break;
            widths[index]--;
        }
        return widths;
    }
}
