/*
 * Installs one product module package in steps: it checks permission, downloads, clears the
 * prepared upgrade state, installs and merges the configuration, then activates the release. The
 * managed service's CanEdit state is checked again after each slow step, and cancellation is
 * honoured between steps.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvreNix.Core.Models;
using EvreNix.Core.Workspace;
using EvreNix.Updates;
using EvreNix.Windows;

namespace EvreNix.Wpf.ViewModels;

public partial class MainViewModel
{
    private async Task InstallProductPackageAsync(ProductModuleViewModel row, CancellationToken token)
    {
        // Permission is checked before the row's installability is evaluated.
        await EnsureUpdatePermissionAsync(token);
        // A stale row may be queued before the service stops; never start a guarded install then.
        if (!CanInstallProductAfterBusy(row))
            throw new InvalidOperationException("当前不能安装此模块，请停止受管程序并重新检查更新。");
        ProductPackage package = row.Package!;
        row.Status = "下载并校验…";
        // The download reports progress through InstallProgress, which the install step reuses.
        string zip = await _workspace.DownloadAsync(package.Download, new Progress<double>(v => InstallProgress = v), token);
        token.ThrowIfCancellationRequested();
        // The service may have restarted during the download, so nothing is installed unless
        // editing is still allowed.
        if (!_manager.GetState().CanEdit) throw new InvalidOperationException("受管程序尚未停止。");
        // Single throws unless exactly one manager module carries this product's legacy id.
        SelectedUpgradeModule = Modules.Single(m => m.Id == TalrafenWorkspace.Module(row.ModuleId).LegacyId);
        // The earlier prepared release, configuration flag, module id and executable list are
        // cleared so they cannot be used with the new install.
        _preparedManagedRelease = null;
        _managedConfigurationReady = false;
        _preparedModuleId = null;
        Executables.Clear();
        SelectedExecutable = null;
        row.Status = "安装并准备外置配置…";
        ManagedRelease? release = await _workspace.InstallAsync(row.ModuleId, zip, package.Download, new Progress<double>(v => InstallProgress = v), token);
        token.ThrowIfCancellationRequested();
        // The existing account must be able to edit the accepted candidate.
        await EnsureUpdatePermissionAsync(token);
        // The current executable path is captured before the merge so the new release can be
        // merged against the previous entry point.
        var previousModule = _manager.GetState().Modules.Single(m => m.Id == SelectedUpgradeModule!.Id);
        string? prior = previousModule.ExecutablePath;
        await Task.Run(() =>
        {
            _workspace.Merge(release, prior);
            ModuleConfigurationAdapters.Check(_workspace.Active, release);
        });
        token.ThrowIfCancellationRequested();
        // Revalidate after the slow transaction.
        if (!_manager.GetState().CanEdit) throw new InvalidOperationException("受管程序状态发生变化，尚未切换入口。");
        // Activation switches the entry point and refreshes the executable list through the
        // callback.
        release.Activate(_workspace.Active, RefreshExecutables);
        RefreshProductModules();
        ProductHint = $"{row.Name} {package.Version} 安装完成，配置已校验。可以安装下一个模块，完成后手动 START。";
    }
}
