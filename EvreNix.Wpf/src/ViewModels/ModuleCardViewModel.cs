/*
 * Wraps one module's state for a card in the UI. Its commands call back to the owner with the
 * module id or state. Update swaps in a new state and refreshes all bindings, and the upgrade and
 * process commands are re-queried when their gates change.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvreNix.Core.Models;

namespace EvreNix.Wpf.ViewModels;

public sealed class ModuleCardViewModel : ObservableObject
{
    public void SetUpdateAllowed(bool allowed)
    {
        // The command is only re-queried when the flag actually changes.
        if (_canUpgrade == allowed) return;
        _canUpgrade = allowed;
        UpgradeCommand.NotifyCanExecuteChanged();
    }

    private string _configurationMode = "原版配置 · 兼容模式";
    public string ConfigurationMode => _configurationMode;
    public void SetConfigurationMode(string mode)
    {
        if (_configurationMode == mode) return;
        _configurationMode = mode;
        OnPropertyChanged(nameof(ConfigurationMode));
    }
    public string Id => _state.Id;
    public string Name => _state.Name;
    public string Status => _state.Status;
    public string Version => _state.Version;
    public string Pid => _state.Pid?.ToString() ?? "—";
    /// <summary>
    /// These values look like resource keys rather than display text: "ModuleProcessClose" is used
    /// while a process id exists, and "ModuleProcessStart" otherwise.
    /// </summary>
    public string ProcessActionText => _state.Pid is null ? "ModuleProcessStart" : "ModuleProcessClose";
    public string Memory => _state.Memory + " MB";
    public string LastHeartbeat => _state.LastHeartbeat;
    public string ExecutablePath => _state.ExecutablePath;
    /// <summary>
    /// An empty executable path takes precedence over the status text.
    /// </summary>
    public string Detail => _state.ExecutablePath.Length == 0 ? "尚未配置应用程序" : _state.Status;
    private EvreNix.Core.Models.ModuleState _state;
    private bool _canEdit;
    public bool CanEdit => _canEdit;
    private bool _canUpgrade;
    /// <summary>
    /// Error text wins over a running process: a status of "Start failed" with pid 42 gives Error.
    /// With no error text, a null pid gives Configured and a pid gives Running. The text matching
    /// ignores case.
    /// </summary>
    public ModuleStatus StatusValue => _state.Status.Contains("Error", StringComparison.OrdinalIgnoreCase) || _state.Status.Contains("failed", StringComparison.OrdinalIgnoreCase) || _state.Status.Contains("unconfirmed", StringComparison.OrdinalIgnoreCase) ? ModuleStatus.Error : _state.Pid is null ? ModuleStatus.Configured : ModuleStatus.Running;
    public IRelayCommand DetailsCommand { get; }
    public IRelayCommand ConfigureCommand { get; }
    public IRelayCommand UpgradeCommand { get; }
    public IAsyncRelayCommand ProcessActionCommand { get; }

    public ModuleCardViewModel(ModuleState state, Action<string> details, Action<string> configure, Action<string> upgrade, Func<ModuleState, Task> processAction, Func<bool> processActionsAllowed)
    {
        _state = state;
        DetailsCommand = new RelayCommand(() => details(Id));
        ConfigureCommand = new RelayCommand(() => configure(Id));
        UpgradeCommand = new RelayCommand(() => upgrade(Id), () => _canUpgrade);
        // The process action needs the module to allow control and the owner's global gate to be
        // true; the command re-reads _state, so it acts on the latest state after an Update.
        ProcessActionCommand = new AsyncRelayCommand(() => processAction(_state), () => _state.CanControlProcess && processActionsAllowed());
    }

    public void Update(ModuleState state, bool canEdit)
    {
        // Skips notifications when neither the state nor the edit flag has changed.
        if (_state == state && _canEdit == canEdit) return;
        _state = state;
        _canEdit = canEdit;
        // An empty property name tells bindings that every property on the card may have changed.
        OnPropertyChanged(string.Empty);
        ProcessActionCommand.NotifyCanExecuteChanged();
    }
}
