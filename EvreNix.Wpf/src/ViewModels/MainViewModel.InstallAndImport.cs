/*
 * Installs module packages, imports an older installation into the active workspace, and reloads
 * the product catalog, all as steps of the main view model. When no workspace is active,
 * installing only extracts a zip so the user can choose an executable; otherwise the zip goes to
 * managed installation. Legacy import first settles one release per module, either reusing a
 * current release or downloading the catalog's latest package. It then asks the user how to merge
 * parameters, runs the migration off the UI thread and reloads configuration. Catalog refresh
 * empties the product lists before fetching, so a failed fetch leaves no stale products on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using EvreNix.Core.Models;
using EvreNix.Core.Workspace;
using EvreNix.Updates;
using EvreNix.Windows;
using EvreNix.Wpf.Services;

namespace EvreNix.Wpf.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    private async Task InstallLocalPackageAsync(System.Threading.CancellationToken token)
    {
        await EnsureUpdatePermissionAsync(token);
        if (_workspace.Active is null)
        {
            var id = SelectedUpgradeModule.Id;
            _manager.BackupModuleConfiguration(id);
            // Progress is reset before extraction, and Progress<double> posts each report to the
            // context it was created on, so extraction updates reach the bound property there.
            InstallProgress = 0;
            var progress = new Progress<double>(value => InstallProgress = value);
            var extracted = await _updates.ExtractAsync(id, ZipPath, progress, token);
            // The prepared module id, install directory and executable list recorded here wait for
            // a later step that picks the executable to use.
            _preparedModuleId = id;
            InstallDirectory = extracted.InstallDirectory;
            Executables.Clear();
            foreach (var executable in extracted.Executables) Executables.Add(executable);
            // A single executable is preselected; with zero or several, the user must choose.
            SelectedExecutable = Executables.Count == 1 ? Executables[0] : null;
            return;
        }
        // Release metadata goes along only when the zip is the file most recently downloaded; any
        // other zip installs without it.
        await InstallManagedAsync(SelectedUpgradeModule.Id, ZipPath,
            _downloadedPath == ZipPath ? _downloadedRelease : null, token);
    }

    private async Task ImportLegacyUpdateAsync(LegacyInstallation? selected = null, bool start = false)
    {
        var installation = selected ?? SelectedLegacyInstallation();
        var workspace = _workspace.Active ?? throw new InvalidOperationException("请先建立新安装目录。");
        // This check comes before any download, so a running system fails fast without fetching
        // packages.
        if (!_manager.GetState().CanEdit)
            throw new InvalidOperationException("请先点击顶部 STOP SYSTEM，停止受管程序后再导入。");

        var releases = new Dictionary<string, ManagedRelease>();
        foreach (var source in installation.Modules)
        {
            var existing = ManagedRelease.Active(workspace, source.ModuleId);
            // An existing "cyvivel" release whose variant differs from the chosen product cannot
            // be imported over, so the product edition stays fixed once installed.
            if (existing is not null && source.ModuleId == "cyvivel"
                && _workspace.ProductId.Length > 0 && existing.Variant != _workspace.ProductId)
                throw new InvalidOperationException("ProductEditionLocked");
            // A release already on the new configuration lifecycle (version 2 or later), or one
            // that only simulates, is reused rather than downloaded again. For "cyvivel" this
            // holds only when it uses the "cyvivel-config-v1" adapter.
            if (existing is not null && (existing.ConfigurationLifecycleVersion >= 2 || existing.SimulationOnly)
                && (source.ModuleId != "cyvivel"
                    || existing.ConfigurationAdapter == "cyvivel-config-v1"))
            {
                releases[source.ModuleId] = existing;
                continue;
            }
            // A product id is needed only for modules that must be downloaded; an import where
            // every module is reused can proceed without one.
            if (_workspace.ProductId.Length == 0)
                throw new InvalidOperationException("请先在 Updates 选择产品型号，再从旧目录导入。");
            var productCatalog = await _workspace.ProductCatalogAsync(CancellationToken.None);
            var package = productCatalog.Latest(_workspace.ProductId, source.ModuleId)
                ?? throw new InvalidOperationException($"该型号的适配版本暂未发布：{source.ModuleId}");
            LegacySummary = $"正在下载适配版本：{source.ModuleId} {package.Version}";
            var path = await _workspace.DownloadAsync(package.Download, new Progress<double>(v => InstallProgress = v),
                CancellationToken.None);
            releases[source.ModuleId] = await _workspace.InstallAsync(source.ModuleId, path, package.Download,
                new Progress<double>(v => InstallProgress = v), CancellationToken.None);
        }
        // The check is repeated because the downloads and installs above are awaited and the
        // managed programs may have been started meanwhile. Failing here happens before the
        // migration writes anything.
        if (!_manager.GetState().CanEdit)
            throw new InvalidOperationException("请先停止受管程序，迁移尚未开始。");

        var preview = LegacyParameterPreview.Build(workspace, installation, releases);
        var choice = _dialogs.ReviewParameterMigration(preview);
        // Cancel is raised as OperationCanceledException, so callers can tell a user cancellation
        // apart from a failure.
        if (choice == ParameterMigrationChoice.Cancel)
            throw new OperationCanceledException("已取消旧参数迁移，目标现场资料未改动。");
        // Each "cyvivel" module is stamped with the variant of the release it maps to, so the
        // import uses the confirmed edition. Every "cyvivel" module reached this point through
        // the loop, so the dictionary lookup has an entry.
        installation = installation with
        {
            Modules = installation.Modules.Select(source => source.ModuleId == "cyvivel"
                ? source with { ConfirmedVariant = releases[source.ModuleId].Variant }
                : source).ToArray()
        };
        // The import runs on a thread-pool thread so the UI stays responsive. A blank user-data
        // directory is passed as null, and both flags come from one dialog choice, so at most one
        // of them is true.
        var result = await System.Threading.Tasks.Task.Run(() =>
        {
            var coordinator = new LegacyMigrationCoordinator(workspace);
            return coordinator.Import(installation, releases,
                choice == ParameterMigrationChoice.UseImported,
                string.IsNullOrWhiteSpace(LegacyUserDataDirectory) ? null : LegacyUserDataDirectory,
                choice == ParameterMigrationChoice.KeepCurrent);
        });

        // The manager reloads its configuration from the workspace's "evrenix" config path, then
        // ReadSettings refreshes the view model's settings.
        _manager.ImportConfiguration(workspace.ConfigPath("evrenix"));
        ReadSettings();
        if (start)
        {
            await StartAndVerifyManagedAsync();
        }
        LegacySummary = $"{(start ? "已导入并启动；新版本已通过配置加载验证。" : "已导入，待启动。")}{Environment.NewLine}报告：{result.ReportPath}";
    }

    private async Task RefreshProductCatalogAsync(CancellationToken token)
    {
        await EnsureUpdatePermissionAsync(token);
        _productCatalog = null;
        Products.Clear();
        ProductModules.Clear();
        SelectedProduct = null;
        OnPropertyChanged("HasProductCatalog");
        // The channel is set before fetching so the catalog matches the selection: "测试" maps to
        // beta and any other value to stable.
        _workspace.Channel = SelectedChannel == "测试" ? "beta" : "stable";
        var catalog = await _workspace.ProductCatalogAsync(token);
        _productCatalog = catalog;
        foreach (var product in catalog.Products) Products.Add(product);
        // SingleOrDefault yields null when the stored product id is absent from the catalog, and
        // it throws if two products share that id.
        SelectedProduct = Products.SingleOrDefault(p => p.Id == _workspace.ProductId);
        OnPropertyChanged("HasProductCatalog");
        RefreshProductModules();
        ProductHint = $"已读取最新 OSS 清单（{catalog.PublishedUtc.ToLocalTime():yyyy-MM-dd HH:mm}）。";
        if (SelectedProduct is null)
        {
            ProductHint += "请选择型号并确认，将自动下载最新应用。";
            return;
        }
        // Downloads start only when a product is selected and automatic downloads are on; with
        // true passed in, DownloadProductsCore runs as part of the refresh.
        if (AutomaticDownloads)
        {
            await DownloadProductsCore(token, true);
        }
    }
}
