using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;
using Timeserver.App;
using Xunit;

namespace Timeserver.Core.Tests;

public sealed class CoreServiceTests
{
    internal const string ServersPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\DateTime\Servers";
    internal const string ParametersPath = @"SYSTEM\CurrentControlSet\Services\W32Time\Parameters";

    [Fact]
    public async Task NtpProbeMeasuresLocalServerAndOnlyCallerCancellationThrows()
    {
        var (client, timeout) = (new NtpClient(), TimeSpan.FromSeconds(3));
        var probe = await client.ProbeAsync("127.0.0.1", timeout, default);
        Assert.True(probe.Success, probe.Message);
        Assert.InRange(probe.RoundTripMilliseconds!.Value, 0, 999);
        Assert.InRange(probe.Stratum!.Value, 1, 15);
        // The server's transmit time has to lie within one minute of the local clock.
        Assert.InRange((probe.ServerTime!.Value - DateTime.UtcNow).Duration(), TimeSpan.Zero, TimeSpan.FromMinutes(1));

        // The .invalid top-level domain never resolves, so this covers the unknown-host result.
        Assert.False((await client.ProbeAsync("no-such-host.invalid", timeout, default)).Success);
        // A silent socket: the probe's own deadline gives a failed result, no exception.
        using (new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 123)))
            Assert.False((await client.ProbeAsync("127.0.0.2", TimeSpan.FromMilliseconds(300), default)).Success);
        // An already cancelled caller token is excluded by the timeout catch filter and so must
        // escape as an exception.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.ProbeAsync("127.0.0.1", timeout, new CancellationToken(true)));
    }

    [Fact]
    public void NextSecondsStaysInRangeForEveryMode()
    {
        // Tests divisors 2 to number - 1, which is slow but exact for values up to 400.
        static bool IsPrime(int number) => Enumerable.Range(2, number - 2).All(divisor => number % divisor != 0);
        foreach (var mode in (MonitorIntervalMode[])Enum.GetValues(typeof(MonitorIntervalMode)))
        {
            // Draws 500 delays for every mode with base 100 and last delay 211.
            var values = Enumerable.Range(0, 500).Select(_ => MonitorIntervalMath.NextSeconds(mode, 100, 211)).ToArray();
            // The ten percent mode gives 100 * 0.9 = 90 to 110. The default arm covers Prime and
            // the 200 to 400 seconds mode.
            var (minimum, maximum) = mode switch
            {
                MonitorIntervalMode.Fixed => (100, 100),
                MonitorIntervalMode.RandomTenPercent => (90, 110),
                MonitorIntervalMode.RandomTwentyFivePercent => (75, 125),
                _ => (200, 400)
            };
            Assert.All(values, value => Assert.InRange(value, minimum, maximum));
            // 211 is prime and in range, but it was passed as the last delay and must not come
            // back.
            if (mode == MonitorIntervalMode.Prime) Assert.All(values, value => Assert.True(IsPrime(value) && value != 211, $"{value}"));
            // Every mode but Fixed varies, and a base of 0 still waits at least a second.
            Assert.Equal(mode != MonitorIntervalMode.Fixed, values.Distinct().Count() > 1);
            // With base 0, Fixed and both varying modes fall to their floor of 1, while the others
            // stay at 200 or above.
            Assert.InRange(Enumerable.Range(0, 50).Min(_ => MonitorIntervalMath.NextSeconds(mode, 0, 0)), 1, 400);
        }
    }

    [Fact]
    public void ExtractHostsKeepsValidHostsOnceInFirstSpelling()
    {
        var hosts = HostNormalizer.ExtractHosts([" time.windows.com,0x9", "pool.ntp.org,0xa", "192.168.1.10", "2001:db8::1",
            "  ", "not a host", "http://x", "", null!, "POOL.NTP.ORG", "Time.Windows.com,0x8"]);
        // The flags and the leading space are stripped. POOL.NTP.ORG and Time.Windows.com drop out
        // as case-insensitive repeats, and blanks, free text, the URL and null drop out as
        // invalid.
        Assert.Equal(["time.windows.com", "pool.ntp.org", "192.168.1.10", "2001:db8::1"], hosts);
    }

    [Fact]
    public async Task ApplyWritesNumberedListDefaultAndNtpServer()
    {
        using (EmptyTimeConfiguration())
        {
            var configuration = new WindowsTimeConfiguration();
            // b.example is preferred, so the expected entries below make it the default and put it
            // first in NtpServer with flag 0x9, the others with 0xa.
            var result = await configuration.ApplyAsync(["a.example", "b.example"], "b.example", german: false);
            Assert.True(result.Success, result.Details);
            Assert.Equal(["a.example:True", "b.example:True"], configuration.ReadConfiguredServers().Select(server => $"{server.Host}:{server.IsConfigured}"));
            var entries = configuration.ReadRegistryEntries();
            Assert.All(entries, entry => Assert.StartsWith(@"HKEY_LOCAL_MACHINE\", entry.KeyPath));
            Assert.Equal(["(Standard)=2", "1=a.example", "2=b.example", "NtpServer=b.example,0x9 a.example,0xa"], entries.Select(Text));

            // Existing numbers stay and a listed host is not added again.
            SetValues(ServersPath, ("1", "old.example", RegistryValueKind.String), ("3", "a.example", RegistryValueKind.String));
            Assert.True((await configuration.ApplyAsync(["a.example", "new.example"], "new.example", german: false)).Success);
            // Numbers 1 and 3 are kept, a.example is not added twice, and new.example takes 4, one
            // past the highest number, although 2 is free. The default points at it.
            Assert.Equal(["(Standard)=4", "1=old.example", "3=a.example", "4=new.example"],
                configuration.ReadRegistryEntries().Where(entry => entry.KeyPath.EndsWith(ServersPath)).Select(Text));
        }

        static string Text(RegistryEntry entry) => $"{entry.Name}={entry.Value}";
    }

    [Fact]
    public void SuggestionsFollowRegionAndMarkLeapSmear()
    {
        var german = RegionalServerCatalog.GetSuggestions(new WindowsRegion("DE", "Germany"));
        // Assert.Subset checks that these four hosts all appear among the German suggestions.
        Assert.Subset(german.Select(server => server.Host).ToHashSet(), new HashSet<string> { "ptbtime1.ptb.de", "0.de.pool.ntp.org", "0.pool.ntp.org", "time.google.com" });
        // Google (leap smear) is listed but not preselected; every standard server is preselected.
        Assert.All(german, server => Assert.Equal(server.Host.EndsWith("google.com") ? (true, false) : (false, true), (server.LeapSmear, server.DefaultSelected)));

        var american = RegionalServerCatalog.GetSuggestions(new WindowsRegion("US", "United States")).Select(server => server.Host);
        Assert.Contains("time.nist.gov", american);
        // PTB servers are only added for Germany.
        Assert.DoesNotContain(american, host => host.Contains("ptb"));
    }

    [Fact]
    public void HtmlReportEscapesMarkupAndSvgBreaksLinesAtFailures()
    {
        // Three rows: a name with markup and a failure between samples, a clean row, and a row
        // that only failed.
        ReportServerData[] rows = [Row("<b>x</b>", 10, null, 20, 30), Row("time.example", 5, 6), Row("silent.example", null, null)];
        var html = HtmlReportService.Build(rows, "Subtitle & more", german: true);
        Assert.All(new[] { "&lt;b&gt;x&lt;/b&gt;", "Subtitle &amp; more", "time.example", "silent.example" }, text => Assert.Contains(text, html));
        Assert.DoesNotContain("<b>", html);
        // The page is decoded first because HtmlEncode may write umlauts as numeric entities.
        Assert.All(new[] { "Nutzen", "Zeitserver", "Herkunft", "Registry", "Kompatibilität", "Prüfstatus", "Prüfungen", "Antworten", "Minimum", "Median", "Mittelwert", "Maximum", "Serverzeit (lokal)" },
            header => Assert.Contains($"<th>{header}</th>", WebUtility.HtmlDecode(html)));

        // Parsing as XML also proves the SVG is well-formed, including the encoded server names.
        var svg = XDocument.Parse(HtmlReportService.BuildCombinedSvg(rows, german: false));
        var paths = svg.Descendants(XName.Get("path", "http://www.w3.org/2000/svg")).Select(path => (string)path.Attribute("d")!).ToArray();
        // No path for the row without samples; the null sample starts a second segment.
        Assert.Equal(2, paths.Length);
        Assert.Matches(@"^M[\d. ]+ M[\d. ]+ L[\d. ]+$", paths[0]);
        Assert.Matches(@"^M[\d. ]+ L[\d. ]+$", paths[1]);
    }

    [Fact]
    public async Task UpdateCheckReadsManifestAndSendsInstallationId()
    {
        var body = "";
        string? installationId = null;
        // The served reply is read from body through the lambda, so Check changes the manifest by
        // setting body before each CheckAsync.
        using var server = WindowHarness.ServeManifest(() => body, id => installationId = id);
        Task<UpdateCheckResult> Check(string json) { body = json; return new UpdateService().CheckAsync(); }

        var newer = await Check("""{"version":"2.0.0","mandatory_after_days":30}""");
        Assert.True(newer is { Success: true, UpdateAvailable: true, GraceDays: 30 }, newer.ToString());
        Assert.True(Guid.TryParse(installationId, out _), installationId);
        var same = await Check("""{"version":"1.9.2"}""");
        Assert.True(same is { Success: true, UpdateAvailable: false }, same.ToString());
        // Truncated JSON has to give a failed result with error text, not an exception.
        var broken = await Check("""{"version": """);
        Assert.True(broken is { Success: false, Error.Length: > 0 }, broken.ToString());
    }

    [Fact]
    public void InstallationIdIsStableAndRestoredFromRegistryMirror()
    {
        var path = InstallationIdentity.IdentityPath;
        var original = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            var id = InstallationIdentity.Get();
            // A lowercase version 4 UUID in D format: the third group starts with 4 and the fourth
            // with 8, 9, a or b.
            Assert.Matches("^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$", id);
            Assert.Equal(id, InstallationIdentity.Get());
            // With the file gone, Get takes the id from the registry mirror and writes the file
            // again.
            File.Delete(path);
            Assert.Equal(id, InstallationIdentity.Get());
            Assert.Equal(id, File.ReadAllText(path));
        }
        finally
        {
            if (original is not null) File.WriteAllText(path, original);
        }
    }

    [Fact]
    public void LatencySummaryIgnoresFailuresAndTakesMiddleValues()
    {
        // Sorted values 10, 20, 30: odd count, so the median is 20 and the mean is 60 / 3 = 20.
        // The null counts as an attempt only.
        Assert.Equal(new LatencySummary(4, 3, 10, 20, 20, 30), LatencySummary.FromSamples([30, null, 10, 20]));
        Assert.Equal(new LatencySummary(4, 4, 10, 25, 25, 40), LatencySummary.FromSamples([40, 10, 30, 20]));
        Assert.Equal(new LatencySummary(2, 0, null, null, null, null), LatencySummary.FromSamples([null, null]));
    }

    /// <summary>
    /// Statistics are left null and only the name, samples and colour matter to the report test.
    /// </summary>
    private static ReportServerData Row(string server, params double?[] samples)
        => new(true, server, server, "-", "-", "OK", samples.Length, 0, null, null, null, null, "-", samples, "#336699");

    /// <summary>Empties both keys of the Windows time configuration until disposed, then puts their values back.</summary>
    internal static IDisposable EmptyTimeConfiguration()
    {
        // Snapshots are taken before the keys are emptied, so restoring brings back the original
        // values.
        Action restoreServers = Snapshot(ServersPath), restoreParameters = Snapshot(ParametersPath);
        SetValues(ServersPath);
        SetValues(ParametersPath);
        return new WindowHarness.Disposable(() => { restoreServers(); restoreParameters(); });
    }

    /// <summary>Replaces all values of the HKLM key, which is created if missing.</summary>
    private static void SetValues(string path, params (string Name, object Value, RegistryValueKind Kind)[] values)
    {
        using var key = Registry.LocalMachine.CreateSubKey(path);
        // Existing values are deleted first, so the key ends up holding exactly the given values.
        foreach (var name in key.GetValueNames()) key.DeleteValue(name);
        foreach (var value in values) key.SetValue(value.Name, value.Value, value.Kind);
    }

    /// <summary>Returns an action that restores the key's values and deletes keys that did not exist.</summary>
    private static Action Snapshot(string path)
    {
        var parts = path.Split('\\');
        // Lists every prefix of the path that does not exist yet, longest first, so children are
        // deleted before their parents.
        var missing = Enumerable.Range(1, parts.Length).Reverse().Select(count => string.Join(@"\", parts.Take(count)))
            .Where(prefix => { using var key = Registry.LocalMachine.OpenSubKey(prefix); return key is null; }).ToArray();
        using var key = Registry.LocalMachine.OpenSubKey(path);
        // DoNotExpandEnvironmentNames keeps expandable strings as stored, and the kind is saved so
        // restoring writes the same type.
        var saved = key?.GetValueNames().Select(name => (name, key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)!, key.GetValueKind(name))).ToArray();
        return () =>
        {
            // A key that was missing has no saved values, so it is recreated empty here and then
            // removed by the loop.
            SetValues(path, saved ?? []);
            foreach (var prefix in missing)
            {
                using (var created = Registry.LocalMachine.OpenSubKey(prefix))
                    if (created is not { SubKeyCount: 0, ValueCount: 0 }) continue;
                Registry.LocalMachine.DeleteSubKey(prefix, false);
            }
        };
    }
}
