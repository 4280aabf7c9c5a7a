/*
 * Drives the parts of the main screen that import legacy installations, pick a product edition,
 * download and install its module packages, set up the Talrafen Ai workspace folder and edit
 * central configuration. Product commands go through ProductOperation, which serializes them on
 * IsBusy and turns the outcome into ProductHint and StatusMessage, while the other commands use
 * Run. RefreshProductModules rebuilds the ProductModules rows from the loaded catalog, the
 * manager's module state and the active managed releases. Downloads record each verified SHA-256
 * in _verifiedProductDownloads, which that rebuild reads back. The CanExecute predicates depend on
 * IsBusy, CanUpdateSoftware, the active workspace and _productCatalog, so the Notify methods must
 * be called when any of these change.
 */
using System.Text.Json;
using System.IO;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvreNix.Core.Models;
using EvreNix.Core.Services;
using EvreNix.Windows;
using EvreNix.Wpf.Services;
using EvreNix.Updates;
using EvreNix.Core.Workspace;

namespace EvreNix.Wpf.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Merges every legacy source with a non-blank directory into one installation: the directory
    /// comes from the first source, and the modules and warnings of all sources are concatenated in
    /// source order. For example, sources with 2 and 1 modules give 3 modules and the first
    /// source's directory. With no such source it falls back to _legacyInstallation and throws if
    /// that is null. It also throws if any chosen source failed to resolve.
    /// </summary>
    LegacyInstallation SelectedLegacyInstallation()
    {
        var selected = LegacySources.Where(s => !string.IsNullOrWhiteSpace(s.Directory)).ToArray();
        if (selected.Length == 0)
        {
            return _legacyInstallation ?? throw new InvalidOperationException("请先选择并搜索旧资料夹。");
        }
        if (selected.Any(s => s.Installation is null))
        {
            throw new InvalidOperationException("所选来源尚未识别成功，请检查每个应用的搜索结果。");
        }
        return new LegacyInstallation(
            selected[0].Installation!.Directory,
            null,
            [.. selected.SelectMany(s => s.Installation!.Modules)],
            [.. selected.SelectMany(s => s.Installation!.Warnings)]);
    }

    /// <summary>
    /// The installation is resolved only when the Run delegate executes, so a resolution error is
    /// raised inside Run rather than at the call. The success message depends on whether the new
    /// version is started.
    /// </summary>
    Task ImportLegacyAsync(
        bool start,
        LegacyInstallation? selected = null) =>
        Run(async () =>
        {
            await ImportLegacyUpdateAsync(selected ?? SelectedLegacyInstallation(), start);
        }, start ? "旧安装资料已导入，新版本已启动并通过配置加载验证。" : "旧安装资料已导入；可以稍后 START。");

    [RelayCommand(CanExecute = nameof(WorkspaceReady))]
    Task RecoverLegacyMigrationAsync() =>
        Run(() =>
        {
            // Recovery runs first so the configuration re-imported from the active workspace's
            // evrenix path and re-read into the settings is the recovered one.
            new EvreNix.Windows.LegacyMigrationCoordinator(_workspace.Active!).Recover();
            _manager.ImportConfiguration(_workspace.Active!.ConfigPath("evrenix"));
            ReadSettings();
        }, "迁移恢复已完成；请检查模块状态后启动。");

    /// <summary>
    /// The "测试" channel maps to the beta catalog; every other channel maps to stable.
    /// </summary>
    public string FixedCatalogAddress => ProductCatalogService.Address(SelectedChannel == "测试" ? "beta" : "stable");
    public string CurrentProduct => _workspace.ProductId.Length == 0 ? "尚未选择" : _workspace.ProductId;
    public bool HasProductCatalog => _productCatalog is not null;
    bool CanCheckProducts() => !IsBusy && CanUpdateSoftware;
    bool CanChooseProduct() => !IsBusy && CanUpdateSoftware && SelectedProduct is not null && _productCatalog is not null;

    /// <summary>
    /// Downloads also need an active workspace and a chosen product, unlike checking or choosing a
    /// product.
    /// </summary>
    bool CanDownloadProducts() => !IsBusy && CanUpdateSoftware && _workspace.Active is not null &&
        _productCatalog is not null && _workspace.ProductId.Length > 0;
    /// <summary>
    /// The row's package must still be one of the catalog's eligible packages for the current
    /// product and module, which guards against rows built from a stale catalog.
    /// </summary>
    bool CanInstallProduct(ProductModuleViewModel? row) =>
        WorkspaceReady() && CanUpdateSoftware && row?.CanInstall == true && row.Package is { } p &&
        _productCatalog is not null && _workspace.ProductId.Length > 0 &&
        _productCatalog.Eligible(_workspace.ProductId, row.ModuleId).Any(x => x == p);

    /// <summary>
    /// Re-evaluates CanExecute for the four product commands, whose predicates read fields the
    /// commands cannot observe themselves.
    /// </summary>
    void NotifyProductCommands()
    {
        CheckProductsCommand.NotifyCanExecuteChanged();
        ConfirmProductCommand.NotifyCanExecuteChanged();
        DownloadLatestProductsCommand.NotifyCanExecuteChanged();
        InstallProductModuleCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Automatically performs the same verified catalog sync as the button after activation is current.</summary>
    internal async Task StartupProductsAsync()
    {
        // Does nothing unless IsLive. An activation refresh failure is swallowed and only sets the
        // hint, so the catalog check still runs with the last known activation state.
        if (!IsLive) return;
        if (_activation is not null) try { await _activation.RefreshAsync(); } catch { ProductHint = "ActivationUnavailable"; }
        RefreshActivationProperties();
        Navigate("Updates");
        await CheckProductsCommand.ExecuteAsync(null);
    }

    [RelayCommand(CanExecute = nameof(CanCheckProducts), IncludeCancelCommand = true)]
    Task CheckProductsAsync(CancellationToken token) => ProductOperation(async () =>
    {
        await RefreshProductCatalogAsync(token);
    });

    [RelayCommand(CanExecute = nameof(CanChooseProduct), IncludeCancelCommand = true)]
    Task ConfirmProductAsync(CancellationToken token) => ProductOperation(async () =>
    {
        // Update permission is checked before the selection is read or the workspace is changed.
        await EnsureUpdatePermissionAsync(token);
        var id = SelectedProduct!.Id;
        // edition is null when no workspace is active or no cyvivel release is active, and in that
        // case any product may be chosen.
        var edition = _workspace.Active is null
            ? null
            : ManagedRelease.Active(_workspace.Active, "cyvivel");
        // An installed cyvivel edition locks the product: choosing a different variant is
        // refused rather than mixing editions.
        if (edition is not null && edition.Variant != id)
        {
            throw new InvalidOperationException("ProductEditionLocked");
        }
        _workspace.ProductId = id;
        OnPropertyChanged(nameof(CurrentProduct));
        RefreshProductModules();
        ProductHint = "已选择 " + SelectedProduct.Name + "。";
        // After a confirmed choice, automatic downloads fetch only the modules that have no legacy
        // executable yet (missingOnly is true).
        if (AutomaticDownloads)
        {
            await DownloadProductsCore(token, true);
        }
    });

    [RelayCommand(CanExecute = nameof(CanDownloadProducts), IncludeCancelCommand = true)]
    Task DownloadLatestProductsAsync(CancellationToken token) => ProductOperation(() => DownloadProductsCore(token, false));

    /// <summary>
    /// Downloads the package of each installable row one after another. With missingOnly, modules
    /// whose legacy state already has an executable path are skipped.
    /// </summary>
    async Task DownloadProductsCore(CancellationToken token, bool missingOnly)
    {
        await EnsureUpdatePermissionAsync(token);
        // If the product is chosen but no workspace is active, this only sets a hint and returns
        // without error, so ProductOperation shows that hint as the status.
        if (_workspace.Active is null)
        {
            ProductHint = "型号已保存。请先在 Settings 建立 Talrafen Ai 资料夹并重启；重启后自动下载。";
            return;
        }
        RefreshProductModules();
        foreach (var row in ProductModules.ToArray())
        {
            if (row.Package is { } package && row.CanInstall)
            {
                // Single throws if the manager state has no entry, or more than one entry, for the
                // module's legacy id.
                var state = State.Modules.Single(m => m.Id == TalrafenWorkspace.Module(row.ModuleId).LegacyId);
                if (missingOnly && !string.IsNullOrWhiteSpace(state.ExecutablePath))
                {
                    continue;
                }
                // Cancellation is checked before each download, so modules already downloaded keep
                // their verified status.
                token.ThrowIfCancellationRequested();

                row.Status = "正在下载并校验…";
                InstallProgress = 0;
                try
                {
                    await _workspace.DownloadAsync(package.Download, new Progress<double>(n => InstallProgress = n), token);
                    // Remembering the hash lets later rebuilds of the rows show the downloaded
                    // label for this package.
                    _verifiedProductDownloads.Add(package.Sha256);
                    row.Status = "已下载并校验，点击安装 / 更新";
                }
                catch
                {
                    // The row is marked retryable and the error is rethrown, which stops the
                    // remaining rows; ProductOperation then reports the failure.
                    row.Status = "下载未完成，可重试";
                    throw;
                }
            }
        }
        ProductHint = "最新应用下载检查完成；暂未发布的模块会保留提示。点击对应模块的“安装 / 更新”完成配置准备及入口切换。";
    }

    /// <summary>
    /// Always clears the rows first. If no catalog is loaded or the current product is not in it,
    /// the list stays empty.
    /// </summary>
    void RefreshProductModules()
    {
        ProductModules.Clear();
        if (_productCatalog is null || !_productCatalog.Products.Any(p => p.Id == _workspace.ProductId))
        {
            return;
        }
        // Only modules with a legacy id get a row, because each row is matched to legacy manager
        // state.
        foreach (var module in TalrafenWorkspace.Modules.Where(m => m.LegacyId is not null))
        {
            var package = _productCatalog.Latest(
                _workspace.ProductId,
                module.Id);
            var value = _manager.GetState().Modules.Single(m => m.Id == module.LegacyId);
            var active = _workspace.Active is null
                ? null
                : EvreNix.Core.Workspace.ManagedRelease.Active(_workspace.Active, module.Id);
            // The active managed version wins; otherwise a legacy executable path means a legacy
            // install of unknown version.
            var installed = active?.Version ??
                (string.IsNullOrWhiteSpace(value.ExecutablePath) ? "未安装" : "旧版，版本待确认");
            var canInstall = package is not null;
            var reason = package is null ? "暂未发布" : "可安装 / 更新";
            // Later checks override earlier ones in this order: unpublished, unsupported manager,
            // edition lock, not newer, already downloaded, and finally no update permission.
            if (package is not null && !package.ManagerSupported)
            {
                canInstall = false;
                reason = "需要 EvreNix " + package.MinimumManagerVersion + " 或更高版本";
            }
            if (package is not null && active is not null)
            {
                // For cyvivel the installed and offered variants must match. Other modules
                // accept only an installed variant of null or "common".
                var sameProduct = module.Id == "cyvivel"
                    ? active.Variant == package.Variant
                    : active.Variant is null or "common";
                if (!sameProduct)
                {
                    canInstall = false;
                    reason = "ProductEditionLocked";
                }
                else if (ReleaseVersion.Parse(active.Version).CompareTo(ReleaseVersion.Parse(package.Version)) >= 0)
                {
                    canInstall = false;
                    reason = active.Version == package.Version ? "已是最新" : "本机版本不低于清单版本";
                }
            }
            // The downloaded label is shown only while the package is still installable, so it
            // never hides a blocking reason.
            if (canInstall && package is not null && _verifiedProductDownloads.Contains(package.Sha256))
            {
                reason = "已下载并校验，点击安装 / 更新";
            }
            // Checked last so the activation status replaces every other reason.
            if (!CanUpdateSoftware)
            {
                canInstall = false;
                reason = ActivationStatus;
            }
            ProductModules.Add(new ProductModuleViewModel(
                module.Id,
                module.DirectoryName,
                package,
                installed,
                reason,
                canInstall));
        }
    }

    [RelayCommand(CanExecute = nameof(CanInstallProduct), IncludeCancelCommand = true)]
    Task InstallProductModuleAsync(ProductModuleViewModel row, CancellationToken token) => ProductOperation(async () =>
    {
        await InstallProductPackageAsync(row, token);
    });

    /// <summary>
    /// Repeats the install checks without IsBusy. It reads CanEdit straight from the manager state
    /// and requires the package to support this manager version.
    /// </summary>
    bool CanInstallProductAfterBusy(ProductModuleViewModel? row) =>
        _manager.GetState().CanEdit && CanUpdateSoftware && _workspace.Active is not null && row?.CanInstall == true &&
        row.Package is { } package && package.ManagerSupported &&
        _productCatalog?.Eligible(_workspace.ProductId, row.ModuleId).Contains(package) == true;

    /// <summary>
    /// A call made while another operation is busy returns immediately without running anything.
    /// Success copies ProductHint into the status. Cancellation and failure replace the hint with a
    /// message, and only failure sets IsError. The finally block clears IsBusy and refreshes even
    /// after an error.
    /// </summary>
    async Task ProductOperation(Func<Task> operation)
    {
        if (IsBusy)
        {
            return;
        }
        IsBusy = true;
        IsError = false;
        try
        {
            await operation();
            StatusMessage = ProductHint;
        }
        catch (OperationCanceledException)
        {
            ProductHint = "操作已取消。已完成的模块保留，可重新检查或继续安装。";
            StatusMessage = ProductHint;
        }
        catch (Exception ex)
        {
            IsError = true;
            ProductHint = "操作未完成：" + ex.Message + "。可重试检查更新；不会自动回退到其他清单。";
            StatusMessage = ProductHint;
        }
        finally
        {
            IsBusy = false;
            Refresh();
        }
    }

    public string WorkspaceStatus
    {
        get
        {
            var active = _workspace.Active;
            if (active is null)
            {
                // A prepared but inactive root takes effect only after the manager restarts.
                return _workspace.PendingRoot is { } pending
                    ? "已建立：" + pending + "；关闭并重新打开管理器后启用。"
                    : "尚未建立 Talrafen Ai 资料夹；当前保留旧版配置方式。";
            }
            // Roots are compared case-insensitively. A pending root that differs from the active
            // one is shown as taking effect on restart.
            return _workspace.PendingRoot is not { } selected || selected.Equals(active.Root, StringComparison.OrdinalIgnoreCase)
                ? "已启用：" + active.Root
                : "当前：" + active.Root + "；重启后启用：" + selected;
        }
    }
    /// <summary>
    /// Prefers the pending root so the folder just created is the one shown and opened, and falls
    /// back to an empty string.
    /// </summary>
    public string RootDirectory => _workspace.PendingRoot ?? _workspace.Active?.Root ?? "";

    public string PackageStatus
    {
        get
        {
            // Until a managed release is prepared, the text depends only on whether a workspace is
            // active.
            if (_preparedManagedRelease is not { } prepared)
            {
                return _workspace.Active is not null
                    ? "支持包含 module.manifest.json 的契约包；下载后仍需明确安装、准备配置和切换。"
                    : "未启用集中目录，继续使用原有手动 ZIP 流程。";
            }
            return "已安装 " + prepared.Version + "；集中配置" + (_managedConfigurationReady ? "已准备，可以切换入口" : "待初始化 / 合并");
        }
    }

    /// <summary>
    /// The branches are tried in order: busy, no active workspace, a start/stop in progress, then
    /// whether a release is selected.
    /// </summary>
    public string DownloadHint => IsBusy ? "正在处理当前操作，请等待完成或取消。"
        : _workspace.Active is null
            ? _workspace.PendingRoot is null
                ? "可以读取发布清单。下载前请在 Settings 建立 Talrafen Ai 资料夹，并重启管理器启用。"
                : "可以读取发布清单。Talrafen Ai 资料夹已建立，请关闭并重新打开管理器后下载。"
        : !State.CanEdit ? "可以读取发布清单。下载、安装和切换请等待当前启停流程结束，并在受管 App 停止后进行。"
        : SelectedRelease is not null ? "可以下载所选版本；下载后不会自动安装、切换或启动。"
        : "读取发布清单并选择版本后，可以下载。";
    bool WorkspaceReady() => CanEdit && _workspace.Active is not null;
    bool CanLoadCatalog() => !IsBusy && CanUpdateSoftware && !string.IsNullOrWhiteSpace(FeedAddress);
    bool CanDownloadRelease() => WorkspaceReady() && CanUpdateSoftware && SelectedRelease is not null;
    /// <summary>
    /// Configuration can be prepared only for the module whose package was just installed, so
    /// switching the selected upgrade module disables it.
    /// </summary>
    bool CanPrepareConfig() => WorkspaceReady() && CanUpdateSoftware && _preparedManagedRelease is not null &&
        _preparedModuleId == SelectedUpgradeModule?.Id;

    void NotifyWorkspaceCommands()
    {
        InitializeWorkspaceCommand.NotifyCanExecuteChanged();
        LoadCatalogCommand.NotifyCanExecuteChanged();
        DownloadReleaseCommand.NotifyCanExecuteChanged();
        MergePackageConfigurationCommand.NotifyCanExecuteChanged();
        ImportCentralConfigurationCommand.NotifyCanExecuteChanged();
        EditCentralConfigurationCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(WorkspaceStatus));
        OnPropertyChanged(nameof(RootDirectory));
        OnPropertyChanged(nameof(PackageStatus));
        OnPropertyChanged(nameof(DownloadHint));
    }

    [RelayCommand]
    void BrowseInstallParent()
    {
        var path = _dialogs.PickFolder();
        if (path is not null)
        {
            InstallParentDirectory = path;
        }
    }

    [RelayCommand(CanExecute = nameof(Editable))]
    Task InitializeWorkspaceAsync() => Run(() =>
    {
        // Without an active workspace, the manager configuration is copied from the legacy
        // watchdog_config.json in the data directory.
        var configPath = _workspace.Active?.ConfigPath("evrenix") ??
            Path.Combine(State.DataDirectory, "watchdog_config.json");
        _workspace.Prepare(InstallParentDirectory, configPath);
        OnPropertyChanged(nameof(WorkspaceStatus));
        OnPropertyChanged(nameof(RootDirectory));
    }, "Talrafen Ai 资料夹已建立，管理器配置已无损复制。请关闭并重新打开管理器启用；三个 App 未被启动或迁移。");

    [RelayCommand]
    void OpenWorkspaceDirectory()
    {
        // An empty or missing root opens nothing.
        if (Directory.Exists(RootDirectory))
        {
            _dialogs.OpenFolder(RootDirectory);
        }
    }

    [RelayCommand(CanExecute = nameof(CanLoadCatalog), IncludeCancelCommand = true)]
    Task LoadCatalogAsync(CancellationToken token) => Run(async () =>
    {
        await EnsureUpdatePermissionAsync(token);
        // The trimmed address is stored on the workspace before the fetch, so the catalog request
        // uses it.
        _workspace.CatalogAddress = FeedAddress.Trim();
        IReadOnlyList<CatalogRelease> releases = await _workspace.CatalogAsync(token);
        AvailableReleases.Clear();
        foreach (var release in releases)
        {
            AvailableReleases.Add(release);
        }
        // Selects the first release, or null when the catalog is empty.
        SelectedRelease = AvailableReleases.FirstOrDefault();
    }, "发布清单已载入；选择版本后可下载。未自动安装或切换程序。");

    [RelayCommand(CanExecute = nameof(CanDownloadRelease), IncludeCancelCommand = true)]
    Task DownloadReleaseAsync(CancellationToken token) => Run(async () =>
    {
        await RunDownloadAsync(token);
    }, "下载完成，文件大小与 SHA-256 已核对。点击安装后仍需准备集中配置及明确切换。");

    async Task InstallManagedAsync(
        string id,
        string zip,
        CatalogRelease expected,
        CancellationToken token)
    {
        // Prepared state is cleared first so a failed install leaves no half-prepared release for
        // CanPrepareConfig.
        _preparedManagedRelease = null;
        _managedConfigurationReady = false;
        ManagedRelease prepared = await _workspace.InstallAsync(id, zip, expected,
            new Progress<double>(v => InstallProgress = v), token);
        _preparedManagedRelease = prepared;
        _preparedModuleId = id;
        InstallDirectory = prepared.Directory;
        Executables.Clear();
        Executables.Add(prepared.EntryPoint);
        SelectedExecutable = prepared.EntryPoint;
        // Packages whose adapter requires preparation are merged right away from the legacy
        // executable path. Otherwise the configuration stays unprepared until
        // MergePackageConfiguration runs.
        if (ModuleConfigurationAdapters.RequiresPreparation(prepared))
        {
            // The legacy path comes from SelectedUpgradeModule, not from the id parameter, so the
            // two are expected to name the same module.
            var legacyPath = _manager.GetState().Modules.Single(m => m.Id == SelectedUpgradeModule!.Id).ExecutablePath;
            _workspace.Merge(prepared, legacyPath);
            _managedConfigurationReady = true;
        }
        OnPropertyChanged(nameof(PackageStatus));
    }

    [RelayCommand(CanExecute = nameof(CanPrepareConfig))]
    Task MergePackageConfigurationAsync() => Run(async () =>
    {
        await EnsureUpdatePermissionAsync();
        var legacyPath = _manager.GetState().Modules.Single(m => m.Id == SelectedUpgradeModule!.Id).ExecutablePath;
        // Merges into the release prepared by InstallManagedAsync, then enables activation.
        _workspace.Merge(_preparedManagedRelease!, legacyPath);
        _managedConfigurationReady = true;
        OnPropertyChanged(nameof(PackageStatus));
        ActivatePackageCommand.NotifyCanExecuteChanged();
    }, "集中配置已准备：原参数保留，新增字段已补入。尚未切换或启动程序。");

    /// <summary>
    /// Opens the JSON editor for a module's central configuration, or for supplied text when
    /// initial is given. It throws if neither exists, and it throws if the stored schema version
    /// falls outside the active release's minimum–maximum range. The edited text is saved through
    /// the workspace in the editor callback.
    /// </summary>
    void EditCentral(string id, string? initial = null)
    {
        var snapshot = _workspace.Read(id);
        if (snapshot is null && initial is null)
        {
            throw new InvalidOperationException("尚无集中配置，请先导入 JSON 副本或安装契约包并初始化。");
        }
        var release = ManagedRelease.Active(_workspace.Active!, id);
        if (release is not null && snapshot is not null &&
            (snapshot.SchemaVersion < release.MinimumSchema || snapshot.SchemaVersion > release.MaximumSchema))
        {
            throw new InvalidDataException("配置版本与已激活程序不兼容。");
        }
        _dialogs.EditJson(
            $"{TalrafenWorkspace.Module(id).DirectoryName} · revision {snapshot?.Revision ?? 0L}",
            initial ?? snapshot!.Content.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
            returned =>
            {
                _workspace.SaveConfigurationJson(id, returned);
            });
    }
    [RelayCommand(CanExecute = nameof(WorkspaceReady))]
    Task EditCentralConfigurationAsync() => Run(() =>
    {
        // Falls back to the first module when none is selected.
        EditCentral((SelectedConfigModule ?? Modules.First()).Id);
    }, "集中配置窗口已关闭；旧版 App 的原配置位置不变。");

    [RelayCommand(CanExecute = nameof(WorkspaceReady))]
    Task ImportCentralConfigurationAsync() => Run(() =>
    {
        var select = _dialogs.PickConfiguration();
        if (select is null)
        {
            return;
        }
        var text = File.ReadAllText(select);
        // The file text is passed through StrictJson.Object before the editor opens; its return
        // value is not used, and the source file is never written.
        StrictJson.Object(text);
        EditCentral((SelectedConfigModule ?? Modules.First()).Id, text);
    }, "配置副本编辑已结束。未修改源文件；旧版 App 尚不会自动改用集中配置。");

}
