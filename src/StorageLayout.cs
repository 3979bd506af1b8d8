/*
 * Resolves the working data folder at startup, stores it in the current user's registry and moves
 * legacy data out of the local application data folder into it. Initialize chooses and persists
 * the folder, then calls MigrateLegacyData. Migration rejects reparse points, optionally backs up
 * the whole legacy folder, copies with SHA-256 checks, verifies contents and timestamps, and only
 * then deletes the legacy entries, so a failure before that step leaves them in place.
 * DataDirectory is readable only after Initialize has run.
 */
using System.Security.Cryptography;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Timeserver.App;

/// <summary>
/// Windows-only because the chosen folder is kept in the current user's registry.
/// </summary>
[SupportedOSPlatform("windows")]
public static class StorageLayout
{
    /// <summary>
    /// Current-user subkey holding the chosen folder; it is opened read-only for reading and
    /// created on demand for writing.
    /// </summary>
    private const string RegistryPath = @"Software\ZensatraSoftware\WindowsZeitserver";
    private const string DataDirectoryValue = "DataDir";
    /// <summary>
    /// When this folder exists, Initialize ignores the registry value and also backs up legacy data
    /// before migrating.
    /// </summary>
    private static readonly string DeveloperProject = @"E:\codex\timeserver";
    private static string? _dataDirectory;

