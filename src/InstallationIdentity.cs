using Microsoft.Win32;

namespace Timeserver.App;

/// <summary>
/// A random UUID version 4 made once per installation, kept in installation-id.txt in the
/// identity folder with a mirror under HKCU, and sent with the update check.
/// </summary>
public static class InstallationIdentity
{
    private const string RegistryPath = @"Software\ZensatraSoftware\WindowsZeitserver";
    private const string RegistryValue = "InstallationId";

    public static string IdentityPath => Path.Combine(StorageLayout.IdentityDirectory, "installation-id.txt");

    /// <summary>
    /// The file wins, then the registry mirror; only when neither holds a UUID is a new one made.
    /// Whichever copy is missing is written again.
    /// </summary>
    public static string Get()
    {
        var (fromFile, fromRegistry) = (ReadFile(), ReadRegistry());
        var id = fromFile ?? fromRegistry ?? Guid.NewGuid().ToString("D");
        if (fromFile != id)
        {
            Directory.CreateDirectory(StorageLayout.IdentityDirectory);
            File.WriteAllText(IdentityPath, id);
        }
        if (fromRegistry != id)
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            key?.SetValue(RegistryValue, id, RegistryValueKind.String);
        }
        return id;
    }

    public static string AppendToUpdateUrl(string url, string installationId)
        => url + (url.Contains('?') ? "&" : "?") + "installation_id=" + Uri.EscapeDataString(installationId);

    private static string? ReadFile()
        => File.Exists(IdentityPath) && Guid.TryParse(File.ReadAllText(IdentityPath).Trim(), out var id) ? id.ToString("D") : null;

    private static string? ReadRegistry()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
        return Guid.TryParse(key?.GetValue(RegistryValue) as string, out var id) ? id.ToString("D") : null;
    }
}
