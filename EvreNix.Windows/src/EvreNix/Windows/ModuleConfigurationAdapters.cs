/*
 * Brings a module's central configuration in line with a newly installed release before that
 * release runs. Prepare ensures the native runtime files, creates store defaults when there is no
 * previous executable, and points the store at the release's main file. PrepareCore then routes by
 * adapter: cyvivel-config-v1 to CyviVelConfiguration, ballmachine-config-v1 to a locked backup
 * followed by PrepareReported, and anything else to BallTrackerConfiguration. PrepareReported and
 * Check launch the release with --ota-prepare or --ota-check through Invoke, which requires a JSON
 * report with ok true and the release's version.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using EvreNix.Core.Workspace;

namespace EvreNix.Windows;

public static class ModuleConfigurationAdapters
{
    /// <summary>
    /// True for releases that BallTrackerConfiguration claims or that use either of the two named
    /// adapters.
    /// </summary>
    public static bool RequiresPreparation(ManagedRelease release) =>
        BallTrackerConfiguration.Applies(release) ||
        release.ConfigurationAdapter is "ballmachine-config-v1" or "cyvivel-config-v1";

    public static ConfigSnapshot Prepare(TalrafenWorkspace workspace, ManagedRelease release, string? previousExecutable)
    {
        NativeRuntimeBootstrap.EnsureForRelease(release);
        var configuration = new ConfigurationStore(workspace);
        // Evaluated before Ensure can create the files, so it reflects the state before this
        // preparation: no config, no meta and no previous executable.
        var freshWithoutMigration = !File.Exists(workspace.ConfigPath(release.ModuleId))
            && !File.Exists(workspace.MetaPath(release.ModuleId))
            && string.IsNullOrWhiteSpace(previousExecutable);
        // Store defaults are ensured only when there is no previous executable to migrate from.
        if (string.IsNullOrWhiteSpace(previousExecutable))
        {
            configuration.Ensure(release.ModuleId, release.Defaults, release.Schema, release.SchemaVersion);
        }
        configuration.UseMainFile(release.ModuleId, release.MainFileName);
        var snapshot = PrepareCore(workspace, release, previousExecutable);
        // The origin is recorded only after PrepareCore returns, so a failed preparation leaves no
        // factory mark.
        if (freshWithoutMigration)
        {
            FactoryConfigurationOrigin.Record(workspace, release.ModuleId);
        }
        return snapshot;
    }

    private static ConfigSnapshot PrepareCore(TalrafenWorkspace workspace, ManagedRelease release, string? previousExecutable)
    {
        if (release.ConfigurationAdapter == "cyvivel-config-v1")
        {
            return CyviVelConfiguration.Prepare(workspace, release, previousExecutable);
        }
        if (release.ConfigurationAdapter != "ballmachine-config-v1")
        {
            return BallTrackerConfiguration.Prepare(workspace, release, previousExecutable);
        }
        // The upgrade lock is held with no sharing for the whole BallMachine preparation, so a
        // second preparation in the same workspace fails to open it and does not run alongside.
        using var _ = new FileStream(workspace.PathFor("transactions", "ballmachine-upgrade.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // The modes owner lock is held only while the backup copies files, and is released before
        // the release process starts.
        using (new FileStream(Path.Combine(workspace.PathFor("config", "BallMachine"), "modes.owner.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            BackupModes(workspace);
        }
        return PrepareReported(workspace, release, previousExecutable);
    }

    /// <summary>
    /// Takes the plain parameters the release itself reports with --ota-prepare into the central store.
    /// </summary>
    internal static ConfigSnapshot PrepareReported(TalrafenWorkspace workspace, ManagedRelease release, string? previousExecutable)
    {
        var store = new ConfigurationStore(workspace);
        var before = store.Read(release.ModuleId);
        var report = Invoke(workspace, release, "--ota-prepare", previousExecutable);
        // The report must carry a plain object; missing defaults are filled in before schema
        // validation.
        var plain = report["plain"] as JsonObject ?? throw new InvalidDataException($"{Name(release)} 未返回有效配置。");
        ConfigurationStore.AddMissing(plain, release.Defaults, "");
        ConfigurationStore.Validate(plain, release.Schema);
        // Saves only when the store holds nothing yet or the content differs, passing the earlier
        // revision (0 when absent); an unchanged report writes nothing.
        if (before is null || !JsonNode.DeepEquals(before.Content, plain))
        {
            store.Save(release.ModuleId, plain, before?.Revision ?? 0, release.SchemaVersion, release.Schema);
        }
        var snapshot = store.Merge(release.ModuleId, release.Defaults, release.Schema, release.SchemaVersion);
        // The release checks the merged result before the snapshot is returned; a failing check
        // throws and the snapshot is discarded.
        Check(workspace, release);
        return snapshot;
    }

    public static void Check(TalrafenWorkspace workspace, ManagedRelease release)
    {
        // Only the BallMachine adapter checks through the release itself; every other adapter,
        // CyviVel included, goes to BallTrackerConfiguration.Check.
        if (release.ConfigurationAdapter == "ballmachine-config-v1")
        {
            Invoke(workspace, release, "--ota-check", null);
        }
        else
        {
            BallTrackerConfiguration.Check(workspace, release);
        }
    }

    internal static JsonObject Invoke(TalrafenWorkspace workspace, ManagedRelease release, string command, string? source)
    {
        workspace.Check(release.EntryPoint);
        var info = new ProcessStartInfo(release.EntryPoint)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = release.Directory,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        info.ArgumentList.Add(command);
        AddManagedArguments(info, workspace, release.ModuleId);
        // A blank source adds no migration argument.
        if (!string.IsNullOrWhiteSpace(source))
        {
            info.ArgumentList.Add("--migration-source");
            info.ArgumentList.Add(source);
        }
        using var process = Process.Start(info) ?? throw new IOException($"无法启动 {Name(release)} 配置检查。");
        // Both streams are read at the same time so that a full pipe cannot stall the child before
        // it exits.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(30000))
        {
            process.Kill(true);
            // After killing the tree, waits for exit so the process is gone before the timeout is
            // raised.
            process.WaitForExit();
            throw new TimeoutException($"{Name(release)} 配置检查超时。");
        }
        var output = stdout.GetAwaiter().GetResult();
        var error = stderr.GetAwaiter().GetResult();
        if (process.ExitCode != 0)
        {
            throw new InvalidDataException($"{Name(release)} 配置检查失败（{process.ExitCode}）：{error.Trim()}");
        }
        var obj = StrictJson.Object(output);
        // Beyond exit code 0, stdout must parse as one JSON object with ok true and a version
        // equal to the release's version.
        if (obj["ok"]?.GetValue<bool>() != true || obj["version"]?.GetValue<string>() != release.Version)
        {
            throw new InvalidDataException($"{Name(release)} 配置报告版本不一致。");
        }
        return obj;
    }

    /// <summary>The root, module id and managed mode a workspace release is started with.</summary>
    internal static void AddManagedArguments(ProcessStartInfo info, TalrafenWorkspace workspace, string moduleId)
    {
        foreach (var value in new[] { "--talrafen-root", workspace.Root, "--module-id", moduleId, "--config-mode", "managed" })
        {
            info.ArgumentList.Add(value);
        }
        // The root is passed both as an argument and through TALRAFEN_AI_ROOT in the child's
        // environment.
        info.Environment["TALRAFEN_AI_ROOT"] = workspace.Root;
    }

    private static string Name(ManagedRelease release) => TalrafenWorkspace.Module(release.ModuleId).DirectoryName;

    private static void BackupModes(TalrafenWorkspace workspace)
    {
        // Each backup goes to a new GUID-named folder under backups/config, the layout that
        // ModeConfigurationRecovery scans.
        var directory = workspace.PathFor("backups", "config", "ballmachine-" + Guid.NewGuid().ToString("N"), "BallMachine");
        Directory.CreateDirectory(directory);
        var files = new JsonArray();
        foreach (var name in new[] { "config.json", "config.meta.json", "modes.json", "modes.meta.json", "modes.pending.json", ".ota-initialized.json" })
        {
            var path = workspace.PathFor("config", "BallMachine", name);
            // Absent files are skipped, so the manifest lists only what was copied.
            if (!File.Exists(path)) continue;
            var target = Path.Combine(directory, name);
            File.Copy(path, target);
            // The hash is taken from the copied file, so it records what the backup actually
            // holds.
            files.Add(new JsonObject { ["name"] = name, ["sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(target))) });
        }
        // The manifest is written after all copies have been made.
        TalrafenWorkspace.AtomicWrite(Path.Combine(directory, "backup.manifest.json"), new JsonObject
        {
            ["moduleId"] = "ballmachine",
            ["files"] = files
        }.ToJsonString());
    }
}
