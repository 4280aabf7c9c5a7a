/*
 * Drives the main window's update activation, tracker calibration and mode labels. Activation
 * commands call the optional activation service, then RefreshActivationProperties re-raises the
 * computed status properties and the commands' CanExecute. Those properties read the service's
 * status through SafeActivationStatus, which turns any exception into a placeholder value.
 * Calibration runs as follows: FindCalibrator picks the executable and CalibratorTarget picks the
 * arguments and the config file. CalibrateTrackerCoreAsync then launches the process, registers
 * its PID with the manager, and polls the config hash to restart the tracker whenever the file
 * changes.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using EvreNix.Core;
using EvreNix.Core.Activation;
using EvreNix.Core.Models;
using EvreNix.Core.Services;
using EvreNix.Core.Workspace;
using EvreNix.Updates;
using EvreNix.Wpf.Services;

namespace EvreNix.Wpf.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable {
    /// <summary>
    /// Optional service; the commands that use it are gated by CanActivateUpdates, and the status
    /// properties reach it only through SafeActivationStatus.
    /// </summary>
    private readonly IUpdateActivationService? _activation;
    private const string TrackerId = "App_1";
    private const string CourtId = "App_3";
    private readonly IManagerService _manager;
    private readonly ILocalUpdateService _updates;
    private readonly INavigationService _navigation;
    private readonly IDesktopDialogs _dialogs;
    private readonly IWorkspaceSession _workspace;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private string? _preparedModuleId;

    [ObservableProperty] private ManagerState _state;
    [ObservableProperty] private bool isError;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool startWithWindows;

    [ObservableProperty]
    private bool bootDelay;
    [ObservableProperty] private bool projectorEnabled;
    [ObservableProperty] private double installProgress;
    [ObservableProperty] private ModuleCardViewModel? selectedUpgradeModule;
    [ObservableProperty]
    private bool replaceLegacyConfiguration;
    private LegacyInstallation? _legacyInstallation;
    private ProductCatalog? _productCatalog;
    [ObservableProperty] private ProductDefinition? selectedProduct;
    private ManagedRelease? _preparedManagedRelease;
    private bool _managedConfigurationReady;
    private CatalogRelease? _downloadedRelease;
    private string? _downloadedPath;
    [ObservableProperty] private CatalogRelease? selectedRelease;
    [ObservableProperty] private ModuleCardViewModel? selectedConfigModule;

    [RelayCommand(CanExecute = nameof(CanActivateUpdates))]
    private void GenerateActivationChallenge() {
        // A thrown exception becomes the message text instead of propagating, and the bound
        // properties are refreshed whether or not generation succeeded.
        try { _activation.GenerateChallenge(); ActivationMessage = "ActivationChallengeCreated"; }
        catch (Exception ex) { ActivationMessage = ex.Message; }
        RefreshActivationProperties();
    }

    [RelayCommand]
    private void CopyActivationChallenge() {
        // An empty challenge means there is no status or no challenge, so the copy is skipped and
        // the clipboard keeps its current content.
        if (ActivationChallenge.Length > 0) Clipboard.SetText(ActivationChallenge);
    }

    [RelayCommand(CanExecute = nameof(CanActivateUpdates))]
    private async Task RefreshActivationStatusAsync() => await Run(async () => {
        await _activation.RefreshAsync();
        RefreshActivationProperties();
    }, "ActivationStatusRefreshed");

    [RelayCommand(CanExecute = nameof(CanActivateUpdates))]
    private async Task ApplyActivationCodeAsync() => await Run(async () => {
        await _activation.ActivateAsync(ActivationCode);
        // Reached only when ActivateAsync completes without throwing, so a rejected code stays in
        // the box for correction.
        ActivationCode = string.Empty;
        ActivationMessage = "ActivationSucceeded";
        RefreshActivationProperties();
    }, "ActivationSucceeded");

    /// <summary>
    /// With no activation service this returns an already-faulted task instead of throwing
    /// synchronously, so callers see the InvalidOperationException where they await it.
    /// </summary>
    private Task EnsureUpdatePermissionAsync(CancellationToken token = default) =>
        _activation?.EnsureCanUpdateAsync(token)
        ?? Task.FromException(new InvalidOperationException("ActivationUnavailable"));
    /// <summary>
    /// These properties are computed on read, not stored, so they must be raised by hand after
    /// every service call, together with the CanExecute state of the three activation commands.
    /// </summary>
    private void RefreshActivationProperties() {
        OnPropertyChanged(nameof(CanUpdateSoftware)); OnPropertyChanged(nameof(ActivationStatus));
        OnPropertyChanged(nameof(ActivationDeadline)); OnPropertyChanged(nameof(ActivationTimeSource));
        OnPropertyChanged(nameof(ActivationChallenge)); OnPropertyChanged(nameof(ActivationChallengeExpiry));
        GenerateActivationChallengeCommand.NotifyCanExecuteChanged();
        ApplyActivationCodeCommand.NotifyCanExecuteChanged();
        RefreshActivationStatusCommand.NotifyCanExecuteChanged();
    }
    // Defensive: a status read must never be able to break the session.
    private UpdateActivationStatus? SafeActivationStatus {
        // Any exception, like a missing service, yields null, and each property below then falls
        // back to its placeholder text.
        get { try { return _activation?.Status; } catch { return null; } }
    }
    public bool CanUpdateSoftware => SafeActivationStatus?.CanUpdate == true;
    public string ActivationStatus => SafeActivationStatus?.State ?? "ActivationUnavailable";
    public string ActivationDeadline {
        get {
            var status = SafeActivationStatus;
            // A DeadlineUtc equal to DateTimeOffset.MinValue counts as no deadline and shows a
            // dash. Otherwise the service's NextActivationDate text wins, and the raw deadline is
            // formatted in local time only when that text is null.
            return status is not null && status.DeadlineUtc > DateTimeOffset.MinValue
                ? status.NextActivationDate ?? status.DeadlineUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : "—";
        }
    }
    public string ActivationTimeSource => SafeActivationStatus?.TimeSource ?? "LocalClock";
    public string ActivationChallenge => SafeActivationStatus?.Challenge ?? string.Empty;
    public string ActivationChallengeExpiry => SafeActivationStatus?.ChallengeExpiresUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "—";

    private bool CanActivateUpdates() => !IsBusy && _activation is not null;

    /// <summary>
    /// Needs an idle view model, a state that can stop, and a tracker module whose executable path
    /// is non-empty.
    /// </summary>
    private bool CanCalibrateTracker() =>
        !IsBusy && State.CanStop && State.Modules.Any(m => m.Id == TrackerId && m.ExecutablePath.Length > 0);

    private void NotifyCalibrationCommands() {
        CalibrateTrackerCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanCalibrateTracker))]
    private async Task CalibrateTrackerAsync() => await Run(CalibrateTrackerCoreAsync, "CalibrateTrackerDone");

    /// <summary>
    /// Reads fresh state from the manager on every call; SingleOrDefault throws if two modules
    /// share the id.
    /// </summary>
    private ModuleState? Module(string id) =>
        _manager.GetState().Modules.SingleOrDefault(m => m.Id == id);

    /// <summary>
    /// Candidates are tried in order: the workspace's calibrator path, the workspace's tools
    /// folder, then the tools folder under the application base directory. The first existing file
    /// wins. The error names the folder of the first candidate, which is the workspace path
    /// whenever a workspace is active.
    /// </summary>
    private string FindCalibrator() {
        var candidates = new List<string>();
        var active = _workspace.Active;
        if (active is not null) {
            candidates.Add(active.CalibratorPath);
            candidates.Add(active.PathFor(new[] { "tools", "BallCalibrator", "BallCalibrator.exe" }));
        }
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "tools", "BallCalibrator", "BallCalibrator.exe"));
        return candidates.FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException("未找到 BallCalibrator.exe，请将其放到 " + Path.GetDirectoryName(candidates[0]));
    }

    /// <summary>
    /// Returns the command-line arguments for the calibrator plus the config path that the polling
    /// loop watches for changes.
    /// </summary>
    private (string[], string) CalibratorTarget() {
        var files = _manager.GetConfigurationFiles(TrackerId);
        var active = _workspace.Active;
        if (active is not null) {
            // The workspace-owned config is passed as --talrafen-root only when the manager also lists
            // that exact path for the tracker. Otherwise it falls back to --config with a file
            // from the manager's list.
            var central = active.ConfigPath(TrackerId);
            if (central is not null && files.Any(f => f.Path == central))
                return (new[] { "--talrafen-root", active.Root }, central);
        }
        // Prefers balltracker_config.json over config.json, comparing file names
        // case-insensitively; if neither is listed, calibration fails before any process starts.
        var file = files.FirstOrDefault(f => Path.GetFileName(f.Path).Equals("balltracker_config.json", StringComparison.OrdinalIgnoreCase))
            ?? files.FirstOrDefault(f => Path.GetFileName(f.Path).Equals("config.json", StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException("未找到 BallTracker 配置文件。");
        return (new[] { "--config", file.Path }, file.Path);
    }

    private static string? HashFile(string path) {
        try {
            // Sharing ReadWrite and Delete lets the hash be read while the calibrator is writing
            // or replacing the file; IO and access errors return null, which the loop treats as no
            // change.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private async Task CalibrateTrackerCoreAsync() {
        var executable = FindCalibrator();
        var (arguments, config) = CalibratorTarget();
        var info = new System.Diagnostics.ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(executable)! };
        // Each argument is added separately, so the runtime quotes paths that contain spaces.
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(info) ?? throw new InvalidOperationException("BallCalibrator 未能启动。");
        // The manager is told the calibrator's PID, and the finally block clears it however the
        // loop ends, including on exceptions from a restart.
        _manager.SetCalibratorProcess(process.Id);
        try {
            // The calibrator saves while it stays open and then waits for BallTracker to come back,
            // so each change of the config file restarts the tracker until the calibrator exits.
            var hash = HashFile(config);
            while (!process.HasExited) {
                await Task.Delay(1000);
                var current = HashFile(config);
                // The new hash is recorded before any restart, so one save triggers at most one
                // restart even if the next poll reads the same content.
                if (current is null || current == hash) continue;
                hash = current;
                // If the tracker isn't running, no restart happens, but the changed hash is still
                // kept, so a later start is not followed by a restart for this same save.
                if (Module(TrackerId)?.Pid is null) continue;
                await _manager.CloseModuleAsync(TrackerId);
                await _manager.StartModuleAsync(TrackerId);
            }
        }
        finally { _manager.SetCalibratorProcess(null); }
    }

    /// <summary>Activation callback: points the selected module at the new entry point and shows it.</summary>
    private void RefreshExecutables(string path) {
        // Requires a selected upgrade module; the executable list is replaced by the single new
        // path, which also becomes the selection.
        _manager.SetExecutable(SelectedUpgradeModule!.Id, path);
        Executables.Clear();
        Executables.Add(path);
        SelectedExecutable = path;
    }

    /// <summary>
    /// Every mode other than Live gets the isolated-verification label and description.
    /// </summary>
    public string ModeLabel => State.Mode == RuntimeMode.Live ? "现场控制模式" : "隔离验证模式";
    public string ModeDescription => State.Mode == RuntimeMode.Live
        ? "已取得真实系统的独占控制权"
        : "仅允许本项目测试夹具；真实串口及系统睡眠已隔离";
    public bool CanEdit => State.CanEdit && !IsBusy;
    public bool IsLive => State.Mode == RuntimeMode.Live;
    public string HardwareStatus =>
        LogText.Split('\n').LastOrDefault(line => line.Contains("projector", StringComparison.OrdinalIgnoreCase) || line.Contains("串口"))
        ?? "尚未探测投影仪";
}
