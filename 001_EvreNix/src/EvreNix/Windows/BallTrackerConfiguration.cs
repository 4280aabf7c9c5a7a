using System.Diagnostics;
using System.Text.Json.Nodes;
using EvreNix.Core.Workspace;

namespace EvreNix.Windows;

/// <summary>
/// The BallTracker branch of the configuration adapters. A "balltracker-secure-v1" release keeps
/// its parameters beside an encrypted store only the tracker can read, so the release itself
/// prepares and checks them, as BallMachine does. Any other release that reaches Prepare or Check
/// gets its central configuration merged from, or checked against, the release contract.
/// </summary>
public static class BallTrackerConfiguration
{
    public static bool Applies(ManagedRelease release) =>
        release.ModuleId == "balltracker" && release.ConfigurationAdapter == "balltracker-secure-v1";

    public static ConfigSnapshot Prepare(TalrafenWorkspace workspace, ManagedRelease release, string? previousExecutable)
    {
        var store = new ConfigurationStore(workspace);
        if (!Applies(release)) return store.Merge(release.ModuleId, release.Defaults, release.Schema, release.SchemaVersion);
        var before = store.Read("balltracker");
        // The previous executable tells the tracker where the legacy store lies (for a folder
        // import, a marker file in the staged copy).
        var plain = Invoke(workspace, release, "--ota-prepare", previousExecutable)["plain"] as JsonObject
            ?? throw new InvalidDataException("BallTracker 未返回有效配置。");
        ConfigurationStore.AddMissing(plain, release.Defaults, "");
        ConfigurationStore.Validate(plain, release.Schema);
        // Saved only on a real change, so the revision the startup report must match stays put.
        if (before is null || !JsonNode.DeepEquals(before.Content, plain))
            store.Save("balltracker", plain, before?.Revision ?? 0, release.SchemaVersion, release.Schema);
        var snapshot = store.Merge("balltracker", release.Defaults, release.Schema, release.SchemaVersion);
        Check(workspace, release);
        return snapshot;
    }

    public static void Check(TalrafenWorkspace workspace, ManagedRelease release)
    {
        if (Applies(release)) Invoke(workspace, release, "--ota-check", null);
        else release.CheckConfiguration(workspace);
    }

    private static JsonObject Invoke(TalrafenWorkspace workspace, ManagedRelease release, string command, string? source)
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
        foreach (var value in new[] { command, "--talrafen-root", workspace.Root, "--module-id", "balltracker", "--config-mode", "managed" })
            info.ArgumentList.Add(value);
        if (!string.IsNullOrWhiteSpace(source))
        {
            info.ArgumentList.Add("--migration-source");
            info.ArgumentList.Add(source);
        }
        info.Environment["TALRAFEN_AI_ROOT"] = workspace.Root;
        using var process = Process.Start(info) ?? throw new IOException("无法启动 BallTracker 配置检查。");
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(30000))
        {
            process.Kill(true);
            process.WaitForExit();
            throw new TimeoutException("BallTracker 配置检查超时。");
        }
        var output = stdout.GetAwaiter().GetResult();
        var error = stderr.GetAwaiter().GetResult();
        if (process.ExitCode != 0) throw new InvalidDataException($"BallTracker 配置检查失败（{process.ExitCode}）：{error.Trim()}");
        var report = StrictJson.Object(output);
        // A report from another build than the release being prepared is refused even when ok.
        if (report["ok"]?.GetValue<bool>() != true || report["version"]?.GetValue<string>() != release.Version)
            throw new InvalidDataException("BallTracker 配置报告版本不一致。");
        return report;
    }
}
