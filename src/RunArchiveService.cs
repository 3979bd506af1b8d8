/*
 * Stores test runs as indented UTF-8 JSON without a byte order mark in a Runs folder under the
 * data directory. Save, Export and Load all pass a run through Validate, which checks the schema
 * string, a non-empty server list, and a name and sample list for each server. Saved files are
 * named from the completion time and run Id. List loads every JSON file in the folder except the
 * active monitor file and returns them newest completion first. The active monitor state is
 * written through a temporary file and deleted by FinishActiveMonitor.
 */
using System.Text;
using System.Text.Json;

namespace Timeserver.App;

/// <summary>Persistiert vollständige Prüfläufe als portables JSON.</summary>
public static class RunArchiveService
{
    /// <summary>
    /// Runs must carry exactly this string, compared ordinally, or Validate rejects them on load,
    /// save and export.
    /// </summary>
    public const string Schema = "zensatra.windows-timeserver.test-run.v1";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string RunsDirectory => Path.Combine(StorageLayout.DataDirectory, "Runs");
    public static string ActiveMonitorPath => Path.Combine(RunsDirectory, "active-monitor.json");

    public static TestRunSummary Save(TestRunArchive run)
    {
        Directory.CreateDirectory(RunsDirectory);
        TestRunArchive validated = Validate(run);
        // Millisecond precision plus the Id keeps names distinct when two runs finish within the
        // same second.
        string path = Path.Combine(RunsDirectory, $"run-{validated.CompletedAt:yyyyMMdd-HHmmss-fff}-{validated.Id}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(validated, JsonOptions), new UTF8Encoding(false));
        return new TestRunSummary(path, validated);
    }

    public static IReadOnlyList<TestRunSummary> List()
    {
        // A missing folder yields an empty list instead of an exception.
        if (!Directory.Exists(RunsDirectory)) return Array.Empty<TestRunSummary>();
        var items = new List<TestRunSummary>();
        // The active monitor state shares the folder but is no completed run, so it is not listed.
        foreach (string path in Directory.EnumerateFiles(RunsDirectory, "*.json").Where(path => !string.Equals(path, ActiveMonitorPath, StringComparison.OrdinalIgnoreCase)).OrderByDescending(File.GetLastWriteTimeUtc))
        {
            // Any file that cannot be read, parsed or validated is left out of the list without an
            // error.
            try { items.Add(new TestRunSummary(path, Load(path))); }
            catch { }
        }

        // The result is ordered by CompletedAt, so the earlier sort by write time only decides the
        // loading order.
        return items.OrderByDescending(item => item.Run.CompletedAt).ToArray();
    }

    /// <summary>
    /// A file holding the JSON literal null deserializes to null and is turned into an
    /// InvalidDataException.
    /// </summary>
    public static TestRunArchive Load(string path)
        => Validate(JsonSerializer.Deserialize<TestRunArchive>(File.ReadAllText(path)) ?? throw new InvalidDataException("Die Laufdatei enthält keine Daten."));

    /// <summary>
    /// The imported copy gets a fresh Id and the current time as CompletedAt, so it is saved as a
    /// new file and appears first in List.
    /// </summary>
    public static TestRunSummary Import(string sourcePath) => Save(Load(sourcePath) with { Id = Guid.NewGuid().ToString("N"), CompletedAt = DateTime.Now });
    public static void Export(TestRunArchive run, string path) => File.WriteAllText(path, JsonSerializer.Serialize(Validate(run), JsonOptions), new UTF8Encoding(false));

    /// <summary>Speichert den aktuellen Monitorzustand über eine temporäre Datei, die anschließend an ihren Platz verschoben wird.</summary>
    public static void SaveActiveMonitor(TestRunArchive run)
    {
        Directory.CreateDirectory(RunsDirectory);
        string tmp = ActiveMonitorPath + ".new";
        Export(run, tmp);
        // Overwrite is needed because the previous save left the target file in place; it is
        // replaced only after the new content is fully written.
        File.Move(tmp, ActiveMonitorPath, true);
    }

    public static void FinishActiveMonitor()
    {
        if (File.Exists(ActiveMonitorPath)) File.Delete(ActiveMonitorPath);
    }

    private static TestRunArchive Validate(TestRunArchive run)
    {
        // Validate returns the same instance unchanged and throws at the first failed check.
        if (!string.Equals(run.Schema, Schema, StringComparison.Ordinal)) throw new InvalidDataException("Unbekanntes Prüflauf-Format.");
        if (run.Servers is null || run.Servers.Count == 0) throw new InvalidDataException("Der Prüflauf enthält keine Zeitserver.");
        if (run.Servers.Any(server => string.IsNullOrWhiteSpace(server.Server) || server.Samples is null)) throw new InvalidDataException("Der Prüflauf enthält ungültige Serverdaten.");
        return run;
    }
}
