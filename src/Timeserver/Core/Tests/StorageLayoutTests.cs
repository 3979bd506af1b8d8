/*
 * xUnit tests for StorageLayout: two check the folder priority of SelectDefaultDirectory with
 * absolute paths built on the temp folder's root, and two run MigrateLegacyData and
 * BackupDirectoryVerified against real folders under a unique temp root that is deleted
 * afterwards. The helpers write files together with their folders and give a tree uniform
 * whole-second times, so the exact timestamp comparisons inside the copy checks can pass.
 */
using System.Runtime.Versioning;
using Timeserver.App;
using Xunit;

namespace Timeserver.Core.Tests;

public sealed class StorageLayoutTests
{
    /// <summary>
    /// Without the developer folder, a configured path beats the Documents fallback and comes back
    /// unchanged because it is already absolute.
    /// </summary>
    [Fact]
    [SupportedOSPlatform("windows")]
    public void ConfiguredDirectoryHasPriorityForInstalledProductionBuild()
    {
        var selected = StorageLayout.SelectDefaultDirectory(
            configured: Rooted("R", "WindowsZeitserver"),
            developerProjectExists: false,
            developerProject: Rooted("codex", "timeserver"),
            documentsDirectory: Rooted("Users", "Test", "Documents"));

        Assert.Equal(Rooted("R", "WindowsZeitserver"), selected);
    }

    /// <summary>
    /// With the developer folder present, the configured path is ignored.
    /// </summary>
    [Fact]
    [SupportedOSPlatform("windows")]
    public void DeveloperDirectoryHasPriorityOverConfiguredPath()
    {
        var selected = StorageLayout.SelectDefaultDirectory(
            configured: Rooted("R", "WindowsZeitserver"),
            developerProjectExists: true,
            developerProject: Rooted("codex", "timeserver"),
            documentsDirectory: Rooted("Users", "Test", "Documents"));

        Assert.Equal(Rooted("codex", "timeserver", "work", "WindowsZeitserver"), selected);
    }

    [Fact]
    [SupportedOSPlatform("windows")]
    public void LegacyDataIsVerifiedBackupCopiedAndRemovedWhileIdentityIsKept()
    {
        // A fresh GUID folder per run keeps repeated runs apart; the finally block removes it even
        // when an assertion fails.
        var root = Path.Combine(Path.GetTempPath(), "windows-zeitserver-layout-tests", Guid.NewGuid().ToString("N"));
        var identity = Path.Combine(root, "identity");
        var data = Path.Combine(root, "data");
        var backup = Path.Combine(root, "backup");

        try
        {
            // The root-level installation-id.txt must survive while the three subfolders, nested
            // up to three levels deep, are moved.
            WriteFile(Path.Combine(identity, "installation-id.txt"), "local-only");
            WriteFile(Path.Combine(identity, "Protocol", "201.txt"), "first protocol line");
            WriteFile(Path.Combine(identity, "Config", "Settings.xml"), "settings");
            WriteFile(Path.Combine(identity, "Outputs", "201", "Daten", "tageswerte.csv"), "daily");

            // Called after all files are written, since each write changes its folder's last-write
            // time again.
            SetWholeSecondTimes(identity);
            StorageLayout.MigrateLegacyData(identity, data, backup);

            Assert.True(File.Exists(Path.Combine(identity, "installation-id.txt")));
            Assert.False(Directory.Exists(Path.Combine(identity, "Protocol")));
            Assert.False(Directory.Exists(Path.Combine(identity, "Config")));
            Assert.False(Directory.Exists(Path.Combine(identity, "Outputs")));
            Assert.Equal("first protocol line", File.ReadAllText(Path.Combine(data, "Protocol", "201.txt")));
            // Single fails unless exactly one legacy-data-* backup folder was created.
            Assert.True(Directory.EnumerateDirectories(backup, "legacy-data-*").Single().Length > 0);
        }
        finally
        {
            if (Directory.Exists(root))
                Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    [SupportedOSPlatform("windows")]
    public void EntireBackupFolderIsVerifiedWhileSourceIsLeftInPlace()
    {
        var root = Path.Combine(Path.GetTempPath(), "windows-zeitserver-layout-tests", Guid.NewGuid().ToString("N"));
        var source = Path.Combine(root, "data");
        var destination = Path.Combine(root, "backup");

        try
        {
            WriteFile(Path.Combine(source, "Protocol", "201.txt"), "first protocol line");
            WriteFile(Path.Combine(source, "Config", "Settings.xml"), "settings");

            SetWholeSecondTimes(source);
            // The source must still hold its files afterwards, unlike a migration.
            StorageLayout.BackupDirectoryVerified(source, destination);

            Assert.Equal("first protocol line", File.ReadAllText(Path.Combine(source, "Protocol", "201.txt")));
            Assert.Equal("first protocol line", File.ReadAllText(Path.Combine(destination, "Protocol", "201.txt")));
            Assert.Equal("settings", File.ReadAllText(Path.Combine(destination, "Config", "Settings.xml")));
            // These root checks cover the extra top-folder comparison that BackupDirectoryVerified
            // makes.
            Assert.Equal(Directory.GetCreationTimeUtc(source), Directory.GetCreationTimeUtc(destination));
            Assert.Equal(Directory.GetLastWriteTimeUtc(source), Directory.GetLastWriteTimeUtc(destination));
        }
        finally
        {
            if (Directory.Exists(root))
                Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>
    /// An absolute path on the running system's root, e.g. "C:\\R\\WindowsZeitserver" on Windows and
    /// "/R/WindowsZeitserver" on Linux.
    /// </summary>
    private static string Rooted(params string[] parts)
        => Path.Combine([Path.GetPathRoot(Path.GetTempPath())!, .. parts]);

    /// <summary>
    /// Gives every file and folder of the tree, root included, one whole-second last-write time.
    /// Mono cannot set creation times and writes last-write times to the microsecond, so freshly
    /// written files would otherwise never match their copies.
    /// </summary>
    private static void SetWholeSecondTimes(string root)
    {
        // Any fixed UTC time without fractional seconds serves here; only equality matters.
        var time = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            File.SetLastWriteTimeUtc(file, time);
        // The root is appended after its subfolders, so it is stamped last.
        foreach (var directory in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories).Append(root))
            Directory.SetLastWriteTimeUtc(directory, time);
    }

    private static void WriteFile(string path, string text)
    {
        // File.WriteAllText does not create missing folders, so they are made first.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }
}