    /// <summary>Small machine-local files that never belong into a shared backup.</summary>
    public static string IdentityDirectory
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZensatraSoftware",
            "WindowsZeitserver");

    public static string DataDirectory =>
        _dataDirectory ?? throw new InvalidOperationException("Der Datenordner wurde noch nicht initialisiert.");

    public static string SuggestedUserDirectory
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "ZensatraSoftware",
            "WindowsZeitserver");

    /// <summary>
    /// Resolves the configured data directory once before the main window starts.
    /// If neither a project checkout nor a configuration exists, the caller can
    /// supply a user-chosen directory.
    /// </summary>
    public static void Initialize(Func<string, string?>? chooseUserDirectory = null)
    {
        var configured = ReadConfiguredDirectory();
        var developerProjectExists = Directory.Exists(DeveloperProject);
        var suggestion = developerProjectExists
            ? Path.Combine(DeveloperProject, "work", "WindowsZeitserver")
            : SuggestedUserDirectory;

        // The developer folder wins even when the registry names another folder.
        var selected = developerProjectExists ? suggestion : configured;

        // The callback only runs when nothing is configured; returning null or blank accepts the
        // suggestion.
        if (string.IsNullOrWhiteSpace(selected))
            selected = chooseUserDirectory?.Invoke(suggestion);

        if (string.IsNullOrWhiteSpace(selected))
            selected = suggestion;

        _dataDirectory = Path.GetFullPath(selected);
        // The identity folder is the migration source below, so it cannot also be the target.
        if (PathsEqual(_dataDirectory, IdentityDirectory))
            throw new InvalidOperationException("Der Arbeitsdatenordner darf nicht mit dem LocalAppData-Identitätsordner identisch sein.");

        // Persisted on every start, even when the developer folder overrode the registry value.
        Directory.CreateDirectory(_dataDirectory);
        PersistConfiguredDirectory(_dataDirectory);

        // Only developer mode gets a backup root, N:\ if that drive exists and otherwise the user
        // profile; null skips the backup.
        var backupRoot = developerProjectExists
            ? Directory.Exists(@"N:\")
                ? @"N:\installer-backups\WindowsZeitserver"
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "installer-backups", "WindowsZeitserver")
            : null;

        MigrateLegacyData(IdentityDirectory, _dataDirectory, backupRoot);
    }

    /// <summary>
    /// Pure selection with no registry or prompt: the developer work folder first, else the
    /// configured path made absolute, else the Documents fallback; every branch returns a path
    /// despite the nullable return type.
    /// </summary>
    public static string? SelectDefaultDirectory(
        string? configured,
        bool developerProjectExists,
        string developerProject,
        string documentsDirectory)
    {
        if (developerProjectExists)
            return Path.Combine(developerProject, "work", "WindowsZeitserver");

        return string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(documentsDirectory, "ZensatraSoftware", "WindowsZeitserver")
            : Path.GetFullPath(configured);
    }

    public static void MigrateLegacyData(string legacyDirectory, string dataDirectory, string? backupRoot)
    {
        // Skipped when the legacy folder is missing or is the data folder, since the deletion step
        // would otherwise destroy the only copy.
        if (!Directory.Exists(legacyDirectory) || PathsEqual(legacyDirectory, dataDirectory))
            return;

        var legacyData = Directory.EnumerateFileSystemEntries(legacyDirectory)
            .Where(path => !string.Equals(Path.GetFileName(path), "installation-id.txt", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // A legacy folder holding only the identity file, or nothing, counts as already migrated.
        if (legacyData.Length == 0)
            return;

        // A link anywhere in the tree aborts the migration before anything is written.
        RejectReparsePoints(legacyDirectory);

        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        if (!string.IsNullOrWhiteSpace(backupRoot))
        {
            // The backup root's drive must exist, otherwise the migration stops before copying.
            var backupDrive = Path.GetPathRoot(backupRoot);
            if (string.IsNullOrWhiteSpace(backupDrive) || !Directory.Exists(backupDrive))
                throw new IOException("Das Sicherungslaufwerk ist nicht verfügbar: " + backupDrive);

            var backup = Path.Combine(backupRoot, "legacy-data-" + stamp);
            BackupDirectoryVerified(legacyDirectory, backup);
        }

        // The identity file is excluded by name from both copy and check, so it never reaches the
        // data folder.
        CopyTreeVerified(legacyDirectory, dataDirectory, path => string.Equals(Path.GetFileName(path), "installation-id.txt", StringComparison.OrdinalIgnoreCase), stamp);
        VerifyTree(legacyDirectory, dataDirectory, path => string.Equals(Path.GetFileName(path), "installation-id.txt", StringComparison.OrdinalIgnoreCase));

        foreach (var path in legacyData)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
            else
                File.Delete(path);
        }
    }

    /// <summary>
    /// Copies a tree to a new destination and checks content and timestamps, top folder included,
    /// leaving the source untouched.
    /// </summary>
    public static void BackupDirectoryVerified(string sourceDirectory, string destinationDirectory)
    {
        if (!Directory.Exists(sourceDirectory))
            throw new DirectoryNotFoundException(sourceDirectory);
        if (Directory.Exists(destinationDirectory) || File.Exists(destinationDirectory))
            throw new IOException("Das Sicherungsziel existiert bereits: " + destinationDirectory);
        RejectReparsePoints(sourceDirectory);

        CopyTreeVerified(sourceDirectory, destinationDirectory, _ => false, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        VerifyTree(sourceDirectory, destinationDirectory, _ => false);

        // VerifyTree skips the root, so its times, set last by CopyTreeVerified, are compared
        // here.
        if (Directory.GetCreationTimeUtc(sourceDirectory) != Directory.GetCreationTimeUtc(destinationDirectory)
            || Directory.GetLastWriteTimeUtc(sourceDirectory) != Directory.GetLastWriteTimeUtc(destinationDirectory))
        {
            throw new IOException("Die Zeitstempel des obersten Sicherungsordners stimmen nicht überein.");
        }
    }

    /// <summary>
    /// Copies each non-skipped file to the same relative path under destinationRoot, checking each
    /// copy by hash and carrying creation and last-write times over.
    /// </summary>
    private static void CopyTreeVerified(string sourceRoot, string destinationRoot, Func<string, bool> skip, string stamp)
    {
        Directory.CreateDirectory(destinationRoot);
        var directories = Directory.EnumerateDirectories(sourceRoot, "*", SearchOption.AllDirectories)
            .Where(path => !skip(path))
            .OrderBy(path => path.Length)
            .ToArray();

        foreach (var directory in directories)
            Directory.CreateDirectory(MapPath(sourceRoot, destinationRoot, directory));

        foreach (var file in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories).Where(path => !skip(path)))
        {
            var destination = MapPath(sourceRoot, destinationRoot, file);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            // A differing file already at the target is kept as <name>.pre-migration-<stamp>; an
            // identical one is simply overwritten.
            if (File.Exists(destination) && !FilesEqual(file, destination))
                File.Move(destination, destination + ".pre-migration-" + stamp);

            File.Copy(file, destination, overwrite: true);
            File.SetCreationTimeUtc(destination, File.GetCreationTimeUtc(file));
            // Times are set after copying because VerifyTree demands exact equality with the
            // source.
            File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(file));

            if (!FilesEqual(file, destination))
                throw new IOException("SHA-256-Prüfung fehlgeschlagen: " + file);
        }

        // A final timestamp pass makes the copied directories equal to the
        // legacy directories even though NTFS updates a parent when children
        // are inserted into it.
        foreach (var directory in directories.OrderByDescending(path => path.Length))
        {
            // Deepest folders first, so each parent is stamped after its contents.
            var destination = MapPath(sourceRoot, destinationRoot, directory);
            Directory.SetCreationTimeUtc(destination, Directory.GetCreationTimeUtc(directory));
            Directory.SetLastWriteTimeUtc(destination, Directory.GetLastWriteTimeUtc(directory));
        }

        Directory.SetCreationTimeUtc(destinationRoot, Directory.GetCreationTimeUtc(sourceRoot));
        Directory.SetLastWriteTimeUtc(destinationRoot, Directory.GetLastWriteTimeUtc(sourceRoot));
    }

    /// <summary>
    /// Throws on the first source file whose copy is missing or has another SHA-256 hash or other
    /// times, then on any folder missing or with other times; extra destination entries are not
    /// examined.
    /// </summary>
    private static void VerifyTree(string sourceRoot, string destinationRoot, Func<string, bool> skip)
    {
        foreach (var (relative, source) in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories)
                     .Where(path => !skip(path))
                     .ToDictionary(path => Path.GetRelativePath(sourceRoot, path), path => path, StringComparer.OrdinalIgnoreCase))
        {
            var destination = Path.Combine(destinationRoot, relative);
            if (!File.Exists(destination)
                || !FilesEqual(source, destination)
                || File.GetCreationTimeUtc(source) != File.GetCreationTimeUtc(destination)
                || File.GetLastWriteTimeUtc(source) != File.GetLastWriteTimeUtc(destination))
            {
                throw new IOException("Migrationsprüfung fehlgeschlagen: " + relative);
            }
        }

        foreach (var directory in Directory.EnumerateDirectories(sourceRoot, "*", SearchOption.AllDirectories).Where(path => !skip(path)))
        {
            var relative = Path.GetRelativePath(sourceRoot, directory);
            var destination = Path.Combine(destinationRoot, relative);
            if (!Directory.Exists(destination)
                || Directory.GetCreationTimeUtc(directory) != Directory.GetCreationTimeUtc(destination)
                || Directory.GetLastWriteTimeUtc(directory) != Directory.GetLastWriteTimeUtc(destination))
            {
                throw new IOException("Ordner-Zeitstempelprüfung fehlgeschlagen: " + relative);
            }
        }
    }

    /// <summary>
    /// Throws on the first entry below root carrying the ReparsePoint attribute, such as a symbolic
    /// link or junction.
    /// </summary>
    private static void RejectReparsePoints(string root)
    {
        foreach (var path in Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories))
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Verknüpfungen werden nicht automatisch migriert: " + path);
        }
    }

    /// <summary>
    /// Lengths are compared first; only equal lengths get full SHA-256 hashes of both files.
    /// </summary>
    private static bool FilesEqual(string left, string right)
    {
        var leftInfo = new FileInfo(left);
        var rightInfo = new FileInfo(right);
        if (leftInfo.Length != rightInfo.Length)
            return false;

        using var leftStream = File.OpenRead(left);
        using var rightStream = File.OpenRead(right);
        return SHA256.HashData(leftStream).SequenceEqual(SHA256.HashData(rightStream));
    }

    /// <summary>
    /// With source C:\a and destination D:\b, C:\a\x\y.txt maps to D:\b\x\y.txt.
    /// </summary>
    private static string MapPath(string sourceRoot, string destinationRoot, string sourcePath)
        => Path.Combine(destinationRoot, Path.GetRelativePath(sourceRoot, sourcePath));

    /// <summary>
    /// Full paths compared ignoring case and trailing separators, so C:\Data\ equals c:\data.
    /// </summary>
    private static bool PathsEqual(string left, string right)
        => string.Equals(
            Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing key or value, a non-string value or any exception all give null.
    /// </summary>
    private static string? ReadConfiguredDirectory()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            return key?.GetValue(DataDirectoryValue) as string;
        }
        catch
        {
            return null;
        }
    }

    private static void PersistConfiguredDirectory(string path)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
        key?.SetValue(DataDirectoryValue, path, RegistryValueKind.String);
    }
}
