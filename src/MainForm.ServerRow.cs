/*
 * Keeps one server's round-trip samples by attempt number, with null for a failed request, and
 * turns them into the grid's display texts. Every change to the row (starting, adding, completing,
 * restoring, clearing or switching language) ends in Refresh. Refresh recomputes the statistics
 * and status, then tells the grid to re-read the row. The usual order is BeginMeasurements, then
 * AddMeasurement once per attempt, then CompleteMeasurements. ToArchive and Restore carry the
 * samples, stratum, server time and Use state between runs, while the chart, report and export
 * methods take array copies of the samples.
 */
using System.ComponentModel;
using Timeserver.Core;

namespace Timeserver.App;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// One table row: a server with its samples, one round-trip time in milliseconds per request
    /// and null for a failed request, and the statistics and texts the grid shows.
    /// </summary>
    private sealed class ServerRow : INotifyPropertyChanged
    {
        private bool _use;
        private int? _stratum;
        private bool _german;
        private readonly string _source;
        private readonly string _compatibility;
        private readonly bool _registry;
        private readonly List<double?> _samples = [];
        /// <summary>
        /// Only matters while no attempts exist, where it chooses between the testing and
        /// not-tested status texts.
        /// </summary>
        private bool _measuring;

        public string ServerTime { get; private set; } = "–";

        /// <summary>
        /// Statistics start empty: zero counts and no minimum, median, mean or maximum.
        /// </summary>
        public LatencySummary Statistics { get; private set; } = new(0, 0, null, null, null, null);

        public ServerRow(string server, string source, bool registry, string compatibility, bool selected, bool german)
        {
            Server = server;
            _source = source;
            _registry = registry;
            _compatibility = compatibility;
            _use = selected;
            _german = german;
            Status = german ? "Noch nicht geprüft" : "Not tested yet";
        }

        public bool Use
        {
            get => _use;
            set
            {
                _use = value;
                // The change is raised even when the value has not changed.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Use"));
            }
        }

        public string Server { get; }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Source => _source;
        public string Registry => YesNo(_registry);
        public string Compatibility => _compatibility;
        public string Status { get; private set; }
        public int Attempts => Statistics.Attempts;
        public int Successful => Statistics.Successful;
        public string Minimum => Milliseconds(Statistics.Minimum);
        public string Median => Milliseconds(Statistics.Median);
        public string Mean => Milliseconds(Statistics.Mean);
        public string Maximum => Milliseconds(Statistics.Maximum);
        public IReadOnlyList<double?> Samples => _samples;

        /// <summary>Google Public NTP smears leap seconds, as LoadServerRows marks it.</summary>
        public bool IsGoogle => Server.EndsWith(".google.com", StringComparison.OrdinalIgnoreCase);

        /// <summary>At least 80 % of the checks answered, rounded up and never fewer than one.</summary>
        public bool IsEligibleFor(int checkCount) => Successful >= Math.Max(1, (int)Math.Ceiling(checkCount * 0.8));

        /// <summary>
        /// Both clear all samples, stratum and server time; the flag only decides which
        /// zero-attempt status Refresh shows.
        /// </summary>
        public void BeginMeasurements() => Reset(measuring: true);
        public void ClearMeasurements() => Reset(measuring: false);

        /// <summary>
        /// Attempt numbers start at 1 and give the sample's place; a row that missed earlier rounds
        /// gets failed samples for them.
        /// </summary>
        public void AddMeasurement(NtpProbeResult result, int attempt)
        {
            while (_samples.Count < attempt) _samples.Add(null);
            // For example, attempt 3 on an empty list first adds three nulls, then sets index 2,
            // so gaps stay recorded as failures.
            _samples[attempt - 1] = result.Success ? result.RoundTripMilliseconds : null;
            if (result.Success)
            {
                // Stratum and server time keep the values from the latest successful answer; a
                // failed request leaves the earlier values in place.
                _stratum = result.Stratum;
                if (result.ServerTime is { } serverTime) ServerTime = serverTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff");
            }
            Refresh();
        }

        public void CompleteMeasurements()
        {
            _measuring = false;
            Refresh();
        }

        public void Restore(ArchivedServerRun archived)
        {
            _samples.Clear();
            _samples.AddRange(archived.Samples);
            _stratum = archived.Stratum;
            ServerTime = archived.ServerTime;
            _measuring = false;
            // Setting Use raises its own change event before Refresh raises the full-row change.
            Use = archived.Use;
            Refresh();
        }

        /// <summary>
        /// The registry flag is archived as a bool, not as the language-dependent Yes/No text.
        /// </summary>
        public ArchivedServerRun ToArchive() => new(Use, Server, Source, _registry, Compatibility, _samples.ToArray(), _stratum, ServerTime);

        public ChartSeries ToChartSeries(Color color) => new(Server, _samples.ToArray(), color);

        /// <summary>
        /// The colour becomes #RRGGBB hex, for example R=255, G=128, B=0 gives "#FF8000".
        /// </summary>
        public ReportServerData ToReportData(Color color) => new(Use, Server, Source, Registry, Compatibility, Status, Attempts, Successful,
            Statistics.Minimum, Statistics.Median, Statistics.Mean, Statistics.Maximum, ServerTime, _samples.ToArray(), $"#{color.R:X2}{color.G:X2}{color.B:X2}");

        /// <summary>The 13 values in ExportService's header order, then one value per request.</summary>
        public string[] Export() => new[] { YesNo(Use), Server, Source, Registry, Compatibility, Status, Attempts.ToString(), Successful.ToString(), Minimum, Median, Mean, Maximum, ServerTime }
            .Concat(_samples.Select(sample => sample?.ToString("0.###") ?? "")).ToArray();

        public void SetLanguage(bool german)
        {
            _german = german;
            // Refresh rebuilds Status in the new language, and the full-row change makes bound
            // cells re-read Registry as well.
            Refresh();
        }

        private void Reset(bool measuring)
        {
            _samples.Clear();
            _stratum = null;
            ServerTime = "–";
            _measuring = measuring;
            Refresh();
        }

        private void Refresh()
        {
            // The statistics are recomputed from the whole sample list on every refresh, not
            // updated incrementally.
            Statistics = LatencySummary.FromSamples(_samples);
            // For example, 3 attempts with 2 successes and stratum 2 give "2 of 3 successful ·
            // Stratum 2"; without a known stratum the suffix is left off.
            Status = Attempts == 0
                ? _measuring ? Text("Wird geprüft …", "Testing …") : Text("Noch nicht geprüft", "Not tested yet")
                : Text($"{Successful} von {Attempts} erfolgreich", $"{Successful} of {Attempts} successful") + (_stratum is { } stratum ? $" · Stratum {stratum}" : "");
            // An empty property name signals that all properties changed, so every bound column is
            // refreshed at once.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        private string YesNo(bool value) => value ? Text("Ja", "Yes") : Text("Nein", "No");
        private string Text(string german, string english) => _german ? german : english;
        /// <summary>
        /// For example, 12.345 shows as "12.3"; a missing statistic shows as a dash.
        /// </summary>
        private static string Milliseconds(double? value) => value?.ToString("0.0") ?? "–";
    }
}
