/*
 * Exposes global stop and restart as bound commands, each passing a _manager call and a status
 * message to the shared Run helper.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvreNix.Core.Models;
using EvreNix.Core.Services;
using EvreNix.Core.Workspace;
using EvreNix.Updates;

namespace EvreNix.Wpf.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The toolkit generates StopCommand, enabled only while CanStop returns true.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStop))]
    private async Task StopAsync()
        => await Run(() => _manager.StopAsync(), "已提交全局 STOP。");

    /// <summary>
    /// Generates RestartCommand, gated by CanRestart.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRestart))]
    private async Task RestartAsync()
        => await Run(() => _manager.RestartAsync(), "已提交全局 RESTART。");
}
