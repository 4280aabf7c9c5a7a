/*
 * Copies an application's config file into a per-application folder under the backup root as
 * timestamped .json snapshots, keeps only the newest ten for each base name, and finds the newest
 * one on request. Backup writes the copy and then prunes. GetLatestBackup and Prune both sort by
 * file name, which relies on the yyyyMMdd_HHmmss stamp sorting in time order.
 */
using System.IO;

namespace WatchdogSystem;

internal static class ConfigBackupManager
{
    private static readonly string BackupRoot = RuntimeEnvironment.Current.BackupDirectory;

    private const int KeepCount = 10;

    public static string? Backup(string? configFilePath, string appName)
    {
        try
        {
            // A missing source file, or a null path, returns null before any folder is created.
            if (!File.Exists(configFilePath)) return null;

            var appDir = AppDir(appName);
            Directory.CreateDirectory(appDir);

            var baseName = Path.GetFileNameWithoutExtension(configFilePath);
            // A backup made at 14:05:09 ends in _140509; two backups in the same second share a
            // name, so overwrite lets the later one replace the earlier.
            var stamp    = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var bakPath  = Path.Combine(appDir, $"{baseName}_{stamp}.json");

            File.Copy(configFilePath, bakPath, overwrite: true);
            Prune(appDir, baseName);
            return bakPath;
        }
        catch (Exception ex)
        {
            throw new IOException("Configuration backup failed.", ex);
        }
    }

    public static string? GetLatestBackup(string configFileName, string appName)
    {
        try
        {
            var appDir = AppDir(appName);
            if (!Directory.Exists(appDir)) return null;

            var baseName = Path.GetFileNameWithoutExtension(configFileName);
            return Directory.GetFiles(appDir, $"{baseName}_*.json")
                .OrderByDescending(f => f)
                .FirstOrDefault();
        }
        catch (Exception ex)
        {
            throw new IOException("Configuration backup failed.", ex);
        }
    }

    private static void Prune(string appDir, string baseName)
    {
        try
        {
            Directory.GetFiles(appDir, $"{baseName}_*.json")
                .OrderByDescending(f => f)
                .Skip(KeepCount)
                .ToList()
                .ForEach(f => { try { File.Delete(f); } catch { } });
        }
        catch { }
    }

    private static string AppDir(string? appName)
    {
        // Null becomes "_", and invalid file-name characters and spaces become underscores, so "My
        // App" maps to a folder named My_App.
        appName ??= "_";
        foreach (var c in Path.GetInvalidFileNameChars())
            appName = appName.Replace(c, '_');
        // Also replace space with underscore for cleaner folder names
        appName = appName.Replace(' ', '_');
        return Path.Combine(BackupRoot, appName);
    }
}
