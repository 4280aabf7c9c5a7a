/*
 * Restores BallMachine mode data by handing a source file to the release's own recovery command.
 * It first checks that modes.json and modes.meta.json still have the hashes taken at preview. It
 * then picks the source: an explicit import file, the current modes.json, or, with fromBackup, the
 * backup with the highest revision whose meta matches. The source is copied into staging and the
 * release runs with --ota-recover-modes on that copy; a non-zero exit or a run over 30 seconds
 * raises an error.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using EvreNix.Core.Workspace;

namespace EvreNix.Windows;

public static class ModeConfigurationRecovery
{
    public static void Recover(
        TalrafenWorkspace workspace,
        ManagedRelease release,
        bool fromBackup,
        string configHash,
        string metaHash,
        string? importSource = null)
    {
        // Only BallMachine releases with configuration lifecycle version 2 or later accept mode
        // recovery.
        if (release.ModuleId != "ballmachine" || release.ConfigurationLifecycleVersion < 2)
        {
            throw new InvalidOperationException("模式恢复需要新版 BallMachine。");
        }
        var path = workspace.PathFor("config", "BallMachine", "modes.json");
        var meta = workspace.PathFor("config", "BallMachine", "modes.meta.json");
        // Hash returns "missing" for an absent file, so a file that appeared or vanished since the
        // preview also counts as a change.
        if (Hash(path) != configHash || Hash(meta) != metaHash)
        {
            throw new IOException("模式资料在预览后变化，请重新检查。");
        }

        // Without an import file and without fromBackup, the current modes.json is the source.
        var source = importSource ?? path;
        if (fromBackup)
        {
            var candidates = new List<(long revision, string configPath)>();
            // At most 10000 backup directories are scanned.
            foreach (var directory in Directory.EnumerateDirectories(workspace.PathFor("backups", "config")).Take(10000))
            {
                LegacyInstallDetector.CheckPath(directory);
                var backupConfig = Path.Combine(directory, "BallMachine", "modes.json");
                var backupMeta = Path.Combine(directory, "BallMachine", "modes.meta.json");
                if (!File.Exists(backupConfig) || !File.Exists(backupMeta))
                {
                    continue;
                }
                // Read and parse failures of the kinds listed in the catch below skip this backup
                // instead of ending the scan.
                try
                {
                    LegacyInstallDetector.CheckPath(backupConfig);
                    LegacyInstallDetector.CheckPath(backupMeta);
                    var configText = File.ReadAllText(backupConfig);
                    var objectConfig = StrictJson.Object(configText);
                    var objectMeta = StrictJson.Object(File.ReadAllText(backupMeta));
                    // A backup qualifies only when Modes is an array, the meta names ballmachine
                    // with schemaVersion 1, and its sha256 equals the uppercase hex SHA-256 of the
                    // config text's UTF-8 bytes.
                    if (objectConfig["Modes"] is JsonArray
                        && objectMeta["moduleId"]?.ToString() == "ballmachine"
                        && objectMeta["schemaVersion"]?.GetValue<int>() == 1
                        && objectMeta["sha256"]?.ToString() == Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(configText))))
                    {
                        candidates.Add((objectMeta["revision"]!.GetValue<long>(), backupConfig));
                    }
                }
                catch (Exception exception) when (exception is IOException or InvalidDataException or System.Text.Json.JsonException or InvalidOperationException)
                {
                }
            }
            // The highest revision wins; with no candidates, FirstOrDefault yields a default tuple
            // whose null path raises the not-found error.
            source = candidates.OrderByDescending(p => p.revision).FirstOrDefault().configPath
                ?? throw new FileNotFoundException("没有可用的匹配模式备份，原数据已保留。可以选择旧资料目录重新迁移。");
        }

        // The child process reads a private copy under staging, not the chosen source file itself.
        var temp = workspace.PathFor("staging", "mode-recovery-" + Guid.NewGuid().ToString("N") + ".json");
        File.Copy(source, temp);
        // The private copy is removed whatever the outcome, so repeated recoveries leave no
        // copies behind in staging.
        try
        {
            var info = new ProcessStartInfo(release.EntryPoint)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = release.Directory,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var value in new[] { "--ota-recover-modes", "--talrafen-root", workspace.Root, "--module-id", "ballmachine", "--migration-source", temp })
            {
                info.ArgumentList.Add(value);
            }
            info.Environment["TALRAFEN_AI_ROOT"] = workspace.Root;
            using var process = Process.Start(info) ?? throw new IOException("无法启动模式恢复");
            // Both streams are drained at the same time before the wait, so a child that fills an
            // output pipe cannot block on it.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(30000))
            {
                // On a 30-second timeout the whole process tree is killed.
                process.Kill(true);
                throw new TimeoutException("模式恢复超时");
            }
            stdout.GetAwaiter().GetResult();
            var error = stderr.GetAwaiter().GetResult();
            if (process.ExitCode != 0)
            {
                // The child's stderr text becomes the exception message.
                throw new InvalidDataException(error);
            }
        }
        finally { File.Delete(temp); }
    }

    /// <summary>
    /// MigrationTransaction.Hash is only called for a file that exists.
    /// </summary>
    internal static string Hash(string p) => !File.Exists(p) ? "missing" : MigrationTransaction.Hash(p);
}
