/*
 * Supervises three modules taken from the manager defaults. It launches each configured executable
 * with its id and two pipe names in the environment, and reads heartbeat JSON lines and game-state
 * lines from those pipes. A timed loop notes exits, relaunches modules after a delay while
 * supervision is on, and ends modules whose heartbeats stopped. Module records, the running flag
 * and the typed configuration change under _gate, which the public commands, the heartbeat handler
 * and the loop all take. The configuration lives as a JSON document: setters edit it, Save writes
 * it, and Apply rebuilds the typed view and the executable paths from it.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using EvreNix.Core.Models;
using EvreNix.Core.Services;
using EvreNix.Core.Workspace;
using WatchdogSystem;

namespace EvreNix.Windows;

/// <summary>
/// The manager behind the UI: starts the three training modules, watches them through their
/// heartbeats and process handles, keeps the manager configuration and drives the projector.
/// Modules learn their id and the pipe names from the environment of their launch.
/// </summary>
public sealed partial class WindowsManagerService : IManagerService
{
    /// <summary>
    /// Refuses a data path that is, lies inside or contains the protected source, or passes through a link.
    /// </summary>
    public static void ValidateDataDirectory(string path, string protectedDirectory) => TalrafenWorkspace.Check(path, protectedDirectory);

    /// <summary>
    /// Launch puts the module id and both pipe names into each child's environment under these
    /// names.
    /// </summary>
    public const string AppIdVariable = "EVRENIX_APP_ID", HeartbeatPipeVariable = "EVRENIX_HEARTBEAT_PIPE", GameStatePipeVariable = "EVRENIX_GAME_STATE_PIPE";
    /// <summary>
    /// An exited module is relaunched RecoveryDelay later, or five times that after a failed start;
    /// heartbeats older than HeartbeatTimeout end the module; BootDelay defers a logon autostart.
    /// </summary>
    private static readonly TimeSpan RecoveryDelay = TimeSpan.FromSeconds(1), HeartbeatTimeout = TimeSpan.FromSeconds(30), BootDelay = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Counts instances in this process so each isolated instance gets distinct pipe names, for
    /// example prefix EvreNix.Isolated.4242.2 for the second instance in process 4242.
    /// </summary>
    private static int _instances;

    private readonly RuntimeMode _mode;
    private readonly string _dataDirectory, _fixturesDirectory, _heartbeatPipe, _gameStatePipe;
    /// <summary>
    /// Null without a workspace root; the configuration file and backups then sit under the data
    /// directory.
    /// </summary>
    private readonly TalrafenWorkspace? _workspace;
    private readonly object _gate = new();
    /// <summary>
    /// Holds at most 2000 timestamped lines and is guarded by its own lock, not _gate, so logging
    /// works with or without _gate held.
    /// </summary>
    private readonly List<string> _logs = [];
    /// <summary>
    /// The order comes from the manager defaults, and Stopped treats index 2 as the module whose
    /// game state is shown; ExePath starts empty until Apply fills it.
    /// </summary>
    private readonly List<AppConfig> _apps;
    /// <summary>
    /// Cancelled only by Dispose; it ends the supervision loop and both pipe listeners.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// StopAsync cancels and replaces this source, so a pending delayed autostart can never start
    /// supervision after a stop.
    /// </summary>
    private CancellationTokenSource _autostart = new();
    /// <summary>
    /// _document keeps the full JSON, including keys WatchdogConfig does not map; _config is the
    /// typed view that Apply rebuilds from it.
    /// </summary>
    private JsonObject _document = null!;
    private WatchdogConfig _config = null!;
    private bool _running;
    /// <summary>
    /// Counts StopAsync calls in progress; while it is above zero, GetState reports Transition and
    /// offers no controls.
    /// </summary>
    private int _transitions;
    private string _unityState = "—";

    public WindowsManagerService(RuntimeMode mode, string dataDirectory, string fixturesDirectory, string protectedSource,
        bool autostart, string? talrafenRoot, Action<bool>? observeSleep)
    {
        _mode = mode;
        _dataDirectory = Path.GetFullPath(dataDirectory);
        _fixturesDirectory = Path.GetFullPath(fixturesDirectory);
        _workspace = talrafenRoot is null ? null : new TalrafenWorkspace(talrafenRoot, protectedSource);
        Directory.CreateDirectory(_dataDirectory);
        // The configuration dialogs back up through ConfigBackupManager, which reads this once.
        RuntimeEnvironment.Current = new RuntimeEnvironment(_workspace?.PathFor("backups", "modules") ?? Path.Combine(_dataDirectory, "Backups"));
        // Isolated runs get pipe names of their own, so a fixture never talks to a live manager.
        var prefix = mode == RuntimeMode.Live ? "EvreNix.Watchdog" : $"EvreNix.Isolated.{Environment.ProcessId}.{Interlocked.Increment(ref _instances)}";
        _heartbeatPipe = prefix + ".Heartbeat";
        _gameStatePipe = prefix + ".GameState";
        _apps = ConfigurationStore.ManagerDefaults()["Apps"]!.AsArray().Select(row => new AppConfig
        {
            AppId = row!["AppId"]!.GetValue<string>(), FriendlyName = row["FriendlyName"]!.GetValue<string>(), ExePath = ""
        }).ToList();
        // Load must come before the projector, the listeners and the loop, since they and the
        // autostart read _config.
        Load();
        // Live mode drives a serial transport; isolated mode uses an in-process transport, also
        // kept in _isolatedTransport.
        _projector = new ProjectorSupervisor(Log, mode == RuntimeMode.Live ? new SerialProjectorTransport() : _isolatedTransport = new IsolatedProjectorTransport(Log), mode == RuntimeMode.Live ? 5000 : 200);
        // Both listeners and the loop are fire-and-forget and run until _life is cancelled.
        _ = ListenAsync(_heartbeatPipe, OnHeartbeat);
        // Each game-state line simply replaces the shown state, so the last line received wins.
        _ = ListenAsync(_gameStatePipe, line => _unityState = line.Trim());
        _ = Task.Run(SuperviseAsync);
        if (mode == RuntimeMode.Live) StartPowerNotifications(observeSleep);
        Log($"Manager ready in {mode} mode, data {_dataDirectory}.");
        if (autostart)
        {
            // Launched by Windows at logon: supervision starts by itself, after the boot delay when set.
            var token = _autostart.Token;
            _ = Task.Run(async () =>
            {
                // A cancelled delay throws and ends the task; the check below covers a stop that
                // lands after the delay finished.
                if (_config.DelayedStartAfterBoot) await Task.Delay(BootDelay, token);
                if (!token.IsCancellationRequested) await StartAsync();
            }, token);
        }
    }

    private string ConfigPath => _workspace?.ConfigPath("evrenix") ?? Path.Combine(_dataDirectory, "watchdog_config.json");

    /// <summary>
    /// Builds the whole snapshot under _gate, so module records, flags and configuration agree with
    /// one another.
    /// </summary>
    public ManagerState GetState()
    {
        lock (_gate)
        {
            var busy = _transitions > 0;
            var modules = _apps.Select(app =>
            {
                // Alive reads HasExited, so an exited process not yet collected by the loop
                // already shows no PID.
                var pid = Alive(app) ? app.ProcessRef!.Id : (int?)null;
                // A null status is derived from configuration: Not configured without an
                // executable, otherwise Stopped.
                return new ModuleState(app.AppId, app.FriendlyName, app.CurrentStatus ?? (string.IsNullOrWhiteSpace(app.ExePath) ? "Not configured" : "Stopped"),
                    _versions.GetValueOrDefault(app.AppId, "—"), pid, app.CurrentMemory ?? "0", app.LastHeartbeatTime ?? "—", app.ExePath ?? "")
                { CanControlProcess = !busy && !string.IsNullOrWhiteSpace(app.ExePath) };
            }).ToList();
            var anyProcess = modules.Any(m => m.Pid is not null);
            var projector = _config.Projector;
            // After _running come four permissions: start when idle, stopped and some module has
            // an executable; stop when idle and supervising or any process is alive; one more when
            // idle and supervising; the last when idle, stopped and no process is alive.
            return new ManagerState(_mode, _running, !_running && !busy && modules.Any(m => m.ExecutablePath.Length > 0),
                !busy && (_running || anyProcess), !busy && _running, !busy && !_running && !anyProcess,
                busy ? "Transition" : _running ? "Supervising" : "Stopped", "—", _unityState,
                _mode == RuntimeMode.Live ? _sleepStep : "系统睡眠已隔离", _hardwareBusy > 0, _dataDirectory,
                new ManagerSettings(_config.AutoStartWithWindows, _config.DelayedStartAfterBoot,
                    new ProjectorSettings(projector.Enabled, projector.PortName, projector.BaudRate, projector.StopBits)),
                modules);
        }
    }

    public IReadOnlyList<string> GetLogs()
    {
        // Returns a copy taken under the lock, so callers can enumerate it while Log appends.
        lock (_logs) return _logs.ToArray();
    }

    private void Log(string message)
    {
        lock (_logs)
        {
            _logs.Add(DateTime.Now.ToString("HH:mm:ss ") + message);
            // With 2001 entries, one RemoveRange drops the oldest one and the count returns to
            // 2000.
            if (_logs.Count > 2000) _logs.RemoveRange(0, _logs.Count - 2000);
        }
    }

    /// <summary>
    /// Does nothing when already supervising. Clearing the manual-close flags and recovery times
    /// lets every configured module launch now; modules still alive are kept.
    /// </summary>
    public async Task StartAsync()
    {
        lock (_gate)
        {
            if (_running) return;
            _running = true;
            if (_workspace is not null) ManagedStartupVerifier.ResetForStart(_workspace);
            foreach (var app in _apps.Where(a => !string.IsNullOrWhiteSpace(a.ExePath)))
            {
                app.ManuallyClosed = false;
                app.NextRecoveryAttemptUtc = DateTime.MinValue;
                // Launch swallows its errors and schedules a retry, so the loop takes over a
                // module that failed here.
                if (!Alive(app)) Launch(app);
            }
        }
        Log("Global START: supervision on.");
        // The projector request is started without waiting, so StartAsync returns before the
        // hardware answers.
        if (_config.Projector.Enabled) await Hardware(() => _projector.SetDesired(Projector(), true, false, BringUnityToFront), wait: false);
    }

    public async Task StopAsync()
    {
        Process?[] processes;
        lock (_gate)
        {
            // Flags first, under the lock the supervision loop launches under: no scheduled
            // relaunch or autostart can follow once this block is done.
            _running = false;
            _autostart.Cancel();
            _autostart = new CancellationTokenSource();
            _transitions++;
            // Handles are copied under the lock and ended outside it, because EndAsync can take up
            // to 8 s per module (3 s grace plus 5 s wait) and would otherwise block the loop and
            // heartbeats.
            processes = _apps.Select(app => app.ProcessRef).ToArray();
        }
        try
        {
            Log("Global STOP: ending supervision and modules.");
            // Modules are ended concurrently, so the whole stop takes about as long as the slowest
            // module.
            await Task.WhenAll(processes.Select(EndAsync));
            // Only modules whose process is gone are reset; a process that survived the kill wait
            // keeps its handle.
            lock (_gate)
                foreach (var app in _apps.Where(a => !Alive(a)))
                    Stopped(app, null);
            _wakeTracker.Reset();
            _unityState = "—";
            if (_config.Projector.Enabled) await Hardware(() => _projector.SetDesired(Projector(), false, false, null!), wait: false);
        }
        finally { lock (_gate) _transitions--; }
    }

    public async Task RestartAsync()
    {
        // StopAsync completes fully before StartAsync runs, and StartAsync finds _running false
        // and relaunches every configured module.
        await StopAsync();
        await StartAsync();
    }

    /// <summary>
    /// Runs synchronously and leaves _running unchanged, so without global supervision the loop
    /// will not relaunch this module after it exits.
    /// </summary>
    public Task StartModuleAsync(string moduleId)
    {
        lock (_gate)
        {
            var app = App(moduleId);
            if (Alive(app)) return Task.CompletedTask;
            if (string.IsNullOrWhiteSpace(app.ExePath)) throw new InvalidOperationException("模块尚未配置应用程序。");
            // A start by hand re-admits a module closed by hand; global supervision stays as it is.
            app.ManuallyClosed = false;
            Launch(app);
            // Launch reports failure only through a null ProcessRef, which this line turns into an
            // exception for the caller.
            if (app.ProcessRef is null) throw new InvalidOperationException(app.FriendlyName + " 启动失败，请查看运行日志。");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// ManuallyClosed stops the loop from relaunching the module; ClosingIndividually stops the
    /// loop from treating its exit as a crash while this method waits.
    /// </summary>
    public async Task CloseModuleAsync(string moduleId)
    {
        Process? process;
        AppConfig app;
        lock (_gate)
        {
            app = App(moduleId);
            app.ManuallyClosed = true;
            app.ClosingIndividually = true;
            process = app.ProcessRef;
        }
        try { await EndAsync(process); }
        finally
        {
            lock (_gate)
            {
                app.ClosingIndividually = false;
                // The record is reset only if it still holds the process ended here; one launched
                // meanwhile keeps its handle.
                if (app.ProcessRef == process) Stopped(app, "Closed");
            }
        }
        Log($"{app.FriendlyName} closed by hand.");
    }

    /// <summary>Must be called with _gate held.</summary>
    private void Launch(AppConfig app)
    {
        try
        {
            // A relative path resolves against the manager's current directory.
            var path = Path.GetFullPath(app.ExePath);
            // In isolated mode, a path outside the fixtures throws here and is handled below like
            // any start failure.
            CheckIsolation(path);
            var release = Release(app);
            // A workspace release runs in its release directory; any other executable runs in its
            // own folder.
            var info = new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = release?.Directory ?? Path.GetDirectoryName(path)! };
            info.Environment[AppIdVariable] = app.AppId;
            info.Environment[HeartbeatPipeVariable] = _heartbeatPipe;
            info.Environment[GameStatePipeVariable] = _gameStatePipe;
            if (release is not null)
            {
                // Workspace releases start the way the configuration adapters call them, and the
                // startup verifier adds the launch id its report has to carry.
                NativeRuntimeBootstrap.EnsureForRelease(release);
                ModuleConfigurationAdapters.AddManagedArguments(info, _workspace!, release.ModuleId);
                ManagedStartupVerifier.Register(_workspace!, release, info);
                // Versions are recorded only for workspace releases; Apply drops them when the
                // module's executable path changes.
                _versions[app.AppId] = release.Version;
            }
            var process = Process.Start(info) ?? throw new IOException("进程未能启动。");
            app.ProcessRef = process;
            // Each successful launch adds one, so a log line names which run of the module it was.
            app.LaunchGeneration++;
            app.LaunchTime = DateTime.UtcNow;
            // Zero means no heartbeat yet; the loop does not time out a module until its first
            // heartbeat arrives.
            app.LastHeartbeatRaw = 0;
            app.LastHeartbeatTime = null!;
            app.CurrentMemory = null!;
            app.CurrentStatus = "Starting";
            Log($"{app.FriendlyName} started, PID {process.Id}, generation {app.LaunchGeneration}.");
        }
        catch (Exception ex)
        {
            app.CurrentStatus = "Error: start failed";
            // For example, a start that fails at 10:00:00 is retried by the loop no sooner than
            // 10:00:05.
            app.NextRecoveryAttemptUtc = DateTime.UtcNow + RecoveryDelay * 5;
            Log($"{app.FriendlyName} start failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The active release counts only when its entry point is the configured executable, compared
    /// as full paths ignoring case; otherwise the module starts as a plain executable.
    /// </summary>
    private ManagedRelease? Release(AppConfig app)
    {
        if (_workspace is null) return null;
        var release = ManagedRelease.Active(_workspace, app.AppId);
        return release is not null && Path.GetFullPath(release.EntryPoint).Equals(Path.GetFullPath(app.ExePath), StringComparison.OrdinalIgnoreCase) ? release : null;
    }

    /// <summary>
    /// Release versions by module id; GetState shows a dash for modules without one.
    /// </summary>
    private readonly Dictionary<string, string> _versions = [];

    /// <summary>
    /// The watchdog cycle: notices exited modules, relaunches them under global supervision unless
    /// closed by hand, and ends a module whose heartbeats stopped.
    /// </summary>
    private async Task SuperviseAsync()
    {
        // Each pass waits 1 s in live mode or 250 ms in isolated mode, then checks every module
        // under _gate.
        while (!_life.IsCancellationRequested)
        {
            try { await Task.Delay(_mode == RuntimeMode.Live ? 1000 : 250, _life.Token); }
            catch (OperationCanceledException) { return; }
            // Hung processes are collected under the lock and ended after it, since ending one can
            // take seconds.
            var hung = new List<Process>();
            lock (_gate)
            {
                var now = DateTime.UtcNow;
                foreach (var app in _apps)
                {
                    // A module being closed individually is left to CloseModuleAsync, which does
                    // its own reset.
                    if (app.ProcessRef is { HasExited: true } && !app.ClosingIndividually)
                    {
                        Log($"{app.FriendlyName} exited (PID {app.ProcessRef.Id}).");
                        // A module closed by hand shows Closed; any other exit clears the status,
                        // which becomes Restarting below while supervision is on.
                        Stopped(app, app.ManuallyClosed ? "Closed" : null);
                        app.NextRecoveryAttemptUtc = now + RecoveryDelay;
                    }
                    // Without global supervision, or for a module closed by hand, exits are
                    // recorded but nothing is relaunched.
                    if (!_running || app.ManuallyClosed || app.ClosingIndividually || string.IsNullOrWhiteSpace(app.ExePath)) continue;
                    if (app.ProcessRef is null)
                    {
                        // Only fills an empty status, so a message such as a failed start stays
                        // visible while the retry waits.
                        app.CurrentStatus ??= "Restarting";
                        if (now >= app.NextRecoveryAttemptUtc) Launch(app);
                    }
                    else if (app.LastHeartbeatRaw != 0 && now - new DateTime(app.LastHeartbeatRaw, DateTimeKind.Utc) > HeartbeatTimeout && !app.StopUnconfirmed)
                    {
                        // For example, a last heartbeat at 10:00:00 seen by the pass at 10:00:31
                        // is 31 s old, over 30 s; StopUnconfirmed keeps the module from being
                        // queued again on every pass until its exit is noticed and Stopped clears
                        // the flag.
                        Log($"{app.FriendlyName} heartbeat lost; restarting it.");
                        app.CurrentStatus = "Error: heartbeat lost";
                        app.StopUnconfirmed = true;
                        hung.Add(app.ProcessRef);
                    }
                }
            }
            // Not awaited, so the loop keeps its rhythm while the hung processes are ended.
            foreach (var process in hung) _ = EndAsync(process);
        }
    }

    /// <summary>Must be called with _gate held.</summary>
    private void Stopped(AppConfig app, string? status)
    {
        // Clearing ProcessRef is what the loop and Alive treat as not running.
        app.ProcessRef = null;
        app.StopUnconfirmed = false;
        app.CurrentStatus = status!;
        app.CurrentMemory = null!;
        // The game state belongs to the third module, so it is cleared when that module stops.
        if (app == _apps[2]) _unityState = "—";
    }

    private static bool Alive(AppConfig app)
    {
        // HasExited throws when the Process object has no process behind it, which counts as not
        // alive.
        try { return app.ProcessRef is { HasExited: false }; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>Asks the module's window to close, then ends its process tree.</summary>
    private static async Task EndAsync(Process? process)
    {
        // CloseMainWindow returns false for a process without a main window, which then goes
        // straight to the tree kill; the caught exceptions cover a process already gone, a refused
        // kill and an exceeded wait.
        if (process is null) return;
        try
        {
            if (process.HasExited) return;
            using var grace = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            if (process.CloseMainWindow())
            {
                try { await process.WaitForExitAsync(grace.Token); return; }
                catch (OperationCanceledException) { }
            }
            process.Kill(entireProcessTree: true);
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await process.WaitForExitAsync(limit.Token);
        }
        catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException or System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Matches ids ignoring case; an unknown id throws ArgumentException to the caller.
    /// </summary>
    private AppConfig App(string moduleId) =>
        _apps.SingleOrDefault(app => string.Equals(app.AppId, moduleId, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException("未知模块 ID：" + moduleId);

    /// <summary>Accepts any number of modules on one pipe name; each sends one message per line.</summary>
    private async Task ListenAsync(string name, Action<string> onLine)
    {
        // A new server instance is created for each connection, so another module can connect
        // while earlier connections are still being read.
        while (!_life.IsCancellationRequested)
        {
            var server = new NamedPipeServerStream(name, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try { await server.WaitForConnectionAsync(_life.Token); }
            catch (Exception ex)
            {
                server.Dispose();
                if (ex is OperationCanceledException) return;
                Log($"Pipe {name} failed: {ex.Message}");
                // After a failed wait the listener pauses one second before it creates a new
                // instance.
                await Task.Delay(1000);
                continue;
            }
            // Each connection is read on its own task until the module closes its end; empty lines
            // are skipped.
            _ = Task.Run(async () =>
            {
                using (server)
                using (var reader = new StreamReader(server))
                {
                    try
                    {
                        while (await reader.ReadLineAsync(_life.Token) is { } line)
                            if (line.Length > 0) onLine(line);
                    }
                    catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
                }
            });
        }
    }

    /// <summary>
    /// Parses outside the lock; JSON that fails to parse is logged and dropped without touching any
    /// module.
    /// </summary>
    private void OnHeartbeat(string line)
    {
        HeartbeatMessage? message;
        try { message = JsonSerializer.Deserialize<HeartbeatMessage>(line); }
        catch (JsonException) { Log("Ignored a malformed heartbeat."); return; }
        lock (_gate)
        {
            // Ids match exactly here, unlike App; a message that parses to null has no id and
            // matches nothing.
            var app = _apps.FirstOrDefault(a => a.AppId == message?.AppId);
            // A heartbeat from a module that is not alive is ignored, so a late line cannot revive
            // an exited module.
            if (app is null || !Alive(app)) return;
            app.LastHeartbeatRaw = DateTime.UtcNow.Ticks;
            app.LastHeartbeatTime = DateTime.Now.ToString("HH:mm:ss");
            // Uses the reported megabytes when positive, otherwise the working set: 157286400
            // bytes / 1048576 = 150, shown as 150.
            var memory = message!.MemoryUsageMb > 0 ? message.MemoryUsageMb : app.ProcessRef!.WorkingSet64 / 1048576.0;
            app.CurrentMemory = memory.ToString("F0");
            // While a heartbeat-loss kill is pending, the error status stays instead of Running.
            if (!app.StopUnconfirmed) app.CurrentStatus = "Running";
            // A module that reports a shutdown by its own user is closed by hand: it stays closed.
            if (message.ManualShutdown && !app.ManuallyClosed)
            {
                app.ManuallyClosed = true;
                Log($"{app.FriendlyName} reported a manual shutdown.");
            }
        }
    }

    /// <summary>
    /// Without a workspace an existing manager file is read, with one the evrenix entry is read
    /// from the store; missing either way, the defaults are used.
    /// </summary>
    private void Load()
    {
        var document = _workspace is null
            ? File.Exists(ConfigPath) ? LegacyInstallDetector.ReadManager(ConfigPath) : null
            : new ConfigurationStore(_workspace).Read("evrenix")?.Content;
        Apply(document ?? ConfigurationStore.ManagerDefaults());
    }

    /// <summary>Takes a document as the configuration, filling keys it lacks from the defaults.</summary>
    private void Apply(JsonObject document)
    {
        // Defaults are merged into the given document itself, so _document afterwards carries
        // every default key.
        ConfigurationStore.AddMissing(document, ConfigurationStore.ManagerDefaults());
        var config = document.Deserialize<WatchdogConfig>() ?? new WatchdogConfig();
        lock (_gate)
        {
            _document = document;
            _config = config;
            foreach (var app in _apps)
            {
                // A module without a matching row ends up with an empty executable path, which
                // means not configured.
                var row = config.Apps.FirstOrDefault(r => r.AppId == app.AppId);
                // A version belongs to the executable it was launched from.
                if ((row?.ExePath ?? "") != app.ExePath) _versions.Remove(app.AppId);
                app.ExePath = row?.ExePath ?? "";
                // A blank friendly name in the file keeps the current one.
                if (!string.IsNullOrWhiteSpace(row?.FriendlyName)) app.FriendlyName = row.FriendlyName;
            }
        }
    }

    /// <summary>
    /// Writes a deep copy and then applies that copy, so _document becomes exactly what was saved,
    /// defaults included.
    /// </summary>
    private void Save()
    {
        var document = (JsonObject)_document.DeepClone();
        if (_workspace is null)
            TalrafenWorkspace.AtomicWrite(ConfigPath, document.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        else
        {
            var store = new ConfigurationStore(_workspace);
            var current = store.Read("evrenix");
            // Passes the revision and schema version of the stored entry, or 0 and 1 when there is
            // none.
            store.Save("evrenix", document, current?.Revision ?? 0, current?.SchemaVersion ?? 1);
        }
        Apply(document);
    }

    /// <summary>
    /// The isolation check runs before anything changes, so a refused path leaves the configuration
    /// untouched.
    /// </summary>
    public void SetExecutable(string moduleId, string path)
    {
        var full = Path.GetFullPath(path);
        CheckIsolation(full);
        var app = App(moduleId);
        if (_document["Apps"] is not JsonArray apps) _document["Apps"] = apps = [];
        var row = apps.OfType<JsonObject>().FirstOrDefault(r => r["AppId"]?.ToString() == app.AppId);
        // Creates the module's row when the file lacks one, so a path can be set on a fresh
        // configuration.
        if (row is null) apps.Add(row = new JsonObject { ["AppId"] = app.AppId, ["FriendlyName"] = app.FriendlyName });
        row["ExePath"] = full;
        Save();
        Log($"{app.FriendlyName} executable set to {full}.");
    }

    private void CheckIsolation(string path)
    {
        if (_mode == RuntimeMode.Isolated && !TalrafenWorkspace.Within(path, _fixturesDirectory))
            throw new InvalidOperationException("隔离模式只允许运行测试夹具目录内的程序：" + path);
    }

    public void SaveSettings(ManagerSettings settings)
    {
        _document["AutoStartWithWindows"] = settings.StartWithWindows;
        _document["DelayedStartAfterBoot"] = settings.BootDelay;
        // A missing or non-object Projector entry is replaced by an empty object before its keys
        // are written.
        if (_document["Projector"] is not JsonObject projector) _document["Projector"] = projector = [];
        projector["Enabled"] = settings.Projector.Enabled;
        projector["PortName"] = settings.Projector.PortName;
        projector["BaudRate"] = settings.Projector.BaudRate;
        projector["StopBits"] = settings.Projector.StopBits;
        Save();
        // The Windows start entry is touched only in live mode; isolated runs change only the
        // file.
        if (_mode == RuntimeMode.Live) SetRunEntry(settings.StartWithWindows);
        Log("Settings saved.");
    }

    public void ImportConfiguration(string path)
    {
        // The manager's own file (a workspace import) is a reload, never a copy onto itself.
        if (Path.GetFullPath(path).Equals(ConfigPath, StringComparison.OrdinalIgnoreCase))
        {
            Load();
            Log("Configuration reloaded.");
            return;
        }
        // Another file replaces the whole document; Save then fills any missing keys from the
        // defaults.
        var imported = LegacyInstallDetector.ReadManager(path);
        // A copy never turns on start with Windows.
        imported["AutoStartWithWindows"] = false;
        _document = imported;
        Save();
        if (_mode == RuntimeMode.Live) SetRunEntry(false);
        Log("Configuration imported from " + path + ".");
    }

    /// <summary>
    /// Returns only files that exist: the central file when the workspace has a current release,
    /// otherwise candidates beside the executable, such as Game_Data\StreamingAssets\config.json
    /// for the third module's Game.exe.
    /// </summary>
    public IReadOnlyList<ConfigurationFile> GetConfigurationFiles(string moduleId)
    {
        var app = App(moduleId);
        // A versioned module is configured centrally, at the path exactly as the workspace gives it.
        if (_workspace is not null && File.Exists(_workspace.CurrentPath(app.AppId)))
            return [new ConfigurationFile("集中配置", _workspace.ConfigPath(app.AppId))];
        if (string.IsNullOrWhiteSpace(app.ExePath)) return [];
        var directory = Path.GetDirectoryName(Path.GetFullPath(app.ExePath))!;
        string[] candidates = app.AppId switch
        {
            "App_1" => ["balltracker_config.json", Path.Combine("Talrafen Ai", "config", "balltracker_config.json"), "config.json"],
            "App_2" => ["config.json", "tcp_config.json", "modes.json"],
            _ => [Path.Combine(Path.GetFileNameWithoutExtension(app.ExePath) + "_Data", "StreamingAssets", "config.json")]
        };
        return candidates.Select(name => Path.Combine(directory, name)).Where(File.Exists)
            .Select(file => new ConfigurationFile(Path.GetFileName(file), file)).ToList();
    }

    /// <summary>
    /// Backs up each file that GetConfigurationFiles returns; with none, only the log line is
    /// written.
    /// </summary>
    public void BackupModuleConfiguration(string moduleId)
    {
        var app = App(moduleId);
        foreach (var file in GetConfigurationFiles(moduleId))
            ConfigBackupManager.Backup(file.Path, app.FriendlyName);
        Log($"{app.FriendlyName} configuration backed up.");
    }

    /// <summary>
    /// Stops supervision and pending autostarts under _gate so the loop launches nothing more, then
    /// cancels the listeners and the loop.
    /// </summary>
    public void Dispose()
    {
        Process?[] processes;
        lock (_gate)
        {
            _running = false;
            _autostart.Cancel();
            processes = _apps.Select(app => app.ProcessRef).ToArray();
        }
        _life.Cancel();
        _projector.Cancel();
        if (_mode == RuntimeMode.Live) StopPowerNotifications();
        // Live modules keep running without the manager; isolated fixtures end with it.
        // Off the caller's context: the host disposes on the UI thread, which this wait blocks.
        if (_mode == RuntimeMode.Isolated) Task.Run(() => Task.WhenAll(processes.Select(EndAsync))).Wait(TimeSpan.FromSeconds(10));
    }
}
