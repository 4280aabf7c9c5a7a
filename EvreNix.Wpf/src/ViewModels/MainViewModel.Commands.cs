/*
 * Partial main-window view model: it exposes the collections and observable fields that views bind
 * to, and wires them to the manager, workspace, dialogs and navigation services passed to the
 * constructor. A 750 ms dispatcher timer calls Refresh over and over, which syncs the module
 * cards, log text, derived properties and every command's CanExecute from the manager state. Most
 * commands go through Run, which sets IsBusy, turns exceptions into StatusMessage, may offer a
 * configuration recovery dialog, and always ends with a Refresh. The legacy migration part scans
 * either one row per application or a whole directory, and import is allowed only when every
 * chosen source has been recognised.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvreNix.Core.Activation;
using EvreNix.Core.Models;
using EvreNix.Core.Services;
using EvreNix.Core.Workspace;
using EvreNix.Windows;
using EvreNix.Wpf.Services;
using EvreNix.Wpf.Views;

namespace EvreNix.Wpf.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Refresh adds a card the first time a module id appears and updates it in place afterwards;
    /// nothing here removes cards, so a module missing from later state keeps its last card.
    /// </summary>
    public ObservableCollection<ModuleCardViewModel> Modules { get; } = [];
    public ObservableCollection<string> Ports { get; } = [];
    public ObservableCollection<string> Executables { get; } = [];
    public IReadOnlyList<int> BaudRates { get; } = [9600, 19200];
    public IReadOnlyList<int> StopBitOptions { get; } = [1, 2];

    [ObservableProperty] private string _selectedPage = "Overview";
    [ObservableProperty] private string _statusMessage = "EvreNix 1.14.1 已就绪。尚未启动受管程序。";
    [ObservableProperty] private string _activationCode = "";
    [ObservableProperty] private string _activationMessage = "";
    /// <summary>
    /// The constructor calls ReadSettings, which overwrites these projector defaults with the saved
    /// settings before the view sees them.
    /// </summary>
    [ObservableProperty] private string _port = "COM6";
    [ObservableProperty] private int _baudRate = 9600;
    [ObservableProperty] private int _stopBits = 2;
    [ObservableProperty] private string _logText = "";
    [ObservableProperty] private string _zipPath = "";
    [ObservableProperty] private string _installDirectory = "";
    /// <summary>
    /// Three fixed rows; InitializeLegacySources subscribes to each so that editing a row's
    /// Directory re-evaluates the legacy commands and hint.
    /// </summary>
    public ObservableCollection<LegacySourceViewModel> LegacySources { get; } =
    [
        new("balltracker", "BallTracker"),
        new("ballmachine", "BallMachine"),
        new("cyvivel", "CyviVel")
    ];
    [ObservableProperty] private string _legacyDirectory = "";
    [ObservableProperty] private string _legacySummary = "选择原程序或旧管理器的安装目录，自动识别配置和客户资料。旧目录保留原样。";
    [ObservableProperty] private string _legacyUserDataDirectory = "";
    /// <summary>
    /// Entries compare with ordinal, case-insensitive rules, so keys differing only in letter case
    /// count as one.
    /// </summary>
    private readonly HashSet<string> _verifiedProductDownloads = new(StringComparer.OrdinalIgnoreCase);
    public ObservableCollection<EvreNix.Updates.ProductDefinition> Products { get; } = [];
    public ObservableCollection<ProductModuleViewModel> ProductModules { get; } = [];
    public IReadOnlyList<string> UpdateChannels { get; } = ["正式", "测试"];
    /// <summary>
    /// The constructor maps a workspace channel of "beta" to the second label and any other value
    /// to the first.
    /// </summary>
    [ObservableProperty] private string _selectedChannel = "正式";
    [ObservableProperty] private string _productHint = "请选择产品型号；首次安装默认下载最新推荐应用。";
    [ObservableProperty] private bool _automaticDownloads = true;
    public ObservableCollection<EvreNix.Updates.CatalogRelease> AvailableReleases { get; } = [];
    [ObservableProperty] private string _installParentDirectory = "";
    [ObservableProperty] private string _feedAddress = "";

    public MainViewModel(IManagerService manager, ILocalUpdateService updates, INavigationService navigation,
        IDesktopDialogs dialogs, IWorkspaceSession workspace, IUpdateActivationService? activation = null)
    {
        _manager = manager;
        _updates = updates;
        _navigation = navigation;
        _dialogs = dialogs;
        _workspace = workspace;
        _activation = activation;
        // _state must be read first because the install directory choice below depends on its
        // Mode.
        _state = manager.GetState();
        // Backing fields are assigned directly, so no change notifications fire during
        // construction. With an active workspace the parent of its root is used, e.g. root
        // D:\Apps\Site gives D:\Apps; without one, Live mode uses D:\ and other modes use
        // runtime\fixtures\site under the project root.
        _installParentDirectory = workspace.Active is null
            ? _state.Mode == RuntimeMode.Live ? @"D:\" : Path.Combine(App.FindProjectRoot(), "runtime", "fixtures", "site")
            : Path.GetDirectoryName(workspace.Active.Root)!;
        _feedAddress = workspace.CatalogAddress;
        _selectedChannel = workspace.Channel == "beta" ? "测试" : "正式";
        _automaticDownloads = workspace.AutoDownloadLatest;
        // Order matters: cards and command states are built first, then saved settings are copied
        // into bound fields and ports listed, and the timer starts last so no tick runs on a
        // half-built object.
        InitializeLegacySources();
        Refresh();
        ReadSettings();
        RefreshPorts();
        // DispatcherTimer ticks on the UI thread, so Refresh and the collection changes it makes
        // never race with bindings; Dispose stops it.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(750) };
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
    }

    private void Refresh()
    {
        State = _manager.GetState();
        foreach (var module in State.Modules)
        {
            // Cards are matched to modules by Id, so each module id gets exactly one card across
            // ticks.
            var card = Modules.FirstOrDefault(item => item.Id == module.Id);
            if (card is null)
            {
                // The card callbacks open the Modules page, run the edit command, jump to Updates,
                // or start/close the process; the last lambda lets the card disable its actions
                // while a Run is in progress.
                card = new ModuleCardViewModel(module,
                    _ => Navigate("Modules"),
                    id => EditConfigurationCommand.Execute(id),
                    UpgradeModule,
                    ChangeModuleProcessAsync, () => !IsBusy);
                Modules.Add(card);
            }
            card.Update(module, CanEdit);
            card.SetUpdateAllowed(CanEdit && CanUpdateSoftware);
            var workspace = _workspace.Active;
            // Contract mode needs all of: an active workspace, a non-empty executable path, a
            // module whose LegacyId matches case-insensitively, an existing current file, and an
            // executable inside that module's releases directory. Short-circuiting means
            // TalrafenWorkspace.Module is only called after the Any check succeeds.
            var isVersioned = workspace is not null && module.ExecutablePath.Length > 0 &&
                TalrafenWorkspace.Modules.Any(item => string.Equals(item.LegacyId, module.Id, StringComparison.OrdinalIgnoreCase)) &&
                File.Exists(workspace.CurrentPath(module.Id)) &&
                TalrafenWorkspace.Within(module.ExecutablePath, workspace.PathFor(TalrafenWorkspace.Module(module.Id).DirectoryName, "releases"));
            card.SetConfigurationMode(isVersioned ? "集中配置 · 契约模式" : "原版配置 · 兼容模式");
        }
        // ??= keeps the user's selections across ticks; the first card is picked only while
        // nothing is selected.
        SelectedUpgradeModule ??= Modules.FirstOrDefault();
        SelectedConfigModule ??= Modules.FirstOrDefault();
        // Only the last 600 log lines are kept, and LogText is assigned only when the text
        // differs, so bindings are not notified on every 750 ms tick.
        var logs = string.Join(Environment.NewLine, _manager.GetLogs().TakeLast(600));
        if (LogText != logs) LogText = logs;
        // These properties are computed from State, so their changes must be raised by hand after
        // State is replaced.
        OnPropertyChanged(nameof(ModeLabel)); OnPropertyChanged(nameof(ModeDescription)); OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(IsLive)); OnPropertyChanged(nameof(HardwareStatus));
        NotifyCommands();
    }

    /// <summary>
    /// Runs on every Refresh, so command enablement tracks manager state within one timer interval.
    /// </summary>
    private void NotifyCommands()
    {
        RefreshActivationProperties();
        StartCommand.NotifyCanExecuteChanged(); StopCommand.NotifyCanExecuteChanged(); RestartCommand.NotifyCanExecuteChanged();
        BrowseExecutableCommand.NotifyCanExecuteChanged(); EditConfigurationCommand.NotifyCanExecuteChanged(); SyncParametersCommand.NotifyCanExecuteChanged();
        SaveSettingsCommand.NotifyCanExecuteChanged(); ImportConfigurationCommand.NotifyCanExecuteChanged();
        ExtractPackageCommand.NotifyCanExecuteChanged(); ActivatePackageCommand.NotifyCanExecuteChanged();
        ProbeProjectorCommand.NotifyCanExecuteChanged(); ProjectorOnCommand.NotifyCanExecuteChanged(); ProjectorOffCommand.NotifyCanExecuteChanged();
        NotifyWorkspaceCommands();
        NotifyProductCommands();
        NotifyLegacyCommands();
        NotifyCalibrationCommands();
    }
    /// <summary>
    /// Run never rethrows, so callers that await it see no exceptions. Cancellation is reported
    /// without setting IsError. In Live mode, a ConfigurationIssueException with an active
    /// workspace opens a modal recovery window, and a true result clears the error. The finally
    /// block always clears IsBusy and refreshes, so commands re-enable even after a failure.
    /// </summary>
    private async Task Run(Func<Task> action, string success)
    {
        IsBusy = true; IsError = false;
        try { await action(); StatusMessage = success; }
        catch (OperationCanceledException error) { IsError = false; StatusMessage = error.Message; }
        catch (Exception error)
        {
            IsError = true; StatusMessage = error.Message;
            if (IsLive && error is ConfigurationIssueException issue && _workspace.Active is { } workspace &&
                new ConfigurationRecoveryWindow(workspace, error.Message, issue.ModuleId) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog() == true)
            { IsError = false; StatusMessage = "配置恢复完成，请重新执行原操作。"; }
        }
        finally { IsBusy = false; Refresh(); }
    }
    /// <summary>
    /// The synchronous action runs inside the same try block, so its exceptions are handled the
    /// same way.
    /// </summary>
    private Task Run(Action action, string success) => Run(() => { action(); return Task.CompletedTask; }, success);
    private bool CanStart() => State.CanStart && !IsBusy;
    /// <summary>
    /// Unlike Start and Restart, Stop stays enabled while another command is busy.
    /// </summary>
    private bool CanStop() => State.CanStop;
    private bool CanRestart() => State.CanRestart && !IsBusy;
    private bool Editable() => CanEdit;
    private bool HardwareReady() => !IsBusy && !State.HardwareBusy;
    private bool CanProbe() => CanEdit && !State.HardwareBusy;
    private bool CanExtract() => CanEdit && CanUpdateSoftware && SelectedUpgradeModule is not null && File.Exists(ZipPath);
    /// <summary>
    /// The prepared module must match the selected one, so a package prepared for one module cannot
    /// be activated after the selection changes. When a managed release was prepared, its
    /// configuration must also be ready.
    /// </summary>
    private bool CanActivate()
    {
        if (!CanEdit || !CanUpdateSoftware || SelectedExecutable is null || !Executables.Contains(SelectedExecutable)) return false;
        if (_preparedModuleId != SelectedUpgradeModule?.Id) return false;
        return _preparedManagedRelease is null || _managedConfigurationReady;
    }

    [RelayCommand]
    private void Navigate(string pageKey)
    {
        // Blank keys are ignored, so SelectedPage never becomes empty.
        if (string.IsNullOrWhiteSpace(pageKey)) return;
        _navigation.Navigate(pageKey);
        SelectedPage = pageKey;
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private Task StartAsync() => Run(StartAndVerifyManagedAsync, "已提交全局 START，受管配置已校验。");

    /// <summary>
    /// A module with a Pid is treated as running and gets closed; otherwise it is started.
    /// </summary>
    private Task ChangeModuleProcessAsync(ModuleState module) => module.Pid.HasValue
        ? Run(() => _manager.CloseModuleAsync(module.Id), "ModuleProcessClosed")
        : Run(() => _manager.StartModuleAsync(module.Id), "ModuleProcessStarted");

    [RelayCommand(CanExecute = nameof(Editable))]
    private Task BrowseExecutableAsync(string id) =>
        // A cancelled picker leaves the path and the status as they were.
        _dialogs.PickExecutable() is string path ? Run(() => _manager.SetExecutable(id, path), "模块路径已更新。") : Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(Editable))]
    private Task EditConfigurationAsync(string id) => Run(() =>
    {
        // Without an active workspace central is null, so the manager's own editor is used. The
        // central editor is used only when the workspace config path is one of the module's listed
        // files.
        var central = _workspace.Active?.ConfigPath(id);
        if (central is not null && _manager.GetConfigurationFiles(id).Any(file => file.Path == central))
        {
            EditCentral(id);
            return;
        }
        _manager.OpenConfigurationEditor(id, _dialogs.Owner);
    }, "配置编辑窗口已关闭。");

    [RelayCommand(CanExecute = nameof(Editable))]
    private Task SyncParametersAsync() => Run(() => _manager.OpenParameterSync(_dialogs.Owner), "参数同步窗口已关闭。");

    [RelayCommand(CanExecute = nameof(Editable))]
    private Task ImportConfigurationAsync() => _dialogs.PickConfiguration() is not { } path ? Task.CompletedTask : Run(() =>
    {
        _manager.ImportConfiguration(path);
        ReadSettings();
    }, "已导入配置副本。原配置未被修改，未自动启动应用。");

    /// <summary>
    /// Builds the settings from the current bound fields, so unsaved edits on screen are what gets
    /// written.
    /// </summary>
    [RelayCommand(CanExecute = nameof(Editable))]
    private Task SaveSettingsAsync() => Run(() => _manager.SaveSettings(new ManagerSettings(StartWithWindows, BootDelay, new ProjectorSettings(ProjectorEnabled, Port, BaudRate, StopBits))), "设置已保存到新项目的独立数据目录。");
    private void ReadSettings()
    {
        var settings = _manager.GetState().Settings;
        StartWithWindows = settings.StartWithWindows; BootDelay = settings.BootDelay; ProjectorEnabled = settings.Projector.Enabled;
        Port = settings.Projector.PortName; BaudRate = settings.Projector.BaudRate; StopBits = settings.Projector.StopBits;
    }
    [RelayCommand]
    private void RefreshPorts()
    {
        Ports.Clear(); foreach (var item in _manager.GetPorts()) Ports.Add(item);
    }
    /// <summary>
    /// Saves the on-screen projector fields first so the probe uses them, then re-reads the
    /// settings so the fields match what the manager holds afterwards.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanProbe))]
    private Task ProbeProjectorAsync() => Run(async () =>
    {
        _manager.SaveSettings(new ManagerSettings(StartWithWindows, BootDelay, new ProjectorSettings(ProjectorEnabled, Port, BaudRate, StopBits)));
        await _manager.ProbeProjectorAsync();
        ReadSettings();
    }, "探测结束，结果已写入运行日志。");
    [RelayCommand(CanExecute = nameof(HardwareReady))]
    private Task ProjectorOnAsync() => Run(() => _manager.SetProjectorPowerAsync(true), "投影仪开机跟踪已结束，请查看确认结果。");

    [RelayCommand(CanExecute = nameof(HardwareReady))]
    private Task ProjectorOffAsync() => Run(() => _manager.SetProjectorPowerAsync(false), "投影仪关机跟踪已结束，请查看确认结果。");

    private void UpgradeModule(string id)
    {
        // Single needs exactly one card with this id; the method is handed to each card as its
        // upgrade callback, so the id comes from an existing card.
        SelectedUpgradeModule = Modules.Single(item => item.Id == id);
        Navigate("Updates");
    }

    [RelayCommand]
    private void BrowseZip() { if (_dialogs.PickZip() is string path) ZipPath = path; }

    /// <summary>
    /// IncludeCancelCommand generates a matching cancel command that signals token; if that
    /// surfaces as OperationCanceledException, Run shows it without flagging an error.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExtract), IncludeCancelCommand = true)]
    private Task ExtractPackageAsync(CancellationToken token) => Run(async () =>
    {
        await InstallLocalPackageAsync(token);
    }, "本地包已解压到独立版本目录；选择入口 EXE 后点击“切换模块路径”。旧版本保留。");

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private Task ActivatePackageAsync() => Run(async () =>
    {
        // Permission is checked before anything changes. The configuration-ready check is repeated
        // here because state can change after CanActivate was last evaluated. The ! assertions
        // rely on CanActivate having required a selected module and executable.
        await EnsureUpdatePermissionAsync(CancellationToken.None);
        if (_preparedManagedRelease is not null)
        {
            if (!_managedConfigurationReady) throw new InvalidOperationException("请先点击“初始化 / 合并集中配置”。");
            ModuleConfigurationAdapters.Check(_workspace.Active, _preparedManagedRelease);
            _preparedManagedRelease.Activate(_workspace.Active,
                path => _manager.SetExecutable(SelectedUpgradeModule!.Id, path));
        }
        else _manager.SetExecutable(SelectedUpgradeModule!.Id, SelectedExecutable!);
    }, "模块已切换到新 EXE；可以检查配置后手动 START。");

    [RelayCommand]
    private void OpenDataDirectory() => _dialogs.OpenFolder(State.DataDirectory);
    /// <summary>
    /// Only stops the timer; the Tick handler stays attached.
    /// </summary>
    public void Dispose()
    {
        _timer.Stop();
    }

    private void InitializeLegacySources()
    {
        // Only Directory changes matter; other property changes on a row are ignored.
        foreach (var row in LegacySources) row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(LegacySourceViewModel.Directory)) NotifyLegacyCommands(); };
    }

    /// <summary>
    /// Computed, so NotifyLegacyCommands raises its change explicitly.
    /// </summary>
    public bool CanBrowseLegacy => !IsBusy;
    /// <summary>
    /// Checks run in priority order and the first match wins, e.g. a busy state hides every other
    /// hint.
    /// </summary>
    public string LegacyActionHint
    {
        get
        {
            if (IsBusy) return "正在处理，请等待完成。";
            if (_workspace.Active is null) return "可以先搜索旧资料；导入前请安装 VM 到新的 Talrafen Ai 目录。";
            if (!State.CanEdit) return "受管程序正在运行或启停中。可先选择并搜索旧目录；导入前请点击顶部 STOP SYSTEM。";
            if (LegacySources.Any(s => !string.IsNullOrWhiteSpace(s.Directory) && s.Installation is null))
                return "有来源尚未识别成功，请检查对应应用的搜索结果，或清除该路径。";
            if (!LegacySources.Any(s => s.Installation is not null) && _legacyInstallation is null)
                return "为需要迁移的应用选择旧资料夹；无需同时选择全部三个应用。";
            return "来源已就绪。可分别导入单个应用，或导入所有已选择应用后全局启动。";
        }
    }
    private bool CanScanLegacy() => !IsBusy && Directory.Exists(LegacyDirectory);
    /// <summary>
    /// If any row has a directory, every such row needs a recognised installation; the
    /// whole-directory scan is used only when all rows are blank. Example: BallTracker set and
    /// scanned but CyviVel set and unscanned gives false.
    /// </summary>
    private bool CanImportLegacy() => WorkspaceReady() && (LegacySources.Any(s => !string.IsNullOrWhiteSpace(s.Directory))
        ? LegacySources.Where(s => !string.IsNullOrWhiteSpace(s.Directory)).All(s => s.Installation is not null)
        : _legacyInstallation is not null);
    private bool CanScanLegacySource(LegacySourceViewModel? row) => !IsBusy && row is not null && Directory.Exists(row.Directory);
    private bool CanImportLegacySource(LegacySourceViewModel? row) => WorkspaceReady() && row?.Installation is not null;

    private void NotifyLegacyCommands()
    {
        ScanLegacyInstallationCommand.NotifyCanExecuteChanged(); ImportLegacyAndStartCommand.NotifyCanExecuteChanged();
        ImportLegacyOnlyCommand.NotifyCanExecuteChanged(); RecoverLegacyMigrationCommand.NotifyCanExecuteChanged();
        BrowseLegacySourceCommand.NotifyCanExecuteChanged(); ScanLegacySourceCommand.NotifyCanExecuteChanged();
        ClearLegacySourceCommand.NotifyCanExecuteChanged(); ImportLegacySourceCommand.NotifyCanExecuteChanged();
        BrowseLegacyDirectoryCommand.NotifyCanExecuteChanged(); OnPropertyChanged(nameof(CanBrowseLegacy));
        OnPropertyChanged(nameof(LegacyActionHint));
    }

    [RelayCommand(CanExecute = nameof(CanBrowseLegacy))]
    private async Task BrowseLegacySourceAsync(LegacySourceViewModel row)
    {
        // Cancelling the picker leaves the row untouched; choosing a folder scans it right away.
        if (_dialogs.PickLegacyFolder() is not { } directory) return;
        row.Directory = directory;
        await ScanLegacySourceAsync(row);
    }

    [RelayCommand(CanExecute = nameof(CanScanLegacySource))]
    private Task ScanLegacySourceAsync(LegacySourceViewModel row) => Run(async () =>
    {
        // The directory is captured before the background scan; if the row changed meanwhile, the
        // stale result is thrown away and an error is reported.
        var directory = row.Directory;
        try
        {
            // Task.Run keeps the folder scan off the UI thread, and the await resumes on it, so
            // the row updates happen on the dispatcher.
            var installation = await Task.Run(() => LegacyFolderScanner.Scan(directory, row.ModuleId));
            if (row.Directory != directory) throw new InvalidOperationException("路径已变更，请重新搜索。");
            row.SetResult(installation);
        }
        catch (Exception error) { row.SetError(error.Message); throw; }
        NotifyLegacyCommands();
    }, "旧资料搜索完成。请核对对应应用的文件列表后导入。");

    [RelayCommand(CanExecute = nameof(CanBrowseLegacy))]
    private void ClearLegacySource(LegacySourceViewModel row) => row.Directory = "";

    [RelayCommand(CanExecute = nameof(CanImportLegacySource))]
    private Task ImportLegacySourceAsync(LegacySourceViewModel row) => ImportLegacyAsync(false, row.Installation);

    [RelayCommand(CanExecute = nameof(CanBrowseLegacy))]
    private async Task BrowseLegacyDirectoryAsync()
    {
        // A cancelled picker changes nothing; a chosen folder triggers the whole-directory scan.
        if (_dialogs.PickLegacyFolder() is { } selected) { LegacyDirectory = selected; await ScanLegacyInstallationAsync(); }
    }
    [RelayCommand] private void OpenLegacyMigration() => Navigate("Settings");

    [RelayCommand(CanExecute = nameof(CanScanLegacy))]
    private Task ScanLegacyInstallationAsync() => Run(() =>
    {
        // Unlike the per-row scan, this one runs synchronously on the UI thread. The summary lists
        // one line per detected module (directory name and configuration directory), then the
        // target root or a placeholder, then any warnings.
        _legacyInstallation = LegacyInstallDetector.Scan(LegacyDirectory);
        LegacySummary = string.Join(Environment.NewLine, _legacyInstallation.Modules.Select(m => TalrafenWorkspace.Module(m.ModuleId).DirectoryName + "：" + m.ConfigurationDirectory)) +
            Environment.NewLine + "目标：" + (_workspace.Active?.Root ?? "尚未建立新安装目录") + Environment.NewLine +
            string.Join(Environment.NewLine, _legacyInstallation.Warnings);
        NotifyLegacyCommands();
    }, "旧安装已识别，尚未复制文件或启动程序。确认来源摘要后选择导入。");

    [RelayCommand(CanExecute = nameof(CanImportLegacy))]
    private Task ImportLegacyAndStartAsync() => ImportLegacyAsync(true, null);

    [RelayCommand(CanExecute = nameof(CanImportLegacy))]
    private Task ImportLegacyOnlyAsync() => ImportLegacyAsync(false, null);
}
