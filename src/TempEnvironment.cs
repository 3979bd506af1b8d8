/*
 * Checks that the process's TEMP and TMP variables name writable folders by writing and deleting a
 * probe file in each, returning one message per problem; an empty list means both are usable.
 */
namespace Timeserver.App;

/// <summary>Checks the process-level TEMP paths without changing user-wide Windows settings.</summary>
public static class TempEnvironment
{
    public static IReadOnlyList<string> Check()
    {
        var problems = new List<string>();
        var checkedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in new[] { "TEMP", "TMP" })
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrWhiteSpace(value))
            {
                problems.Add(name + " ist nicht gesetzt.");
                continue;
            }

            var full = Path.GetFullPath(value);
            // When TEMP and TMP resolve to the same folder, ignoring case, it is probed and
            // reported once.
            if (!checkedPaths.Add(full))
                continue;

            try
            {
                Directory.CreateDirectory(full);
                var probe = Path.Combine(full, "windows-zeitserver-" + Guid.NewGuid().ToString("N") + ".tmp");
                // CreateNew with a random name never touches an existing file; write-through and
                // the disk flush make the check reach the disk.
                using (var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough))
                {
                    stream.WriteByte((byte)'W');
                    stream.Flush(flushToDisk: true);
                }
                File.Delete(probe);
            }
            catch (Exception exception)
            {
                problems.Add($"{name} ist nicht beschreibbar ({full}): {exception.Message}");
            }
        }

        return problems;
    }
}
