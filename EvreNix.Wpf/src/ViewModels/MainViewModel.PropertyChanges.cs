/*
 * Reacts to changes of the toolkit-generated observable properties. The hooks re-query command
 * CanExecute states, drop state tied to the old value, or copy the new value into the workspace
 * settings.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using EvreNix.Core.Workspace;
using EvreNix.Updates;

namespace EvreNix.Wpf.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    private string? _selectedExecutable;

    partial void OnIsBusyChanged(bool value)
    {
        // Busy state gates editing and every module card's action, so each card command must
        // re-query its CanExecute.
        OnPropertyChanged(nameof(CanEdit));
        foreach (var module in Modules)
        {
            module.ProcessActionCommand.NotifyCanExecuteChanged();
        }
        NotifyCommands();
    }

    partial void OnZipPathChanged(string value)
    {
        // A path other than the downloaded file's forgets the remembered release, so extraction no
        // longer refers to that download.
        if (value != _downloadedPath)
        {
            _downloadedRelease = null;
        }
        ExtractPackageCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedExecutableChanged(string? value)
    {
        ActivatePackageCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedUpgradeModuleChanged(ModuleCardViewModel? value)
    {
        // Choosing a module other than the prepared one discards its executables, selection and
        // install directory; reselecting the prepared module keeps them.
        if (_preparedModuleId != value?.Id)
        {
            Executables.Clear();
            SelectedExecutable = null;
            InstallDirectory = "";
        }
        ExtractPackageCommand.NotifyCanExecuteChanged();
    }

    partial void OnLegacyDirectoryChanged(string value)
    {
        _legacyInstallation = null;
        NotifyLegacyCommands();
    }

    partial void OnSelectedProductChanged(ProductDefinition? value)
    {
        ConfirmProductCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedChannelChanged(string value)
    {
        // Only the "测试" label selects beta; every other label selects stable.
        _workspace.Channel = value == "测试" ? "beta" : "stable";
        // The cached catalog and product lists belonged to the previous channel, so they are
        // cleared until the next update check.
        _productCatalog = null;
        Products.Clear();
        ProductModules.Clear();
        SelectedProduct = null;
        ProductHint = "渠道已切换，请检查更新。";
        OnPropertyChanged(nameof(FixedCatalogAddress));
        OnPropertyChanged(nameof(HasProductCatalog));
        NotifyProductCommands();
    }

    partial void OnAutomaticDownloadsChanged(bool value)
    {
        _workspace.AutoDownloadLatest = value;
    }

    partial void OnFeedAddressChanged(string value)
    {
        LoadCatalogCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedReleaseChanged(CatalogRelease? value)
    {
        if (value is not null)
        {
            // SingleOrDefault yields null when no card matches the release's legacy id and throws
            // if several do.
            SelectedUpgradeModule = Modules.SingleOrDefault(m => m.Id == TalrafenWorkspace.Module(value.ModuleId).LegacyId);
        }
        DownloadReleaseCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(DownloadHint));
    }
}
