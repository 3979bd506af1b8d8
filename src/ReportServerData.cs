/*
 * Holds one server's report row: use flag, identity and status texts, check counts, nullable
 * timing statistics, per-request samples and a color.
 */
namespace Timeserver.App;

public sealed record ReportServerData(
    bool Use,
    string Server,
    string Source,
    string Registry,
    string Compatibility,
    string Status,
    int Attempts,
    int Successful,
    double? Minimum,
    double? Median,
    double? Mean,
    double? Maximum,
    string ServerTime,
    IReadOnlyList<double?> Samples,
    string Color);
