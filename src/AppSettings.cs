/*
 * Holds the user's settings as one object that round-trips through a JSON file. Load deserializes
 * the file, clamps each numeric field into a fixed range, replaces an undefined monitor interval
 * mode and cleans the custom server list; on any failure it falls back to a default instance. Save
 * writes the current values back as indented JSON. Text and German choose between German and
 * English strings based on the selected language.
 */
using System.Globalization;
using System.Text.Json;
using System.Linq;
using Timeserver.Core;

namespace Timeserver.App;

internal sealed class AppSettings
{
    /// <summary>
    /// Defaults to German only when the current UI culture's two-letter language code is "de" in
    /// any casing; every other culture gets English.
    /// </summary>
    public UiLanguage Language { get; set; } =
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("de", StringComparison.OrdinalIgnoreCase) ? UiLanguage.German : UiLanguage.English;

    public int CheckCount { get; set; } = 15;
    public int TestPeriodSeconds { get; set; } = 600;
    public int MaxServerCount { get; set; } = 35;
    public int MonitorIntervalSeconds { get; set; } = 307;
    public MonitorIntervalMode MonitorIntervalMode { get; set; }
    public int MonitorMaxChecks { get; set; } = 100_000;
    public string UpdateLastCheckDate { get; set; } = "";
    public string UpdateAvailableVersion { get; set; } = "";
    public string UpdateFirstSeenDate { get; set; } = "";
    public List<string> CustomServers { get; set; } = [];
    public bool German => Language == UiLanguage.German;
    public string Text(string german, string english) => German ? german : english;

    public static string SettingsDirectory => StorageLayout.DataDirectory;
    public static string SettingsPath => Path.Combine(SettingsDirectory, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var result = JsonSerializer.Deserialize<AppSettings>(
                    File.ReadAllText(SettingsPath));
                if (result is not null)
                {
                    // Clamping happens only on load, not in Save, so an out-of-range value set in
                    // memory is written as it is and corrected on the next load; for example, a
                    // stored CheckCount of 0 loads as 1.
                    result.CheckCount = Math.Clamp(result.CheckCount, 1, 100_000);
                    result.TestPeriodSeconds = Math.Clamp(result.TestPeriodSeconds, 1, 604_800);
                    result.MaxServerCount = Math.Clamp(result.MaxServerCount, 1, 500);
                    result.MonitorIntervalSeconds = Math.Clamp(result.MonitorIntervalSeconds, 1, 604_800);
                    if (!Enum.IsDefined(result.MonitorIntervalMode))
                        result.MonitorIntervalMode = MonitorIntervalMode.Fixed;
                    result.MonitorMaxChecks = Math.Clamp(result.MonitorMaxChecks, 1, 1_000_000);
                    // A missing list becomes empty, blank entries are dropped, and
                    // case-insensitive duplicates keep their first spelling, so ["Pool", "pool", "
                    // "] loads as ["Pool"].
                    result.CustomServers = (result.CustomServers ?? [])
                        .Where(host => !string.IsNullOrWhiteSpace(host)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    return result;
                }
            }
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(SettingsDirectory);
        File.WriteAllText(SettingsPath,
            JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
