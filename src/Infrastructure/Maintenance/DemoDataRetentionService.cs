/*
 * Clears trial-edition data at startup when that data no longer belongs to the current
 * installation. An install marker holding a timestamp and a random id is created once under the
 * common application data folder. After each check, a copy of that id is written next to the trial
 * data. A mismatch between the two, or a database file older than the install marker, triggers a
 * purge of the trial data directories.
 */
using System;
using System.IO;
using System.Linq;
using IxreNor.Infrastructure.Runtime;

namespace IxreNor.Infrastructure.Maintenance;

internal static class DemoDataRetentionService
{
    private const string InstallMarkerFileName = "install.marker";
    private const string DataMarkerFileName = "data.install.marker";

    public static void EnforceStartupPolicy()
    {
        if (!AppRuntimeOptions.IsDemoEdition)
            return;

        var installMarker = EnsureInstallMarker();
        var installIdentity = SafeReadAllText(installMarker);
        var installTime = SafeGetLastWriteTimeUtc(installMarker);
        var dataIdentity = SafeReadAllText(GetDataMarkerPath());

        // This only counts as a change when the data directory holds entries. With no data, a
        // mismatch is simply healed when the marker is written below.
        var identityChanged = HasDemoData() && !string.Equals(dataIdentity, installIdentity, StringComparison.Ordinal);
        // Two seconds of slack allow for the database and the marker being written close together:
        // with the marker written at T, a database last written at T−1 s is kept, while one at T−3
        // s is purged. If the marker is unreadable, installTime is the current time, so any
        // existing database counts as older.
        var databaseOlderThanInstallerMarker = File.Exists(AppRuntimeOptions.DemoDatabasePath)
            && SafeGetLastWriteTimeUtc(AppRuntimeOptions.DemoDatabasePath) < installTime.AddSeconds(-2);

        if (identityChanged || databaseOlderThanInstallerMarker)
            PurgeDemoData();

        // Written on every start, after any purge, so the next launch compares against this
        // install's id.
        WriteDataMarker(installIdentity);
    }

    public static void PurgeDemoData()
    {
        if (!AppRuntimeOptions.IsDemoEdition)
            return;

        TryDeleteDirectory(GetDemoDataDirectory());
        TryDeleteFile(GetDataMarkerPath());

        // Also removes the Data folder under the common runtime folder and the whole per-user
        // roaming folder named by RuntimeDataFolderName.
        TryDeleteDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppRuntimeOptions.RuntimeDataFolderName, "Data"));
        TryDeleteDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppRuntimeOptions.RuntimeDataFolderName));
    }

    private static string EnsureInstallMarker()
    {
        var markerPath = GetInstallMarkerPath();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
            // An empty or whitespace marker is replaced too. The new id then differs from the
            // stored data id, so existing data is purged on this start.
            if (!File.Exists(markerPath) || string.IsNullOrWhiteSpace(File.ReadAllText(markerPath)))
            {
                var content = $"{DateTime.UtcNow:O}|{Guid.NewGuid():N}";
                File.WriteAllText(markerPath, content);
            }
        }
        catch
        {
            // The app can continue; startup cleanup will be retried on the next launch.
        }

        return markerPath;
    }

    private static string GetInstallMarkerPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            AppRuntimeOptions.RuntimeDataFolderName,
            InstallMarkerFileName);
    }

    private static string GetDataMarkerPath()
    {
        return Path.Combine(AppRuntimeOptions.DemoRootDirectory, DataMarkerFileName);
    }

    private static string GetDemoDataDirectory()
    {
        return Path.GetDirectoryName(AppRuntimeOptions.DemoDatabasePath) ?? Path.Combine(AppRuntimeOptions.DemoRootDirectory, "Data");
    }

    private static bool HasDemoData()
    {
        try
        {
            var dataDirectory = GetDemoDataDirectory();
            return Directory.Exists(dataDirectory) && Directory.EnumerateFileSystemEntries(dataDirectory).Any();
        }
        catch
        {
            return File.Exists(AppRuntimeOptions.DemoDatabasePath);
        }
    }

    private static void WriteDataMarker(string identity)
    {
        try
        {
            var marker = GetDataMarkerPath();
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            File.WriteAllText(marker, identity);
        }
        catch { }
    }

    private static string SafeReadAllText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty; }
        catch { return string.Empty; }
    }

    private static DateTime SafeGetLastWriteTimeUtc(string path)
    {
        try { return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.UtcNow; }
        catch { return DateTime.UtcNow; }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch { }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch { }
    }
}
