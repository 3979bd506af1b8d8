/*
 * Asks an update manifest over HTTP whether a newer version exists and packs the answer into an
 * UpdateCheckResult. UpdatePolicy holds the pure version comparison and grace-day count;
 * CheckAsync applies CompareVersions to the manifest's version and clamps the manifest's grace
 * period. Network errors, timeouts, bad JSON and a manifest without a version come back as a
 * failure result instead of an exception; other exceptions still propagate.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Timeserver.App;

public sealed record UpdateCheckResult(
    bool Success,
    bool UpdateAvailable,
    string LatestVersion,
    string WebsiteUrl,
    int GraceDays,
    string? Error);

/// <summary>Versionsvergleich ohne Dateisystemzugriffe.</summary>
public static class UpdatePolicy
{
    /// <summary>
    /// Example: v1.10.0 against 1.9.2 gives a positive result, because the parts compare
    /// numerically rather than as text.
    /// </summary>
    public static int CompareVersions(string left, string right)
        => ParseVersion(left).CompareTo(ParseVersion(right));

    /// <summary>
    /// Counts whole calendar days only: with 90 grace days and a first sighting 10 days ago, 80
    /// remain; a future firstSeen counts as 0 days, and the result never drops below 0.
    /// </summary>
    public static int RemainingDays(DateTime firstSeen, DateTime today, int graceDays)
        => Math.Max(0, graceDays - Math.Max(0, (today.Date - firstSeen.Date).Days));

    internal static Version ParseVersion(string value)
    {
        var normalized = value.Trim().TrimStart('v', 'V');
        // Version.TryParse needs at least major.minor, so "2" or any junk becomes 0.0 and ranks
        // below every real version.
        return Version.TryParse(normalized, out var version) ? version : new Version(0, 0);
    }
}

public sealed class UpdateService
{
    public const string CurrentVersion = "1.9.2";
    public const string ManifestUrl = "https://updates.example/zensatra-software/WindowsZeitserver/version.json";
    public const string WebsiteUrl = "https://updates.example/zensatra-software/WindowsZeitserver/";

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A timeout surfaces as TaskCanceledException, which the catch filter turns into a
            // failure result.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Windows-Zeitserver", CurrentVersion));
            // The request URL carries this installation's identity.
            // TIMESERVER_UPDATE_MANIFEST_URL points the check at another manifest, such as the local
            // replacement in stubs/.
            var manifestUrl = Environment.GetEnvironmentVariable("TIMESERVER_UPDATE_MANIFEST_URL") is { Length: > 0 } configured ? configured : ManifestUrl;
            using var response = await client.GetAsync(InstallationIdentity.AppendToUpdateUrl(manifestUrl, InstallationIdentity.Get()), cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version))
                throw new InvalidDataException("The update manifest contains no version.");

            // Only an absolute https link from the manifest replaces the built-in website.
            var websiteUrl = Uri.TryCreate(manifest.Url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
                ? uri.AbsoluteUri
                : WebsiteUrl;
            // A missing value gives 90; 0 becomes 1 and 500 becomes 365.
            var graceDays = Math.Clamp(manifest.MandatoryAfterDays ?? 90, 1, 365);
            return new UpdateCheckResult(
                Success: true,
                UpdateAvailable: UpdatePolicy.CompareVersions(manifest.Version, CurrentVersion) > 0,
                LatestVersion: manifest.Version,
                WebsiteUrl: websiteUrl,
                GraceDays: graceDays,
                Error: null);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or
            TaskCanceledException or
            JsonException or
            InvalidDataException)
        {
            // A failure keeps the built-in website and the default of 90 grace days.
            return new UpdateCheckResult(
                Success: false,
                UpdateAvailable: false,
                LatestVersion: "",
                WebsiteUrl: WebsiteUrl,
                GraceDays: 90,
                Error: exception.Message);
        }
    }

    /// <summary>
    /// Version defaults to empty, so a manifest lacking it fails the check above.
    /// </summary>
    private sealed class UpdateManifest
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";

        [JsonPropertyName("url")]
        public string? Url { get; set; }

        [JsonPropertyName("mandatory_after_days")]
        public int? MandatoryAfterDays { get; set; }
    }
}
