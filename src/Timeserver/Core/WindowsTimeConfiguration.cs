/*
 * Reads the configured time servers from the local machine registry, lists the raw values of both
 * keys for display, and writes a new selection. ApplyAsync appends hosts that are not yet listed
 * under the next free number, points the Servers key's default value at the preferred host's
 * number, rewrites NtpServer and reads the default back. The result carries a summary and details
 * in German or English. Reading and writing both go through ReadNumberedServers, so both see only
 * integer-named values with non-blank hosts, in numeric order.
 */
using System.Security.Principal;
using Microsoft.Win32;

namespace Timeserver.Core;

/// <summary>One registry value as the entries dialog lists it.</summary>
public sealed record RegistryEntry(string KeyPath, string Name, string Value);

/// <summary>
/// Success is false both when a write throws and when the default value read back differs from the
/// number just written.
/// </summary>
public sealed record TimeConfigurationResult(bool Success, string Summary, string Details);

/// <summary>
/// Reads and writes the Windows time servers: the numbered list behind the date and time control
/// panel, whose default value names the selected number, and W32Time's NtpServer value.
/// </summary>
public sealed class WindowsTimeConfiguration
{
    private const string ServersPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\DateTime\Servers";
    private const string ParametersPath = @"SYSTEM\CurrentControlSet\Services\W32Time\Parameters";

    /// <summary>
    /// Checks the current process identity for the built-in Administrators role.
    /// </summary>
    public static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// The numbered list first, then NtpServer's entries; the host check drops flags such as
    /// ",0x9" and invalid text. Missing keys give no servers.
    /// </summary>
    public IReadOnlyList<TimeServerDefinition> ReadConfiguredServers()
    {
        // Hosts from the numbered list come first and NtpServer entries after them, so that order
        // reaches HostNormalizer.ExtractHosts.
        var listed = ReadNumberedServers().Select(server => server.Host);
        using var parameters = Registry.LocalMachine.OpenSubKey(ParametersPath);
        // NtpServer holds space-separated entries; empty pieces are dropped, and a missing key or
        // value gives an empty array.
        var ntpServer = (parameters?.GetValue("NtpServer") as string ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        return HostNormalizer.ExtractHosts(listed.Concat(ntpServer))
            .Select(host => new TimeServerDefinition(host, "Windows-Registry", true, true, RegionalServerCatalog.StandardNtp, false))
            .ToArray();
    }

    public IReadOnlyList<RegistryEntry> ReadRegistryEntries()
    {
        var entries = new List<RegistryEntry>();
        foreach (var path in new[] { ServersPath, ParametersPath })
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            if (key is null) continue;
            // Within each key, names are sorted case-insensitively, and Servers entries come
            // before Parameters entries. The unnamed default value is shown as "(Standard)".
            entries.AddRange(key.GetValueNames().OrderBy(name => name, StringComparer.OrdinalIgnoreCase).Select(name =>
                new RegistryEntry(@"HKEY_LOCAL_MACHINE\" + path, name.Length == 0 ? "(Standard)" : name, Convert.ToString(key.GetValue(name)) ?? "")));
        }
        return entries;
    }

    /// <summary>
    /// Adds the servers to the numbered list (existing numbers stay), makes the preferred one the
    /// default, writes NtpServer with the preferred server first and the others as fallback, and
    /// reads the default back to confirm it.
    /// </summary>
    public Task<TimeConfigurationResult> ApplyAsync(string[] addresses, string preferred, bool german) => Task.Run(() =>
    {
        string Text(string germanText, string englishText) => german ? germanText : englishText;
        try
        {
            using var servers = Registry.LocalMachine.CreateSubKey(ServersPath);
            var numbered = ReadNumberedServers();
            // The next number follows the highest existing one and existing numbers are never
            // reused or renumbered; for example, numbers 1, 2 and 5 give 6, and an empty list
            // gives 1.
            var next = numbered.Select(server => server.Number).DefaultIfEmpty(0).Max() + 1;
            // Addresses already in the list are skipped, compared case-insensitively. Each new one
            // is added to numbered as well, so the preferred lookup below can find it.
            foreach (var address in addresses.Where(address => !numbered.Any(server => string.Equals(server.Host, address, StringComparison.OrdinalIgnoreCase))))
            {
                servers.SetValue(next.ToString(), address, RegistryValueKind.String);
                numbered.Add((next++, address));
            }
            // First throws InvalidOperationException when preferred is neither already listed nor
            // among the addresses; the catch below turns that into a failed result.
            var preferredNumber = numbered.First(server => string.Equals(server.Host, preferred, StringComparison.OrdinalIgnoreCase)).Number.ToString();
            servers.SetValue("", preferredNumber, RegistryValueKind.String);

            // The preferred host always leads. For example, addresses {a, b} with preferred b give
            // "b,0x9 a,0xa".
            var ntpServer = string.Join(" ", new[] { preferred + ",0x9" }.Concat(addresses
                .Where(address => !string.Equals(address, preferred, StringComparison.OrdinalIgnoreCase))
                .Select(address => address + ",0xa")));
            using (var parameters = Registry.LocalMachine.CreateSubKey(ParametersPath))
                parameters.SetValue("NtpServer", ntpServer, RegistryValueKind.String);

            // A new handle reads the default value back after the writes.
            using var check = Registry.LocalMachine.OpenSubKey(ServersPath);
            var written = check?.GetValue("") as string;
            var list = string.Join(", ", numbered.Select(server => $"{server.Number} = {server.Host}"));
            var details = Text($"Serverliste: {list}\nNtpServer: {ntpServer}", $"Server list: {list}\nNtpServer: {ntpServer}");
            // The comparison is an exact string match against the number written above.
            return written == preferredNumber
                ? new TimeConfigurationResult(true, Text($"{addresses.Length} Zeitserver übernommen; Standard ist {preferred} (Nummer {preferredNumber}).", $"{addresses.Length} time servers applied; the default is {preferred} (number {preferredNumber})."), details)
                : new TimeConfigurationResult(false, Text($"Der Standardwert wurde nicht bestätigt (gelesen: {written ?? "–"}).", $"The default value was not confirmed (read: {written ?? "–"})."), details);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException or InvalidOperationException)
        {
            return new TimeConfigurationResult(false, Text("Die Windows-Zeitkonfiguration konnte nicht geschrieben werden.", "The Windows time configuration could not be written."), exception.Message);
        }
    });

    /// <summary>
    /// Value names that are not integers, including the unnamed default value, fail int.TryParse
    /// and are dropped. Hosts are trimmed after the blank check.
    /// </summary>
    private static List<(int Number, string Host)> ReadNumberedServers()
    {
        using var key = Registry.LocalMachine.OpenSubKey(ServersPath);
        if (key is null) return [];
        return key.GetValueNames()
            .Select(name => (Ok: int.TryParse(name, out var number), Number: number, Host: key.GetValue(name) as string ?? ""))
            .Where(item => item.Ok && !string.IsNullOrWhiteSpace(item.Host))
            .OrderBy(item => item.Number)
            .Select(item => (item.Number, item.Host.Trim()))
            .ToList();
    }
}
