namespace Timeserver.Core;

/// <summary>
/// A server the table offers: configured in Windows, suggested for the region or added by hand.
/// LeapSmear marks servers that spread leap seconds and must not be mixed with standard NTP.
/// </summary>
public sealed record TimeServerDefinition(
    string Host,
    string Source,
    bool IsConfigured,
    bool DefaultSelected,
    string Compatibility,
    bool LeapSmear);
