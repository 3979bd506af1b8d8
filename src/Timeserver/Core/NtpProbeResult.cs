namespace Timeserver.Core;

/// <summary>
/// One SNTP request. A failed request carries only a short message; a successful one the round
/// trip in milliseconds, the server's transmit time in UTC and its stratum.
/// </summary>
public sealed record NtpProbeResult(
    string Server,
    bool Success,
    string Message,
    double? RoundTripMilliseconds = null,
    DateTime? ServerTime = null,
    int? Stratum = null);
