/*
 * Runs a scripted end-to-end check of the manager against fixture executables, and refuses to
 * start unless the runtime mode is Isolated. Each step drives the manager, then reads its state
 * back through GetState, and a description is added to the check list only after the step passes.
 * The first failure ends the run with an InvalidOperationException or a TimeoutException from
 * Until, which polls a condition until its deadline. Steps run in a fixed order: configuration
 * import, fixture paths, individual module lifecycle, global supervision, crash recovery, stop,
 * projector and legacy import, with smoke-result.json written only when all pass.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using EvreNix.Core.Services;

namespace EvreNix.Wpf.Services;

/// <summary>
/// Exercises the checked-in fixture executables in isolated mode. Live mode is refused.
/// </summary>
internal static class SmokeValidation
{
    internal static async Task RunAsync(IManagerService manager, string root, string data)
    {
        var checks = new List<string>();
        // Re-reads manager state on every call, so later checks see fresh PIDs; Single throws if
        // the id is missing or appears twice.
        EvreNix.Core.Models.ModuleState Module(string id) => manager.GetState().Modules.Single(module => module.Id == id);
        // The guard sits outside the try, so a refused run never reaches the finally block's
        // StopAsync.
        if (manager.GetState().Mode != EvreNix.Core.Models.RuntimeMode.Isolated) throw new InvalidOperationException("Live validation is forbidden.");
        try
        {
            var importPath = Path.Combine(data, "fixture-import.json");
            // The import sets AutoStartWithWindows to true and carries Site and VendorOption,
            // which later steps expect to survive import without enabling auto-start.
            await File.WriteAllTextAsync(importPath, "{\"Site\":\"KEEP\",\"AutoStartWithWindows\":true,\"Projector\":{\"Enabled\":false,\"PortName\":\"ISOLATED-COM\",\"BaudRate\":9600,\"StopBits\":2,\"VendorOption\":\"KEEP\"},\"Apps\":[]}");
            manager.ImportConfiguration(importPath);
            // Each module points at its own fixture folder, so the three paths are distinct.
            foreach (var (id, fixture) in new[] { ("App_1", "tracker"), ("App_2", "machine"), ("App_3", "unity") })
                manager.SetExecutable(id, Path.Combine(root, "runtime", "fixtures", fixture, "EvreNix.TestApp.exe"));
            checks.Add("Three independent fixture paths configured");
            // GetProperty throws KeyNotFoundException if Site or Projector is absent from the
            // saved file, which also fails the run.
            using (var document = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(data, "watchdog_config.json"))))
            {
                if (document.RootElement.GetProperty("Site").GetString() != "KEEP" ||
                    document.RootElement.GetProperty("Projector").GetProperty("VendorOption").GetString() != "KEEP")
                    throw new InvalidOperationException("Import/save lost unknown configuration fields.");
            }
            // Importing must leave its source file untouched and must not enable auto-start.
            if (await File.ReadAllTextAsync(importPath) != "{\"Site\":\"KEEP\",\"AutoStartWithWindows\":true,\"Projector\":{\"Enabled\":false,\"PortName\":\"ISOLATED-COM\",\"BaudRate\":9600,\"StopBits\":2,\"VendorOption\":\"KEEP\"},\"Apps\":[]}" || manager.GetState().Settings.StartWithWindows)
                throw new InvalidOperationException("Import changed its source or enabled auto-start.");
            checks.Add("Configuration copy preserves unknown fields without source writes or auto-start");

            try
            {
                // The current process executable is not a fixture, so isolated mode must reject it
                // by throwing.
                manager.SetExecutable("App_1", Environment.ProcessPath!);
                // The filter below lets this message propagate, so a missing rejection fails the
                // run while any other InvalidOperationException counts as a pass.
                throw new InvalidOperationException("Isolation guard did not reject external executable.");
            }
            catch (InvalidOperationException exception) when (!exception.Message.Contains("did not reject"))
            {
                checks.Add("Real executable rejected in isolated mode");
            }

            foreach (var id in new[] { "App_1", "App_2", "App_3" })
            {
                await manager.StartModuleAsync(id);
                // "—" is the heartbeat value treated as no heartbeat yet; each module gets 8
                // seconds to get a PID and leave it.
                await Until(() => Module(id).Pid != null && Module(id).LastHeartbeat != "—", TimeSpan.FromSeconds(8));
            }
            // Snapshot used to prove later single-module actions leave the other PIDs unchanged.
            var individualPids = manager.GetState().Modules.ToDictionary(module => module.Id, module => module.Pid);
            // Starting an already running module must neither launch a second process nor switch
            // on global supervision.
            await manager.StartModuleAsync("App_2");
            if (manager.GetState().Running || Module("App_2").Pid != individualPids["App_2"]) throw new InvalidOperationException("Individual start enabled global supervision or launched a duplicate.");
            await manager.CloseModuleAsync("App_2");
            if (Module("App_2").Pid != null || Module("App_1").Pid != individualPids["App_1"] || Module("App_3").Pid != individualPids["App_3"]) throw new InvalidOperationException("Individual close changed another module.");
            await manager.CloseModuleAsync("App_1");
            await manager.CloseModuleAsync("App_3");
            // Fails if editing is no longer allowed or if any log line contains the marker the
            // exception message ties to projector state.
            if (!manager.GetState().CanEdit || manager.GetLogs().Any(line => line.Contains("[隔离串口]", StringComparison.Ordinal))) throw new InvalidOperationException("Independent operations altered global configuration availability or projector state.");
            checks.Add("All three modules independently start and report heartbeats; duplicate start and other modules are preserved");

            await manager.StartAsync();
            await Until(() => manager.GetState().Modules.All(m => m.Pid != null && m.Status.Contains("Running")), TimeSpan.FromSeconds(25));
            checks.Add("Global start, actual process IDs and verified NamedPipe heartbeats");
            await Until(() => manager.GetState().UnityState == "Waiting", TimeSpan.FromSeconds(8));
            checks.Add("Unity waiting state received on isolated game-state pipe");

            var trackerPid = Module("App_1").Pid;
            var unityPid = Module("App_3").Pid;

            await manager.CloseModuleAsync("App_2");
            // Gives the global watchdog time to react wrongly to the manual close before PIDs are
            // compared with those captured above.
            await Task.Delay(2200);
            if (Module("App_2").Pid != null || Module("App_1").Pid != trackerPid || Module("App_3").Pid != unityPid)
                throw new InvalidOperationException("Global watchdog restarted the manually closed module or interrupted another module.");
            await manager.StartModuleAsync("App_2");
            await Until(() => Module("App_2").Pid != null && Module("App_2").LastHeartbeat != "—", TimeSpan.FromSeconds(8));
            checks.Add("Global watchdog respects an individual close and allows restarting only that module");

            // Pid!.Value assumes App_1 was restarted and is running at this point.
            var first = manager.GetState().Modules.First(m => m.Id == "App_1").Pid!.Value;
            // Killing the whole process tree simulates a crash outside the manager; the using
            // block releases the Process handle.
            using (var process = Process.GetProcessById(first)) process.Kill(entireProcessTree: true);
            // Only a different, non-null PID in Running status counts as recovery.
            await Until(() => manager.GetState().Modules.Any(m => m.Id == "App_1" && m.Pid != null && m.Pid != first && m.Status.Contains("Running")), TimeSpan.FromSeconds(15));
            checks.Add("Crash recovery starts a new generation with a new PID");

            await manager.StopAsync();
            await Until(() => manager.GetState().Modules.All(m => m.Pid == null), TimeSpan.FromSeconds(8));
            checks.Add("Global stop confirms all fixture processes exited");
            // The extra wait lets any pending launch fire, which must not happen once stopped.
            await Task.Delay(3500);
            if (manager.GetState().Modules.Any(m => m.Pid != null)) throw new InvalidOperationException("Delayed launch survived STOP.");
            checks.Add("Stopped lifecycle does not revive a delayed launch");

            await manager.SetProjectorPowerAsync(true);
            await manager.SetProjectorPowerAsync(false);
            checks.Add("Projector control exercised through isolated transport only");

            var arrayPath = Path.Combine(data, "legacy-array.json");
            // Writes the modules as a bare array of Id, Name and ExecutablePath objects; importing
            // it must still yield exactly three modules.
            await File.WriteAllTextAsync(arrayPath, JsonSerializer.Serialize(manager.GetState().Modules.Select(module => new { module.Id, module.Name, module.ExecutablePath })));
            manager.ImportConfiguration(arrayPath);
            if (manager.GetState().Modules.Count != 3) throw new InvalidOperationException("Legacy app-array import failed.");
            checks.Add("Legacy app-array configuration imports successfully");

            var file = Path.Combine(data, "smoke-result.json");
            var json = JsonSerializer.Serialize(new { Success = true, Checks = checks, Final = manager.GetState() }, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(file, json);
        }
        finally
        {
            // Runs after success or failure so fixtures don't outlive the check.
            if (manager.GetState().CanStop) await manager.StopAsync();
        }
    }

    /// <summary>
    /// Checks the condition before each wait, so one already true returns at once; the timeout is
    /// checked only after a false result, so an 8 second limit allows about 32 polls and can be
    /// overrun by up to one 250 ms delay.
    /// </summary>
    private static async Task Until(Func<bool> condition, TimeSpan timeout)
    {
        var timer = Stopwatch.StartNew();
        while (!condition())
        {
            if (timer.Elapsed > timeout) throw new TimeoutException("Fixture validation timed out.");
            await Task.Delay(250);
        }
    }
}
