using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using EvreNix.Core.Models;
using Microsoft.Win32;
using WatchdogSystem;

namespace EvreNix.Windows;

/// <summary>
/// Projector, dialogs and the Windows-only parts: the Run entry, display wake and sleep reports.
/// </summary>
public sealed partial class WindowsManagerService
{
    /// <summary>
    /// PbtApmResumeAutomatic and WmQuit share 0x12 without clashing: the first is a power-broadcast
    /// wParam, the second the message posted to end the notification loop.
    /// </summary>
    private const int PbtApmSuspend = 0x4, PbtApmResumeAutomatic = 0x12, WmQuit = 0x12;
    private readonly ProjectorSupervisor _projector;
    private readonly IsolatedProjectorTransport? _isolatedTransport;
    private readonly DisplayWakeTracker _wakeTracker = new();
    private CancellationTokenSource _wakeCts = new();
    private Action<bool>? _observeSleep;
    private PowerWindow? _powerWindow;
    private int _hardwareBusy;
    private string _sleepStep = "—";

    /// <summary>
    /// Isolated mode lists one fixed name and never enumerates the machine's serial ports.
    /// </summary>
    public IReadOnlyList<string> GetPorts() => _mode == RuntimeMode.Live ? SerialPort.GetPortNames() : ["ISOLATED-COM"];

    public Task SetProjectorPowerAsync(bool on) =>
        Hardware(() => _projector.SetDesired(Projector(), on, false, on ? BringUnityToFront : null!));

    public Task ProbeProjectorAsync() => Hardware(() =>
    {
        var port = _config.Projector.PortName;
        // _isolatedTransport is set only in isolated mode, so live runs always probe the real port
        // through ProjectorSerial.
        var result = _projector.RunExclusive(() => _isolatedTransport?.Probe(port) ?? ProjectorSerial.Probe(port, Log));
        Log("Projector probe: " + JsonSerializer.Serialize(result));
        if (result.Succeeded)
        {
            // The caller reloads the settings afterwards, so the line settings that answered are kept.
            var settings = GetState().Settings;
            // In live mode SaveSettings also rewrites the Run entry from the current
            // start-with-Windows value.
            SaveSettings(settings with { Projector = settings.Projector with { BaudRate = result.BaudRate, StopBits = result.StopBits } });
        }
        return Task.CompletedTask;
    });

    private ProjectorConfig Projector()
    {
        // Each call copies the current values into a new ProjectorConfig, so settings saved later
        // reach only configs built after them.
        var p = _config.Projector;
        return new ProjectorConfig { Enabled = p.Enabled, PortName = p.PortName, BaudRate = p.BaudRate, StopBits = p.StopBits };
    }

    /// <summary>Marks the hardware busy while the action runs; STOP and START do not wait for it.</summary>
    private Task Hardware(Func<Task> action, bool wait = true)
    {
        // Counted before the task is queued, so GetState shows the hardware busy as soon as the
        // call returns.
        Interlocked.Increment(ref _hardwareBusy);
        var task = Task.Run(action).ContinueWith(done =>
        {
            // Decremented on success, fault and cancellation alike; Unwrap then hands the action's
            // own outcome to an awaiting caller.
            Interlocked.Decrement(ref _hardwareBusy);
            // An action that is not waited for has no observer, so its failure reaches only the
            // log.
            if (done.Exception is { } ex && !wait) Log("Projector action failed: " + ex.GetBaseException().Message);
            return done;
        }).Unwrap();
        return wait ? task : Task.CompletedTask;
    }

    /// <summary>After a confirmed power-on the game goes to the front (live only).</summary>
    private void BringUnityToFront()
    {
        Process? unity;
        lock (_gate) unity = Alive(_apps[2]) ? _apps[2].ProcessRef : null;
        if (unity is null || _mode != RuntimeMode.Live) return;
        // Process caches MainWindowHandle; Refresh picks up a window created since. With a zero
        // handle nothing is raised.
        unity.Refresh();
        if (unity.MainWindowHandle != IntPtr.Zero) SetForegroundWindow(unity.MainWindowHandle);
        Log("Unity brought to the front after projector ON.");
    }

    /// <summary>The entry brings the manager back at logon as it runs now: live, on the same root.</summary>
    private void SetRunEntry(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        var root = _workspace is null ? "" : $" --talrafen-root \"{_workspace.Root}\"";
        // The value name is fixed; switching off when no entry exists does not throw, because
        // DeleteValue is told not to.
        if (enabled) key.SetValue("EvreNix_OTA", $"\"{Environment.ProcessPath}\" --live{root} --autostart");
        else key.DeleteValue("EvreNix_OTA", false);
    }

    private List<(string, string)> Files(string id) => GetConfigurationFiles(id).Select(f => (f.Label, f.Path)).ToList();

    public void OpenConfigurationEditor(string moduleId, IntPtr owner)
    {
        var app = App(moduleId);
        var sets = _apps.Select((a, index) => new AppConfigFileSet { AppIndex = index, AppName = a.FriendlyName, ConfigFiles = Files(a.AppId) }).ToList();
        using var form = new ConfigEditorForm(app.FriendlyName, Files(app.AppId), app.AppId == "App_1", _apps.IndexOf(app), sets);
        // Owner wraps the caller's raw handle so the dialog is modal to that window.
        form.ShowDialog(new Owner(owner));
    }

    public void OpenParameterSync(IntPtr owner)
    {
        using var form = new SyncParamsForm(Files("App_1"), _apps[0].FriendlyName, Files("App_2"), _apps[1].FriendlyName, Files("App_3"), _apps[2].FriendlyName);
        form.ShowDialog(new Owner(owner));
    }

