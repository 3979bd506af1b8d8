namespace Timeserver.Core;

public static class HostNormalizer
{
    /// <summary>
    /// Each text is one host, optionally followed by W32Time flags as in "pool.ntp.org,0x9". Host
    /// names and IP addresses are returned trimmed, in their first spelling and without
    /// case-insensitive duplicates; anything else is dropped.
    /// </summary>
    public static IReadOnlyList<string> ExtractHosts(IEnumerable<string> texts)
        => texts.Select(text => (text ?? "").Split(',')[0].Trim())
            .Where(host => Uri.CheckHostName(host) is UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
}
