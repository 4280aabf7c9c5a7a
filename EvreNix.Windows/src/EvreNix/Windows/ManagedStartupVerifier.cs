/*
 * Ties each managed launch to a startup report that the launched program writes back, then waits
 * until every release that asks for a report has reported matching facts. ResetForStart clears
 * this workspace's launch ids for all modules. Register adds a fresh id and the version to the
 * process arguments and records the id. VerifyAsync polls for the report file named by that id.
 * The static Launches map is the state these calls share, so Register must run before VerifyAsync
 * for a release to be checked; a release with no recorded id is skipped on each pass and can only
 * end in the timeout.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;
using EvreNix.Core.Workspace;

namespace EvreNix.Windows;

public static class ManagedStartupVerifier
{
    /// <summary>
    /// Keyed by workspace root and module id, compared without regard to case, so two workspaces
    /// launching the same module keep separate ids; the value is the last id registered for that
    /// key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Launches = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A root R and module m give the key "R|m".
    /// </summary>
    private static string Key(TalrafenWorkspace workspace, string module) => workspace.Root + "|" + module;

    public static void ResetForStart(TalrafenWorkspace workspace)
    {
        // Removes the entry for every known module, so an id left over from an earlier start
        // cannot satisfy a later verification.
        foreach (var module in TalrafenWorkspace.Modules)
        {
            Launches.TryRemove(Key(workspace, module.Id), out _);
        }
    }

    public static void Register(TalrafenWorkspace workspace, ManagedRelease release, ProcessStartInfo info)
    {
        // Releases that do not report startup get no extra arguments and no entry; VerifyAsync
        // filters them out the same way.
        if (!release.RequiresStartupReport)
        {
            return;
        }
        // Format N gives 32 hex digits without hyphens, and the same id names the report file that
        // VerifyAsync looks for.
        var id = Guid.NewGuid().ToString("N");
        info.ArgumentList.Add("--talrafen-launch-id");
        info.ArgumentList.Add(id);
        info.ArgumentList.Add("--talrafen-version");
        info.ArgumentList.Add(release.Version);
        // Overwrites any earlier id for the same module, so only the report of the most recent
        // launch is accepted.
        Launches[Key(workspace, release.ModuleId)] = id;
    }

    public static async Task VerifyAsync(
        TalrafenWorkspace workspace,
        IEnumerable<ManagedRelease> releases,
        Func<string, int?> processId,
        CancellationToken token,
        TimeSpan? timeout = null)
    {
        // Only reporting releases are awaited; when there are none, the loop is skipped and the
        // method returns at once.
        var pending = releases.Where(r => r.RequiresStartupReport).ToList();
        var timer = Stopwatch.StartNew();
        while (pending.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            // Iterates over a copy because matched releases are removed from pending inside the
            // loop.
            foreach (var release in pending.ToArray())
            {
                if (!Launches.TryGetValue(Key(workspace, release.ModuleId), out var id))
                {
                    continue;
                }
                var report = workspace.PathFor("data", TalrafenWorkspace.Module(release.ModuleId).DirectoryName, "startup", id + ".json");
                if (!File.Exists(report))
                {
                    continue;
                }
                var result = StrictJson.Object(File.ReadAllText(report));
                // A report whose ok is not true fails at once instead of waiting for the timeout.
                if (result["ok"]?.GetValue<bool>() != true)
                {
                    throw new InvalidDataException("应用配置初始化失败：" + release.ModuleId + "，请查看该模块启动报告。");
                }
                var configuration = new ConfigurationStore(workspace).Read(release.ModuleId);
                var rootId = StrictJson.Object(File.ReadAllText(workspace.PathFor("talrafen-root.json")))["rootId"]!.ToString();
                // The report must echo this launch's id, module, version, workspace root id,
                // current configuration revision, the process id the caller gives for the module,
                // and the config path; any mismatch throws instead of waiting.
                if (result["launchId"]?.ToString() != id
                    || result["moduleId"]?.ToString() != release.ModuleId
                    || result["version"]?.ToString() != release.Version
                    || result["rootId"]?.ToString() != rootId
                    || result["revision"]?.GetValue<long>() != configuration.Revision
                    || result["processId"]?.GetValue<int>() != processId(release.ModuleId)
                    || !Path.GetFullPath(result["configPath"]!.GetValue<string>()).Equals(workspace.ConfigPath(release.ModuleId), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("启动报告与本次程序／配置不一致：" + release.ModuleId);
                }
                pending.Remove(release);
            }
            // The timeout is checked after a full pass, so reports already present are still
            // accepted even when the limit has just passed.
            // Once no report is pending, the limit no longer applies.
            if (pending.Count > 0 && timer.Elapsed > (timeout ?? TimeSpan.FromSeconds(45)))
            {
                throw new TimeoutException("等待新版本加载外置配置超时；未将迁移标记为启动成功。");
            }
            if (pending.Count > 0)
            {
                // Polls every 200 ms; cancellation interrupts this wait as well as the check at
                // the top of the loop.
                await Task.Delay(200, token);
            }
        }
    }
}
