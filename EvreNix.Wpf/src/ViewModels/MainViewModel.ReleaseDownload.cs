/*
 * Downloads the selected release with progress reporting and records which release produced the
 * downloaded file.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvreNix.Core.Models;
using EvreNix.Core.Workspace;
using EvreNix.Updates;
using EvreNix.Windows;

namespace EvreNix.Wpf.ViewModels;

public partial class MainViewModel
{
    private async Task RunDownloadAsync(CancellationToken token)
    {
        await EnsureUpdatePermissionAsync(token);
        var r = SelectedRelease;
        InstallProgress = 0;
        ZipPath = await _workspace.DownloadAsync(r, new Progress<double>(v => InstallProgress = v), token);
        // The path and the release are stored as a pair so later steps can tell which release the
        // downloaded zip belongs to.
        _downloadedPath = ZipPath;
        _downloadedRelease = r;
    }
}
