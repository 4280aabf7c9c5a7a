/*
 * Drives WindowsManagerService in isolated mode against real fixture processes, covering global
 * start, watchdog restarts of killed modules, stop, per-module start and close, autostart, and
 * disposal under a stalled synchronization context. Further tests check that saved settings and
 * imports keep unknown JSON fields, where each module's configuration files are found, backups,
 * projector power and probing over the isolated transport, a managed workspace release passing the
 * startup check, and modules that cannot start. Managers come from the shared ManagerFixture,
 * which disposes them, and tests mostly wait on state with Until rather than fixed sleeps.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using EvreNix.Core.Models;
using EvreNix.Core.Workspace;
using EvreNix.Windows;
using Xunit;
using static EvreNix.Tests.Manager.ManagerFixture;

namespace EvreNix.Tests.Manager;

/// <summary>
/// The manager in isolated mode with stand-in modules: real processes, real named pipes.
/// </summary>
public sealed class WindowsManagerServiceTests(ManagerFixture f) : IClassFixture<ManagerFixture>
{
    /// <summary>
    /// A module counts as running only when it has a pid, a Running status and a heartbeat other
    /// than the dash, so this waits until each module has reported over its pipe.
    /// </summary>
    private static bool AllRunning(WindowsManagerService m) =>
        m.GetState().Modules.All(x => x.Pid != null && x.Status.Contains("Running") && x.LastHeartbeat != "—");

    [Fact]
    public async Task GlobalStartSupervisesEveryModuleOverThePipes()
    {
        var m = f.Configured();
        await m.StartAsync();
        // Allows 25 s so that all three fixtures can start and send a first heartbeat.
        await Until(() => AllRunning(m), 25);
        // The unity module's state is reported separately: it reads Waiting once that module is
        // up, and returns to the dash after the module is closed.
        await Until(() => m.GetState().UnityState == "Waiting");
        var state = m.GetState();
        Assert.True(state.Running);
        // Settings are not editable while supervision runs.
        Assert.False(state.CanEdit);
        Assert.All(state.Modules, x => Assert.False(Exited(x.Pid!.Value)));
        await m.CloseModuleAsync("App_3");
        Assert.Equal("—", m.GetState().UnityState);
    }

    [Fact]
    public async Task KilledModuleComesBackWithNewPidWhileOneClosedByHandStaysClosed()
    {
        var m = f.Configured();
        await m.StartAsync();
        await Until(() => AllRunning(m), 25);
        // Closing App_2 by hand first lets the test show that supervision relaunches crashed
        // modules but leaves hand-closed ones closed.
        await m.CloseModuleAsync("App_2");
        var first = Module(m, "App_1").Pid!.Value;
        // Killing the whole process tree acts as a crash, after which the watchdog must relaunch
        // App_1 under a different pid.
        using (var process = Process.GetProcessById(first)) process.Kill(entireProcessTree: true);
        await Until(() => Module(m, "App_1") is { Pid: int pid, Status: var status } && pid != first && status.Contains("Running"), 15);
        // App_2 has no process until it is started again by hand, and its heartbeat then confirms
        // it is connected.
        Assert.Null(Module(m, "App_2").Pid);
        await m.StartModuleAsync("App_2");
        await Until(() => Module(m, "App_2").LastHeartbeat != "—");
    }

    [Fact]
    public async Task StopEndsEveryModuleAndCancelsAScheduledRelaunch()
    {
        var m = f.Configured();
        await m.StartAsync();
        await Until(() => AllRunning(m), 25);
        var pids = m.GetState().Modules.Select(x => x.Pid!.Value).ToArray();
        using (var process = Process.GetProcessById(pids[0])) process.Kill();
        // The watchdog has noticed the crash and scheduled the relaunch.
        await Until(() => Module(m, "App_1").Status == "Restarting");
        // Stop is called while the relaunch is pending, so it must end every recorded pid and also
        // cancel the scheduled start.
        await m.StopAsync();
        Assert.All(pids, pid => Assert.True(Exited(pid)));
        // The 2.5 s wait gives an uncancelled relaunch time to produce a pid, which the next
        // assertion would catch.
        await Task.Delay(2500);
        Assert.All(m.GetState().Modules, x => Assert.Null(x.Pid));
        Assert.True(m.GetState() is { Running: false, CanEdit: true, CanStart: true });
    }

    [Fact]
    public async Task IndividualStartAndCloseLeaveSupervisionAndOtherModulesAlone()
    {
        var m = f.Configured();
        // Starting modules one by one does not turn supervision on, so Running stays false below.
        await m.StartModuleAsync("App_1");
        await m.StartModuleAsync("App_2");
        await Until(() => Module(m, "App_1").LastHeartbeat != "—" && Module(m, "App_2").LastHeartbeat != "—");
        var (tracker, machine) = (Module(m, "App_1").Pid, Module(m, "App_2").Pid!.Value);
        // Starting a module that is already running keeps its process, so the pid stays the same.
        await m.StartModuleAsync("App_2");
        Assert.Equal(machine, Module(m, "App_2").Pid);
        Assert.False(m.GetState().Running);
        await m.CloseModuleAsync("App_2");
        Assert.Null(Module(m, "App_2").Pid);
        Assert.True(Exited(machine));
        // Closing App_2 leaves App_1's process untouched.
        Assert.Equal(tracker, Module(m, "App_1").Pid);
        await m.CloseModuleAsync("App_1");
        Assert.True(m.GetState().CanEdit);
        // No projector command is sent here, so no log line carries the tag that the isolated
        // projector transport writes.
        Assert.DoesNotContain(m.GetLogs(), line => line.Contains("[隔离串口]"));
    }

    [Fact]
    public async Task AutostartStartsSupervisionByItself()
    {
        var data = f.NewDirectory();
        // The first manager saves the three executable paths into this data folder and is then
        // disposed; the second one, built on the same folder with autostart on, starts supervision
        // without a call to StartAsync.
        f.Configured(data).Dispose();
        var m = f.Manager(data, autostart: true);
        await Until(() => AllRunning(m), 25);
        Assert.True(m.GetState().Running);
    }

    [Fact]
    public async Task DisposeEndsTheFixturesWithoutWaitingOnTheCallersContext()
    {
        var m = f.Configured();
        await m.StartModuleAsync("App_1");
        // The current context is kept so that the finally block can restore it even if Dispose
        // throws.
        var (pid, clock, context) = (Module(m, "App_1").Pid!.Value, Stopwatch.StartNew(), SynchronizationContext.Current);
        // Like the UI thread the host disposes on: nothing posted to it runs during the call.
        SynchronizationContext.SetSynchronizationContext(new Stalled());
        try { m.Dispose(); }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
        Assert.True(Exited(pid));
        // Dispose must end the process within 5 s while nothing posted to the context runs, so its
        // shutdown cannot depend on continuations that resume on the caller's context.
        Assert.InRange(clock.Elapsed.TotalSeconds, 0, 5);
    }

    /// <summary>
    /// Post drops every callback, so an await that resumes on the captured context would never
    /// continue.
    /// </summary>
    private sealed class Stalled : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) { }
    }

    [Fact]
    public void SetExecutableSavesAtOnceAndRefusesFilesOutsideTheFixtures()
    {
        var data = f.NewDirectory();
        var m = f.Manager(data);
        m.SetExecutable("App_2", f.Exe("machine"));
        // SetExecutable writes watchdog_config.json at once, storing the path as ExePath in
        // App_2's entry of the Apps array.
        Assert.Equal(f.Exe("machine"), Saved(data)["Apps"]!.AsArray().Single(a => a!["AppId"]!.ToString() == "App_2")!["ExePath"]!.ToString());
        // The test host's own executable lies outside the fixtures folder, so it is refused and
        // App_1's path stays empty.
        Assert.Throws<InvalidOperationException>(() => m.SetExecutable("App_1", Environment.ProcessPath!));
        Assert.Equal("", Module(m, "App_1").ExecutablePath);
    }

    [Fact]
    public void SaveSettingsPersistsAndKeepsUnknownFields()
    {
        var data = f.NewDirectory();
        // Fields the manager does not model, at the top level and inside Projector, must survive a
        // save.
        File.WriteAllText(Path.Combine(data, "watchdog_config.json"), """{"Site":"KEEP","Projector":{"VendorOption":"KEEP"},"Apps":[]}""");
        var settings = new ManagerSettings(true, true, new ProjectorSettings(true, "ISOLATED-COM", 19200, 1));
        // Isolated mode touches no registry (which would throw here).
        f.Manager(data).SaveSettings(settings);
        Assert.Equal("KEEP", Saved(data)["Site"]!.ToString());
        Assert.Equal("KEEP", Saved(data)["Projector"]!["VendorOption"]!.ToString());
        // A new manager over the same folder reads back settings equal to those saved.
        Assert.Equal(settings, f.Manager(data).GetState().Settings);
    }

    [Fact]
    public void ImportCopiesAConfigKeepingUnknownFieldsWithoutAutoStartOrSourceWrites()
    {
        var data = f.NewDirectory();
        var m = f.Manager(data);
        var source = Path.Combine(f.NewDirectory(), "import.json");
        // The source turns AutoStartWithWindows on and carries unknown fields, both at the top
        // level and inside Projector.
        const string text = """{"Site":"KEEP","AutoStartWithWindows":true,"Projector":{"Enabled":false,"PortName":"ISOLATED-COM","BaudRate":9600,"StopBits":2,"VendorOption":"KEEP"},"Apps":[]}""";
        File.WriteAllText(source, text);
        m.ImportConfiguration(source);
        // Import only reads the source, so its text is unchanged.
        Assert.Equal(text, File.ReadAllText(source));
        // Start-with-Windows is not taken from an import: it is false in state and saved as false.
        Assert.False(m.GetState().Settings.StartWithWindows);
        Assert.Equal("ISOLATED-COM", m.GetState().Settings.Projector.PortName);
        // An empty Apps array still gives the three fixed modules, in order.
        Assert.Equal(["App_1", "App_2", "App_3"], m.GetState().Modules.Select(x => x.Id));
        Assert.Equal("KEEP", Saved(data)["Site"]!.ToString());
        Assert.Equal("KEEP", Saved(data)["Projector"]!["VendorOption"]!.ToString());
        Assert.False(Saved(data)["AutoStartWithWindows"]!.GetValue<bool>());
    }

    [Fact]
    public void ImportOfItsOwnFileIsAReload()
    {
        var data = f.NewDirectory();
        var m = f.Manager(data);
        m.SaveSettings(new ManagerSettings(false, false, new ProjectorSettings(false, "COM6", 9600, 2)));
        var own = Path.Combine(data, "watchdog_config.json");
        const string text = """{"DelayedStartAfterBoot":true,"Apps":[]}""";
        // The manager's own file is overwritten directly, after the save, with content the manager
        // has not written.
        File.WriteAllText(own, text);
        // Importing that same file acts as a reload: BootDelay comes from DelayedStartAfterBoot,
        // and the file keeps exactly the text written to it.
        m.ImportConfiguration(own);
        Assert.True(m.GetState().Settings.BootDelay);
        Assert.Equal(text, File.ReadAllText(own));
    }

    [Fact]
    public void ConfigurationFilesAreTheModulesOwnOrTheCentralPath()
    {
        var dir = f.NewDirectory();
        // This local helper writes "{}" to a path under dir and returns that path; because it
        // shadows File, the body uses System.IO.File by its full name.
        string File(params string[] parts)
        {
            var path = Path.Combine([dir, .. parts]);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            System.IO.File.WriteAllText(path, "{}");
            return path;
        }
        var m = f.Manager();
        m.SetExecutable("App_1", Path.Combine(dir, "BallTracker.exe"));
        m.SetExecutable("App_2", Path.Combine(dir, "BallMachine.exe"));
        m.SetExecutable("App_3", Path.Combine(dir, "Game.exe"));
        // The tracker's files are balltracker_config.json and config.json, and the machine shares
        // that config.json and adds tcp_config.json; Assert.Equal on sequences also checks their
        // order.
        string[] tracker = [File("balltracker_config.json"), File("config.json")];
        string[] machine = [tracker[1], File("tcp_config.json")];
        // Game.exe's configuration is looked up under Game_Data/StreamingAssets beside the
        // executable.
        var unity = File("Game_Data", "StreamingAssets", "config.json");
        Assert.Equal(tracker, m.GetConfigurationFiles("App_1").Select(x => x.Path));
        Assert.Equal(machine, m.GetConfigurationFiles("App_2").Select(x => x.Path));
        Assert.Equal([unity], m.GetConfigurationFiles("App_3").Select(x => x.Path));

        // A versioned module of a workspace is configured centrally.
        var workspace = new TalrafenWorkspace(Path.Combine(f.NewDirectory(), "Talrafen Ai"), ProtectedSource);
        workspace.Initialize();
        // Writing the current-version file makes balltracker a versioned module of the workspace,
        // so only the central path is reported for App_1.
        System.IO.File.WriteAllText(workspace.CurrentPath("balltracker"), "{}");
        var central = f.Manager(talrafenRoot: workspace.Root);
        Assert.Equal([workspace.ConfigPath("App_1")], central.GetConfigurationFiles("App_1").Select(x => x.Path));
    }

    [Fact]
    public void BackupCopiesEachConfigurationFileOfTheModule()
    {
        var dir = f.NewDirectory();
        var marker = Guid.NewGuid().ToString();
        File.WriteAllText(Path.Combine(dir, "tcp_config.json"), $$"""{"marker":"{{marker}}"}""");
        var m = f.Manager();
        m.SetExecutable("App_2", Path.Combine(dir, "BallMachine.exe"));
        // The backup copy is named like tcp_config_<suffix>.json, which the search pattern below
        // matches.
        m.BackupModuleConfiguration("App_2");
        // Backups land under the data folder of whichever manager first set the backup folder.
        Assert.Contains(Directory.GetFiles(Path.GetDirectoryName(f.Scratch)!, "tcp_config_*.json", SearchOption.AllDirectories), file => File.ReadAllText(file).Contains(marker));
    }

    [Fact]
    public async Task ProjectorPowerGoesThroughTheIsolatedTransport()
    {
        var m = f.Manager();
        // The task is not awaited yet, so HardwareBusy can be observed while the command is still
        // in flight.
        var on = m.SetProjectorPowerAsync(true);
        Assert.True(m.GetState().HardwareBusy);
        // WaitAsync limits each step to 10 s instead of letting a stuck call hang the run.
        await on.WaitAsync(TimeSpan.FromSeconds(10));
        await m.SetProjectorPowerAsync(false).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(m.GetState().HardwareBusy);
        var logs = m.GetLogs();
        // The command sent for power on must appear in a log line carrying the isolated
        // transport's tag.
        Assert.Contains(logs, line => line.Contains("[隔离串口]") && line.Contains("C00"));
        Assert.Contains(logs, line => line.Contains("Projector ON confirmed"));
        Assert.Contains(logs, line => line.Contains("Projector OFF confirmed"));
    }

    [Fact]
    public async Task ProbeWritesTheAnsweringLineSettingsBack()
    {
        var data = f.NewDirectory();
        var m = f.Manager(data);
        // Saved with 19200 baud and one stop bit; the probe finds the line answering at 9600 baud
        // with two stop bits and stores that both in state and in the file.
        m.SaveSettings(new ManagerSettings(false, false, new ProjectorSettings(false, "ISOLATED-COM", 19200, 1)));
        await m.ProbeProjectorAsync();
        Assert.Equal((9600, 2), (m.GetState().Settings.Projector.BaudRate, m.GetState().Settings.Projector.StopBits));
        Assert.Equal(9600, Saved(data)["Projector"]!["BaudRate"]!.GetValue<int>());
        Assert.Contains(m.GetLogs(), line => line.Contains("[隔离串口] Probe"));
    }

    [Fact]
    public async Task WorkspaceReleaseStartsManagedAndPassesTheStartupCheck()
    {
        var workspace = new TalrafenWorkspace(Path.Combine(f.NewDirectory(), "Talrafen Ai"), ProtectedSource);
        workspace.Initialize();
        // Builds a release of the tracker fixture in the workspace with startup reporting turned
        // on.
        var release = Windows.WindowsKit.Release(workspace, "balltracker", startupReport: true);
        // Stores a config with camera index 2, which the running fixture later writes into
        // fixture-context.json.
        new ConfigurationStore(workspace).Save("balltracker", StrictJson.Object("""{"camera":{"index":2}}"""), 0, 1);
        var m = f.Manager(talrafenRoot: workspace.Root);
        // Activation hands the release's entry point to the callback, which points App_1 at it,
        // and records the executable in the evrenix config.
        release.Activate(workspace, path => m.SetExecutable("App_1", path));
        Assert.Contains("EvreNix.TestApp.exe", File.ReadAllText(workspace.ConfigPath("evrenix")));

        await m.StartAsync();
        await Until(() => Module(m, "App_1").Status.Contains("Running"), 25);
        // The verifier maps each workspace module id to its legacy App id to find the pid that the
        // manager reports.
        await ManagedStartupVerifier.VerifyAsync(workspace, [release],
            id => m.GetState().Modules.Single(x => x.Id == TalrafenWorkspace.Module(id).LegacyId).Pid, CancellationToken.None, TimeSpan.FromSeconds(10));
        var context = JsonNode.Parse(File.ReadAllText(workspace.PathFor("data", "BallTracker", "fixture-context.json")))!;
        Assert.Equal(2, context["CameraIndex"]!.GetValue<int>());
        Assert.Equal("2.0.0", Module(m, "App_1").Version);
        m.SetExecutable("App_1", f.Exe("tracker"));
        // Once App_1 points at a plain fixture executable, it is no longer a managed release and
        // its version falls back to the dash.
        Assert.Equal("—", Module(m, "App_1").Version);
    }

    [Fact]
    public async Task AModuleThatCannotStartShowsAnErrorAndNoProcess()
    {
        var m = f.Manager();
        // With no executable set, the start fails at once; GetResult rethrows the exception itself
        // rather than an AggregateException.
        Assert.Throws<InvalidOperationException>(() => m.StartModuleAsync("App_1").GetAwaiter().GetResult());
        // Only the known module ids are accepted.
        Assert.Throws<ArgumentException>(() => m.SetExecutable("App_9", f.Exe("tracker")));
        m.SetExecutable("App_1", Path.Combine(f.NewDirectory(), "Missing.exe"));
        Assert.Throws<InvalidOperationException>(() => m.StartModuleAsync("App_1").GetAwaiter().GetResult());
        // Under global start the same failure does not throw: the module shows an Error status
        // with no pid, and a log line records the failed start.
        await m.StartAsync();
        Assert.True(Module(m, "App_1") is { Pid: null, Status: var status } && status.Contains("Error"));
        Assert.Contains(m.GetLogs(), line => line.Contains("start failed"));
    }
}
