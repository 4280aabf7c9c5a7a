/*
 * Starts the managed applications. When a workspace is active, it checks configurations first,
 * waits for processes and verifies startup, and stops everything if any step after start fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using EvreNix.Core.Models;
using EvreNix.Core.Workspace;
using EvreNix.Updates;
using EvreNix.Windows;

namespace EvreNix.Wpf.ViewModels;

public partial class MainViewModel
{
    private async Task StartAndVerifyManagedAsync()
    {
        // Fails fast when nothing is prepared or a start or stop is already in progress.
        if (!_manager.GetState().CanStart) throw new InvalidOperationException("当前没有可启动的已准备应用，或系统仍在启停处理中。");
        var w = _workspace.Active;
        if (w is not null)
        {
            // A leftover migration journal means a folder migration was interrupted, so startup is
            // refused until it is recovered.
            if (File.Exists(new MigrationTransaction(w).JournalPath)) throw new InvalidOperationException("旧目录迁移尚未完成，请先恢复。");
            // Only modules that have a legacy id are considered, and OfType drops modules that
            // have no active release.
            var releases = TalrafenWorkspace.Modules.Where(m => m.LegacyId is not null).Select(m => ManagedRelease.Active(w, m.Id)).OfType<ManagedRelease>().ToArray();
            // Complete every schema-2 write before runtime receives control.
            foreach (var release in releases)
            {
                await Task.Run(() => release.CheckConfiguration(w));
                release.CheckConfiguration(w);
            }
            await _manager.StartAsync();
            try
            {
                var watch = Stopwatch.StartNew();
                // Polls every 200 ms until each module with a configured executable has a process
                // id; after 45 seconds it gives up with a timeout.
                while (_manager.GetState().Modules.Any(m => !string.IsNullOrWhiteSpace(m.ExecutablePath) && m.Pid is null))
                {
                    if (watch.Elapsed > TimeSpan.FromSeconds(45)) throw new TimeoutException("受管应用未能完成启动，请检查模块日志。");
                    await Task.Delay(200);
                }
                // Releases carry the canonical id; the manager's modules carry the legacy App_n id.
                await ManagedStartupVerifier.VerifyAsync(w, releases, id => _manager.GetState().Modules.FirstOrDefault(m => m.Id == TalrafenWorkspace.Module(id).LegacyId)?.Pid, CancellationToken.None);
            }
            catch (Exception)
            {
                // Any failure after StartAsync, including the timeout or a failed verification,
                // stops the started processes before the exception is rethrown.
                await _manager.StopAsync();
                throw;
            }
        }
        else await _manager.StartAsync();
    }
}
