namespace Timeserver.Core;

/// <summary>Public NTP servers suggested for a region.</summary>
public static class RegionalServerCatalog
{
    public const string StandardNtp = "Standard-NTP";
    public const string LeapSmear = "Leap Smear – nur allein verwenden";

    /// <summary>
    /// Windows, national time institutes (PTB for Germany, NIST for the USA), Cloudflare, the NTP
    /// pool's zone for the region and the global pool are preselected; Google Public NTP uses leap
    /// smear and is only listed.
    /// </summary>
    public static IReadOnlyList<TimeServerDefinition> GetSuggestions(WindowsRegion region)
    {
        var code = region.CountryCode.ToLowerInvariant();
        var hosts = new List<(string Host, string Source)> { ("time.windows.com", "Microsoft Windows") };
        if (code == "de")
            hosts.AddRange(new[] { "ptbtime1.ptb.de", "ptbtime2.ptb.de", "ptbtime3.ptb.de", "ptbtime4.ptb.de" }.Select(host => (host, "PTB Braunschweig")));
        if (code == "us")
            hosts.AddRange(new[] { "time.nist.gov", "time-a-g.nist.gov", "time-b-g.nist.gov", "time-a-wwv.nist.gov" }.Select(host => (host, "NIST")));
        hosts.Add(("time.cloudflare.com", "Cloudflare"));
        // The invariant region ("IV", no regional settings) has no pool zone of its own.
        if (code != "iv")
            hosts.AddRange(Enumerable.Range(0, 4).Select(index => ($"{index}.{code}.pool.ntp.org", $"NTP Pool {region.CountryName}")));
        hosts.AddRange(Enumerable.Range(0, 4).Select(index => ($"{index}.pool.ntp.org", "NTP Pool global")));
        var suggestions = hosts.Select(item => new TimeServerDefinition(item.Host, item.Source, false, true, StandardNtp, false)).ToList();
        suggestions.AddRange(new[] { "time.google.com", "time1.google.com", "time2.google.com", "time3.google.com", "time4.google.com" }
            .Select(host => new TimeServerDefinition(host, "Google Public NTP", false, false, LeapSmear, true)));
        return suggestions;
    }
}