    private sealed class Owner(IntPtr handle) : IWin32Window
    {
        public IntPtr Handle => handle;
    }

    private void StartPowerNotifications(Action<bool>? observeSleep)
    {
        _observeSleep = observeSleep;
        // The hidden window needs its own STA thread and message loop; as a background thread it
        // never keeps the process alive.
        var thread = new Thread(() =>
        {
            var window = new PowerWindow(this);
            window.CreateHandle(new CreateParams());
            var setting = DisplayPowerNotification.SessionDisplayStatus;
            RegisterPowerSettingNotification(window.Handle, ref setting, 0);
            // Published only after registration; a stop requested before this finds no window and
            // does nothing.
            _powerWindow = window;
            // Without a form this pumps until WM_QUIT reaches the thread, which
            // StopPowerNotifications posts.
            Application.Run();
            window.DestroyHandle();
        }) { IsBackground = true, Name = "EvreNix power notifications" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    private void StopPowerNotifications()
    {
        // A message posted to the window lands in its thread's queue and ends the loop there.
        if (_powerWindow is { Handle: var handle } && handle != IntPtr.Zero) PostMessage(handle, WmQuit, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Runs on the notification thread, not under _gate.
    /// </summary>
    private void OnPowerBroadcast(int kind, IntPtr data)
    {
        if (kind == PbtApmSuspend || kind == PbtApmResumeAutomatic)
        {
            var suspending = kind == PbtApmSuspend;
            _sleepStep = suspending ? "Suspending" : "Resumed";
            Log(suspending ? "System suspending." : "System resumed.");
            // The observer gets true on suspend and false on resume.
            _observeSleep?.Invoke(suspending);
        }
        else if (kind == DisplayPowerNotification.SettingChanged && DisplayPowerNotification.TryRead(data, out var state))
        {
            // Display off cancels a wake check still running; the first On or Dimmed after it is a wake.
            if (state == DisplayPowerState.DisplayOff)
            {
                _wakeCts.Cancel();
                _wakeCts = new CancellationTokenSource();
            }
            // Read after any swap above, so a wake check started by this message is cancelled only
            // by a later display off.
            var token = _wakeCts.Token;
            // Wake checks run only while supervising; wait false leaves the message loop free and
            // sends failures to the log.
            if (_wakeTracker.Update(state) && _running)
                _ = Hardware(() => _projector.EnsureOnAfterDisplayWakeAsync(Projector(), token, BringUnityToFront), wait: false);
        }
    }

    private sealed class PowerWindow(WindowsManagerService owner) : NativeWindow
    {
        protected override void WndProc(ref Message m)
        {
            // wParam carries the broadcast kind and lParam its data; base processing always
            // follows.
            if (m.Msg == DisplayPowerNotification.Message) owner.OnPowerBroadcast((int)m.WParam, m.LParam);
            base.WndProc(ref m);
        }
    }

    [DllImport("user32.dll")] private static extern IntPtr RegisterPowerSettingNotification(IntPtr recipient, ref Guid setting, int flags);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
}

/// <summary>
/// Isolated stand-in for the serial projector: answers like the device (standby → warming → on,
/// on → cooling → standby) without a port, and logs each command, and each read whose answer
/// changed, tagged [隔离串口].
/// </summary>
internal sealed class IsolatedProjectorTransport(Action<string> log) : IProjectorTransport
{
    private readonly object _gate = new();
    private string _code = "80";
    private string? _read;
    private int _steps;

    public bool WaitForPort(ProjectorConfig config, Action<string> log, CancellationToken token) => true;

    public string ReadPowerCode(ProjectorConfig config)
    {
        lock (_gate)
        {
            // _steps counts reads: after a command the first read returns the new code and the
            // second settles it, "40" to "00", anything else to "80".
            if (_steps > 0 && --_steps == 0) _code = _code == "40" ? "00" : "80";
            // Only changed answers are logged, so repeated polls of one code stay quiet.
            if (_code != _read) log($"[隔离串口] {config.PortName} RX CR0 {_code}");
            return _read = _code;
        }
    }

    public void Send(ProjectorConfig config, string command, string action, Action<string> log)
    {
        lock (_gate)
        {
            // Example: C00 at "80" reads "40", then "00". Other commands, or these from other
            // codes, change nothing but are still acknowledged.
            if (command == "C00" && _code is "80" or "81" or "04") (_code, _steps) = ("40", 2);
            else if (command == "C01" && _code is "00" or "40") (_code, _steps) = ("20", 2);
            log($"[隔离串口] {config.PortName} TX {action} {command} ACK");
        }
    }

    public ProjectorProbeResult Probe(string portName)
    {
        lock (_gate)
        {
            // Always succeeds at 9600 with 2 stop bits and leaves the simulated state untouched,
            // so an isolated probe saves those line settings.
            log($"[隔离串口] Probe {portName} 9600 8N2 CR0 {_code}");
            return new ProjectorProbeResult
            {
                ProbedAt = DateTimeOffset.Now.ToString("o"), PortName = portName, Succeeded = true, BaudRate = 9600, StopBits = 2,
                PowerStatusResponse = _code, PowerStatusText = ProjectorSerial.DescribePower(_code), SourceStatusResponse = "1",
                Attempts = [new ProjectorProbeAttempt { BaudRate = 9600, StopBits = 2, Response = _code }]
            };
        }
    }
}
