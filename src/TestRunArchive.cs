/*
 * Two immutable records describe an archived run: run-level settings and times, plus per-server
 * entries each holding a list of nullable sample values.
 */
namespace Timeserver.App;

/// <summary>Vollständiger Prüflauf für Vergleich und Berichte.</summary>
public sealed record TestRunArchive(
    string Schema,
    string Id,
    DateTime StartedAt,
    DateTime CompletedAt,
    bool Cancelled,
    bool Continuous,
    int CheckCount,
    int PeriodSeconds,
    string Region,
    IReadOnlyList<ArchivedServerRun> Servers);

public sealed record ArchivedServerRun(
    bool Use,
    string Server,
    string Source,
    bool IsRegistry,
    string Compatibility,
    IReadOnlyList<double?> Samples,
    int? Stratum,
    string ServerTime);
