using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using EvreNix.Core.Activation;
using EvreNix.Core.Workspace;
using EvreNix.Updates;
using EvreNix.Windows;

namespace EvreNix.Wpf.Services;

/// <summary>
/// Joins the workspace services for the view-model. Catalogue, download and install calls pass
/// the update activation check first; preferences are kept in one JSON file.
/// </summary>
public sealed class WorkspaceSession : IWorkspaceSession
{
    private readonly string _preferencesPath;
    private readonly string _protectedSource;
    private readonly string? _fixtures;
    private readonly HttpClient _http;
    private readonly IUpdateActivationService _activation;
    private readonly JsonObject _preferences;
    // The revision each configuration was handed out at, which its save must still find.
    private readonly Dictionary<string, long> _readRevisions = new();

    public WorkspaceSession(string preferencesPath, string? talrafenRoot, string protectedSource, string? fixtures, HttpClient? http, IUpdateActivationService activation)
    {
        _preferencesPath = preferencesPath;
        _protectedSource = protectedSource;
        _fixtures = fixtures;
        _http = http ?? PackageDownloadService.CreateClient();
        _activation = activation;
        _preferences = File.Exists(preferencesPath) ? StrictJson.Object(File.ReadAllText(preferencesPath)) : new JsonObject();
        Active = talrafenRoot is null ? null : new TalrafenWorkspace(talrafenRoot, protectedSource);
    }

    /// <summary>The root saved by Prepare, or null when none was saved.</summary>
    public static string? ReadRoot(string preferencesPath) =>
        File.Exists(preferencesPath) ? StrictJson.Object(File.ReadAllText(preferencesPath))["root"]?.GetValue<string>() : null;

    public TalrafenWorkspace? Active { get; }
    public string? PendingRoot => _preferences["root"]?.GetValue<string>();
    public string CatalogAddress { get => Get("catalogAddress", ""); set => Set("catalogAddress", value); }
    public string Channel { get => Get("channel", "stable"); set => Set("channel", value); }
    public string ProductId { get => Get("productId", ""); set => Set("productId", value); }
    // A fresh installation downloads the latest packages automatically.
    public bool AutoDownloadLatest { get => _preferences["autoDownloadLatest"]?.GetValue<bool>() ?? true; set => Set("autoDownloadLatest", value); }

    private string Get(string key, string fallback) => _preferences[key]?.GetValue<string>() ?? fallback;
    private void Set(string key, JsonNode? value)
    {
        _preferences[key] = value;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_preferencesPath))!);
        TalrafenWorkspace.AtomicWrite(_preferencesPath, _preferences.ToJsonString());
    }

    /// <summary>
    /// Creates and initializes "Talrafen Ai" under the parent, copies the manager configuration
    /// unless the folder already has one, and records the folder for the next start.
    /// </summary>
    public void Prepare(string installParent, string managerConfigPath)
    {
        var root = Path.Combine(Path.GetFullPath(installParent), "Talrafen Ai");
        if (_fixtures is not null && !TalrafenWorkspace.Within(root, _fixtures))
            throw new InvalidOperationException("隔离验证的安装根目录必须位于测试夹具目录内。");
        var workspace = new TalrafenWorkspace(root, _protectedSource);
        workspace.Initialize();
        var target = workspace.ConfigPath("evrenix");
        if (!File.Exists(target) && File.Exists(managerConfigPath)) File.Copy(managerConfigPath, target);
        Set("root", workspace.Root);
    }

    public async Task<IReadOnlyList<CatalogRelease>> CatalogAsync(CancellationToken token)
    {
        await _activation.EnsureCanUpdateAsync(token);
        return await new PackageDownloadService(_http, Active).GetCatalogAsync(CatalogAddress, token);
    }

    public async Task<ProductCatalog> ProductCatalogAsync(CancellationToken token)
    {
        await _activation.EnsureCanUpdateAsync(token);
        return await new ProductCatalogService(_http).ReadAsync(Channel, token);
    }

    public async Task<string> DownloadAsync(CatalogRelease release, IProgress<double>? progress, CancellationToken token)
    {
        await _activation.EnsureCanUpdateAsync(token);
        return await new PackageDownloadService(_http, Active).DownloadAsync(release, progress, token);
    }

    public async Task<ManagedRelease> InstallAsync(string id, string zipPath, CatalogRelease? expected, IProgress<double>? progress, CancellationToken token)
    {
        await _activation.EnsureCanUpdateAsync(token);
        return await new ManagedPackageInstaller(Workspace()).InstallAsync(id, zipPath, expected, progress, token);
    }

    /// <summary>
    /// Every release prepares through the configuration adapters, which merge a release without
    /// an adapter and record the factory origin of a fresh install.
    /// </summary>
    public void Merge(ManagedRelease release, string? previousExecutable) =>
        ModuleConfigurationAdapters.Prepare(Workspace(), release, previousExecutable);

    public ConfigSnapshot? Read(string id)
    {
        var snapshot = new ConfigurationStore(Workspace()).Read(id);
        _readRevisions[id] = snapshot?.Revision ?? 0;
        return snapshot;
    }

    /// <summary>
    /// Saves edited JSON over the revision it was read at, so the store refuses it once another
    /// save came between; the active release's schema, when there is one, validates it and sets
    /// the schema version of a first save.
    /// </summary>
    public void SaveConfigurationJson(string id, string json)
    {
        var workspace = Workspace();
        var store = new ConfigurationStore(workspace);
        var snapshot = store.Read(id);
        var release = ManagedRelease.Active(workspace, id);
        _readRevisions[id] = store.Save(id, StrictJson.Object(json), _readRevisions.GetValueOrDefault(id), snapshot?.SchemaVersion ?? release?.SchemaVersion ?? 1, release?.Schema).Revision;
    }

    private TalrafenWorkspace Workspace() => Active ?? throw new InvalidOperationException("请先在 Settings 建立 Talrafen Ai 资料夹，并重启管理器启用。");
}
