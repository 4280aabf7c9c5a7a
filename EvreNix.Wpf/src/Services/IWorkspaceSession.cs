using EvreNix.Core.Workspace;
using EvreNix.Updates;

namespace EvreNix.Wpf.Services;

/// <summary>
/// The view-model's access to the Talrafen Ai folder: the active root, the preferences kept for
/// the update pages, and the catalogue, download, install and configuration jobs.
/// </summary>
public interface IWorkspaceSession
{
    /// <summary>The root in use; null means no central folder is active.</summary>
    TalrafenWorkspace? Active { get; }
    /// <summary>A root created by Prepare that becomes active after a restart.</summary>
    string? PendingRoot { get; }
    string CatalogAddress { get; set; }
    /// <summary>"stable" or "beta".</summary>
    string Channel { get; set; }
    /// <summary>The chosen product edition, "" when none.</summary>
    string ProductId { get; set; }
    bool AutoDownloadLatest { get; set; }
    void Prepare(string installParent, string managerConfigPath);
    Task<IReadOnlyList<CatalogRelease>> CatalogAsync(CancellationToken token);
    Task<ProductCatalog> ProductCatalogAsync(CancellationToken token);
    Task<string> DownloadAsync(CatalogRelease release, IProgress<double>? progress, CancellationToken token);
    Task<ManagedRelease> InstallAsync(string id, string zipPath, CatalogRelease? expected, IProgress<double>? progress, CancellationToken token);
    void Merge(ManagedRelease release, string? previousExecutable);
    ConfigSnapshot? Read(string id);
    void SaveConfigurationJson(string id, string json);
}
