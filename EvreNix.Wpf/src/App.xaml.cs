/*
 * Starts the WPF application. Command-line switches decide live or isolated mode, the Talrafen
 * installation root, the preferences file and the data folder, and then Serilog file logging is
 * set up and a generic host is built whose singletons and transient pages make up the UI. Check
 * switches run an automated validation against fixtures and then shut down. Otherwise the main
 * window is shown and the pairing agent is started. A failed startup is logged and then written to
 * a failure file, sent to a recovery window that can relaunch the process, or shown in a message
 * box. OnSessionEnding and OnExit use the stored pairing agent and host to report a system
 * shutdown and stop the host.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using EvreNix.Windows;
using EvreNix.Windows.Activation;
using EvreNix.Wpf.Views.Pages;

namespace EvreNix.Wpf;

public partial class App : Application
{
    /// <summary>
    /// Built in OnStartup; it stays null if startup fails first and is reset to null by the
    /// recovery path, so OnExit uses null-conditional calls.
    /// </summary>
    private IHost? _host;
    /// <summary>
    /// Kept in a field so the catch block can open the recovery window for this workspace even when
    /// the failure comes later in startup.
    /// </summary>
    private EvreNix.Core.Workspace.TalrafenWorkspace? _startupWorkspace;
    /// <summary>
    /// Set only after the main window is shown, so OnSessionEnding reports nothing if startup never
    /// got that far.
    /// </summary>
    private PcPairingAgent? _pcPairing;
    /// <summary>
    /// Task returned by the pairing agent's shutdown observation; OnExit waits a bounded time for
    /// it.
    /// </summary>
    private Task? _shutdownReport;
    /// <summary>
    /// Passed to the workspace, the manager service, the pairing agent and every data-directory
    /// check.
    /// </summary>
    internal const string ProtectedSource = @"D:\Project\Watchdog\EvreNix";

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Any check switch puts the language file under runtime/validation-ui of the project root;
        // otherwise it goes under EvreNix.OTA in local application data. This runs before the try
        // block, so the handling in the catch below does not apply to it.
        EvreNix.Wpf.Localization.LanguageService.Initialize(Path.Combine(e.Args.Any(a => a is "--ui-check" or "--smoke-test" or "--workspace-check" or "--product-check")
            ? Path.Combine(FindProjectRoot(), "runtime", "validation-ui") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvreNix.OTA"), "ui-language.json"));
        EvreNix.Windows.UiText.Translator = EvreNix.Wpf.Localization.LanguageService.Current.Translate;
        try
        {
            NativeRuntimeBootstrap.Configure(AppContext.BaseDirectory);
            var smoke = e.Args.Contains("--smoke-test");
            var ui = e.Args.Contains("--ui-check");
            var workspaceCheck = e.Args.Contains("--workspace-check");
            var productCheck = e.Args.Contains("--product-check");
            // Check modes and "--isolated" skip the search for an installation root, so only an
            // explicit "--talrafen-root" can point them at an installation.
            var installationRoot = smoke || ui || workspaceCheck || productCheck || e.Args.Contains("--isolated")
                ? null : EvreNix.Core.Workspace.InstallationBootstrap.FindRoot(AppContext.BaseDirectory);
            // Live mode comes from --live or from a found installation root; check modes never
            // search for a root, so only an explicit --live makes them live, and the next line
            // rejects that.
            var live = e.Args.Contains("--live") || installationRoot != null;
            if (live && (smoke || ui || workspaceCheck || productCheck)) throw new ArgumentException("自动验证只能使用隔离模式。");
            var root = FindProjectRoot();
            var fixtures = Path.Combine(root, "runtime", "fixtures");
            var preferences = Path.Combine(root, "runtime", live ? "workspace-live.json" : "workspace-isolated.json");
            // Root precedence is --talrafen-root, then the found installation root, then the root
            // stored in the preferences file; the file is read only outside check modes and when
            // --data-root is absent.
            var talrafenRoot = Value(e.Args, "--talrafen-root") ?? installationRoot ?? (!smoke && !ui && !workspaceCheck && !productCheck && Value(e.Args, "--data-root") == null
                ? Services.WorkspaceSession.ReadRoot(preferences) : null);
            if (workspaceCheck || productCheck)
            {
                // Without a given root, workspace and product checks get a fresh fixture folder
                // named by a new GUID, so runs share no state; their preferences then live inside
                // that root.
                talrafenRoot ??= Path.Combine(fixtures, "workspace-validation", Guid.NewGuid().ToString("N"), "Talrafen Ai");
                preferences = Path.Combine(talrafenRoot, "data", "EvreNix", "validation-preferences.json");
            }
            // Because the lines above always set a root for workspace and product checks, those
            // checks can never be combined with --data-root.
            if (talrafenRoot != null && Value(e.Args, "--data-root") != null) throw new ArgumentException("--talrafen-root 与 --data-root 不能同时指定。");
            // In isolated mode a Talrafen root has to sit inside runtime/fixtures, which keeps tests
            // from changing a real installation.
            if (!live && talrafenRoot != null && !EvreNix.Core.Workspace.TalrafenWorkspace.Within(talrafenRoot, fixtures))
                throw new InvalidOperationException("隔离验证的安装根目录必须位于测试夹具目录内。");
            var workspace = talrafenRoot == null ? null : new EvreNix.Core.Workspace.TalrafenWorkspace(talrafenRoot, ProtectedSource);
            _startupWorkspace = workspace;
            workspace?.Initialize();
            // When the migration journal file exists, the legacy coordinator's Recover runs before
            // the workspace is used for anything else.
            if (workspace != null && File.Exists(new EvreNix.Core.Workspace.MigrationTransaction(workspace).JournalPath))
                new EvreNix.Windows.LegacyMigrationCoordinator(workspace).Recover();
            if (live && workspace is not null)
            {
                EvreNix.Core.Workspace.InstallationBootstrap.EnsureManager(workspace);
                // In live mode preferences move into the workspace; the project-root file is
                // copied only when no workspace copy exists, so an existing one is never
                // overwritten.
                var migrated = workspace.PathFor("data", "EvreNix", "preferences.json");
                if (!File.Exists(migrated) && File.Exists(preferences)) File.Copy(preferences, migrated);
                preferences = migrated;
            }
            // The null-forgiving operator holds because check modes always have a root at this
            // point.
            if (workspaceCheck) Services.WorkspaceValidation.Seed(workspace!, fixtures);
            if (productCheck) EvreNix.Core.Workspace.InstallationBootstrap.EnsureManager(workspace!);
            // The data folder is chosen in this order: the workspace's "evrenix" data path,
            // then "--data-root", then runtime/live, validation or isolated under the project
            // root.
            var data = workspace?.DataPath("evrenix") ?? Value(e.Args, "--data-root") ?? Path.Combine(root, "runtime", live ? "live" : smoke ? "validation" : "isolated");
            // Resolved to a full path first, so a relative --data-root is validated and used in
            // its absolute form.
            data = Path.GetFullPath(data);
            // Both the data folder and its Logs subfolder are validated before the folder is
            // created.
            WindowsManagerService.ValidateDataDirectory(data, ProtectedSource);
            WindowsManagerService.ValidateDataDirectory(Path.Combine(data, "Logs"), ProtectedSource);
            Directory.CreateDirectory(Path.Combine(data, "Logs"));
            // Rolls the file daily, keeps 31 files and caps each at 1 GiB (1024 * 1024 * 1024
            // bytes); the sink adds the date to the file name.
            Log.Logger = new LoggerConfiguration().MinimumLevel.Information().WriteTo.File(Path.Combine(data, "Logs", "talrafen-ota-.log"), rollingInterval: Serilog.RollingInterval.Day, retainedFileCountLimit: 31, fileSizeLimitBytes: 1024 * 1024 * 1024, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}").CreateLogger();
            _host = Host.CreateDefaultBuilder([]).UseContentRoot(root).ConfigureServices(services =>
            {
                services.AddSingleton<EvreNix.Core.Activation.IUpdateActivationService>(_ =>
                {
                    // Isolated mode gets an activation-test folder under data. If creation throws,
                    // only the exception type name is logged and an unavailable service stands in.
                    try { return WindowsUpdateActivationService.Create(talrafenRoot, live ? null : Path.Combine(data, "activation-test")); }
                    catch (Exception ex) { Log.Error("Update activation unavailable: {ErrorType}", ex.GetType().Name); return new EvreNix.Core.Activation.UnavailableUpdateActivationService(); }
                });
                // The pairing agent receives the data folder only in live mode.
                services.AddSingleton(_ => new PcPairingAgent(live ? data : null, ProtectedSource));
                // Sleep observation is wired to the pairing agent only in live mode, and the
                // --autostart flag is passed through.
                services.AddSingleton<EvreNix.Core.Services.IManagerService>(provider => new WindowsManagerService(live ? EvreNix.Core.Models.RuntimeMode.Live : EvreNix.Core.Models.RuntimeMode.Isolated, data, fixtures, ProtectedSource, e.Args.Contains("--autostart"), talrafenRoot, live ? provider.GetRequiredService<PcPairingAgent>().ObserveSleep : null));
                // Fixtures are passed only when isolated, and an HTTP helper only for the product
                // check.
                services.AddSingleton<Services.IWorkspaceSession>(provider => new Services.WorkspaceSession(preferences, talrafenRoot, ProtectedSource, live ? null : fixtures, productCheck ? Services.ProductFlowValidation.CreateHttp(fixtures) : null, provider.GetRequiredService<EvreNix.Core.Activation.IUpdateActivationService>()));
                services.AddSingleton<EvreNix.Core.Services.ILocalUpdateService>(_ => new EvreNix.Updates.LocalPackageInstaller(live ? Path.Combine(data, "installations") : Path.Combine(fixtures, "installed")));
                services.AddSingleton<Services.IDesktopDialogs, Services.DesktopDialogs>();
                services.AddSingleton<Services.INavigationService, Services.FrameNavigationService>();
                services.AddSingleton<ViewModels.MainViewModel>();
                services.AddSingleton<Views.MainWindow>();
                // Pages are transient, so each resolve creates a new page instance.
                services.AddTransient<OverviewPage>();
                services.AddTransient<ModulesPage>();
                services.AddTransient<HardwarePage>();
                services.AddTransient<UpdatesPage>();
                services.AddTransient<LogsPage>();
                services.AddTransient<SettingsPage>();
            }).Build();
            await _host.StartAsync();
            if (smoke)
            {
                // Explicit shutdown mode, so the app ends only at the Shutdown(0) call below, with
                // exit code 0.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                await Services.SmokeValidation.RunAsync(_host.Services.GetRequiredService<EvreNix.Core.Services.IManagerService>(), root, data);
                Shutdown(0);
                return;
            }
            MainWindow = _host.Services.GetRequiredService<Views.MainWindow>();
            if (ui || workspaceCheck || productCheck)
            {
                // Check-mode windows open off-screen at Left -10000 and are not activated, so
                // validation can render without taking focus.
                MainWindow.ShowActivated = false;
                MainWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                MainWindow.Left = -10000;
            }
            MainWindow.Show();
            _pcPairing = _host.Services.GetRequiredService<PcPairingAgent>();
            _pcPairing.Start();
            // Queued on the dispatcher, so product startup runs after OnStartup yields instead of
            // inside it.
            if (live) MainWindow.Dispatcher.BeginInvoke(new Action(async () =>
                await _host.Services.GetRequiredService<ViewModels.MainViewModel>().StartupProductsAsync()));
            Log.Information("EvreNix OTA started in {Mode}, data {DataDirectory}", live ? "Live" : "Isolated", data);
            if (ui)
            {
                await EvreNix.Wpf.Services.LanguageValidation.RunAsync(MainWindow, _host.Services.GetRequiredService<EvreNix.Wpf.ViewModels.MainViewModel>(), Path.Combine(root, "artifacts", "preview"));
                Shutdown(0);
            }
            if (workspaceCheck)
            {
                await Services.WorkspaceValidation.RunAsync(MainWindow, _host.Services.GetRequiredService<EvreNix.Wpf.ViewModels.MainViewModel>(), workspace!, fixtures, Path.Combine(root, "artifacts", "workspace-preview"));
                Shutdown(0);
            }
            if (productCheck)
            {
                await Services.ProductFlowValidation.RunAsync(MainWindow, _host.Services.GetRequiredService<EvreNix.Wpf.ViewModels.MainViewModel>(), workspace!, Path.Combine(root, "artifacts", "product-validation"));
                Shutdown(0);
            }
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Startup failed");
            // In check modes the full exception text replaces the contents of
            // runtime/smoke-failure.txt under the project root.
            if (e.Args.Contains("--smoke-test") || e.Args.Contains("--ui-check") || e.Args.Contains("--workspace-check") || e.Args.Contains("--product-check"))
            {
                var failure = Path.Combine(FindProjectRoot(), "runtime", "smoke-failure.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(failure)!);
                File.WriteAllText(failure, ex.ToString());
            }
            else if (_startupWorkspace is not null && ex is IOException or InvalidDataException or System.Text.Json.JsonException)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // The host is stopped, disposed and cleared before the dialog, so OnExit does not
                // stop it a second time.
                if (_host != null) { await _host.StopAsync(); _host.Dispose(); _host = null; }
                // A module id is passed only when the exception is a ConfigurationIssueException.
                var restart = new Views.ConfigurationRecoveryWindow(_startupWorkspace, ex.Message, (ex as EvreNix.Core.Workspace.ConfigurationIssueException)?.ModuleId).ShowDialog();
                if (restart == true)
                {
                    var startInfo = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
                    // The relaunch reuses the same arguments except --autostart.
                    foreach (var argument in e.Args.Where(a => a != "--autostart")) startInfo.ArgumentList.Add(argument);
                    Process.Start(startInfo);
                }
            }
            else MessageBox.Show(ex.Message, "EvreNix_OTA", MessageBoxButton.OK, MessageBoxImage.Error);
            // Every failure path ends with exit code 1.
            Shutdown(1);
        }
    }
    /// <summary>
    /// Returns the argument after the first occurrence of key, or null when key is absent; for
    /// ["--data-root", "out"] it returns "out". It throws when key is the last argument, and it
    /// does not check whether the next argument is itself a switch.
    /// </summary>
    private static string? Value(string[] args, string key)
    {
        var index = Array.IndexOf(args, key);
        if (index < 0) return null;
        if (index + 1 >= args.Length) throw new ArgumentException($"{key} 缺少路径。");
        return args[index + 1];
    }

    /// <summary>
    /// Walks up from the executable folder to the folder holding EvreNix.OTA.sln. If none is
    /// found, the executable folder itself is used.
    /// </summary>
    internal static string FindProjectRoot()
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
            if (File.Exists(Path.Combine(directory.FullName, "EvreNix.OTA.sln"))) return directory.FullName;
        return AppContext.BaseDirectory;
    }
    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        base.OnSessionEnding(e);
        // A shutdown report is started only when the session end is not cancelled and the reason
        // is Shutdown rather than logoff.
        if (!e.Cancel && e.ReasonSessionEnding == ReasonSessionEnding.Shutdown) _shutdownReport = _pcPairing?.ObserveShutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Waits at most 600 ms for the shutdown report, then continues whether or not it finished.
        _shutdownReport?.Wait(TimeSpan.FromMilliseconds(600));
        _host?.StopAsync().GetAwaiter().GetResult();
        _host?.Dispose();
        // The log is flushed last, so messages written while the host stops still reach the file.
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
