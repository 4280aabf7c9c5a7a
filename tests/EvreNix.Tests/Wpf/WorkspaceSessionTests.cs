/*
 * These tests drive WorkspaceSession, the object the view-model calls, against temporary folders.
 * Each session is built from a state file, an optional workspace root, a protected folder and an
 * optional fixtures folder. The tests check that settings and the recorded root survive reopening
 * that state file, and that configuration saves follow the active release's schema and refuse
 * stale revisions. With the refusing activation service, catalog, download and install jobs must
 * fail before any request or file is made.
 */
using EvreNix.Core.Activation;
using EvreNix.Core.Workspace;
using EvreNix.Tests.Core;
using EvreNix.Updates;
using EvreNix.Windows;
using EvreNix.Wpf.Services;
using Xunit;

namespace EvreNix.Tests.Wpf;

/// <summary>
/// The session the view-model calls. Its update activation is the program's own
/// UnavailableUpdateActivationService, which refuses as every code is refused here.
/// </summary>
public class WorkspaceSessionTests
{
    /// <summary>
    /// Every session shares runtime/workspace.json under tmp, so a second call with the same tmp
    /// reopens what the first one saved. Passing fixtures limits Prepare to that folder.
    /// </summary>
    internal static WorkspaceSession Session(TempDir tmp, string? root, string? fixtures = null, HttpClient? http = null) =>
        new(tmp.Sub("runtime", "workspace.json"), root, tmp.Sub("Protected"), fixtures, http, new UnavailableUpdateActivationService());

    [Fact]
    public void Prepare_creates_the_folder_copies_the_manager_config_once_and_records_it()
    {
        using var tmp = new TempDir();
        var source = tmp.Write("""{"Apps":[],"Projector":{"Enabled":true}}""", "data", "watchdog_config.json");
        // No root is given, so PendingRoot stays null until Prepare records one.
        var session = Session(tmp, null, tmp.Sub("fixtures"));
        Assert.Null(session.PendingRoot);
        // Prepare creates the "Talrafen Ai" folder inside the chosen site, writes its root marker,
        // and copies the manager config into the evrenix config path.
        session.Prepare(tmp.Sub("fixtures", "site"), source);
        var workspace = new TalrafenWorkspace(tmp.Sub("fixtures", "site", "Talrafen Ai"));
        Assert.True(File.Exists(workspace.PathFor("talrafen-root.json")));
        Assert.Equal(File.ReadAllText(source), File.ReadAllText(workspace.ConfigPath("evrenix")));
        File.WriteAllText(source, """{"Apps":[]}""");
        // The source now lacks "Enabled". Finding it still in the copy proves that the second
        // Prepare left the existing copy alone.
        session.Prepare(tmp.Sub("fixtures", "site"), source);   // repeated setup keeps the copy
        Assert.Contains("Enabled", File.ReadAllText(workspace.ConfigPath("evrenix")));
        // The root goes into the state file, so a fresh session built from it reports that root as
        // pending.
        Assert.Equal(workspace.Root, WorkspaceSession.ReadRoot(tmp.Sub("runtime", "workspace.json")));
        Assert.Equal(workspace.Root, Session(tmp, null).PendingRoot);
    }

    [Fact]
    public void Isolated_prepare_refuses_a_folder_outside_the_fixtures()
    {
        using var tmp = new TempDir();
        // The site lies outside the fixtures folder, so Prepare throws; the next two asserts check
        // that it created no folder and recorded no root.
        Assert.Throws<InvalidOperationException>(() => Session(tmp, null, tmp.Sub("fixtures")).Prepare(tmp.Sub("site"), tmp.Sub("none.json")));
        Assert.False(Directory.Exists(tmp.Sub("site", "Talrafen Ai")));
        Assert.Null(WorkspaceSession.ReadRoot(tmp.Sub("runtime", "workspace.json")));
    }

    [Fact]
    public void Update_preferences_start_at_their_defaults_and_persist()
    {
        using var tmp = new TempDir();
        var session = Session(tmp, null);
        // Defaults are an empty catalog address, the "stable" channel, an empty product id and
        // auto-download on.
        Assert.Equal(("", "stable", "", true), (session.CatalogAddress, session.Channel, session.ProductId, session.AutoDownloadLatest));
        session.CatalogAddress = "https://feed.test/releases.json";
        session.Channel = "beta";
        session.ProductId = "pro";
        session.AutoDownloadLatest = false;
        // Each setter writes through to the state file, so a new session over the same tmp reads
        // back every changed value.
        var reopened = Session(tmp, null);
        Assert.Equal(("https://feed.test/releases.json", "beta", "pro", false), (reopened.CatalogAddress, reopened.Channel, reopened.ProductId, reopened.AutoDownloadLatest));
    }

    [Fact]
    public void Central_configuration_is_saved_and_read_and_the_active_schema_is_enforced()
    {
        using var tmp = new TempDir();
        var ws = tmp.Workspace();
        var session = Session(tmp, ws.Root);
        session.SaveConfigurationJson("ballmachine", """{"Port":"COM3"}""");
        // With no release activated yet, the string port is accepted and the first save has
        // revision 1.
        Assert.Equal(("COM3", 1L), (session.Read("ballmachine")!.Content["Port"]!.ToString(), session.Read("ballmachine")!.Revision));
        // Activating the release's schema makes the test expect a numeric Port and a duplicated
        // key to be rejected with InvalidDataException.
        ManagedRelease.Load(Release.WriteDir(ws.PathFor("BallMachine", "releases", "1.2.0")), "ballmachine").Activate(ws, _ => { });
        Assert.Throws<InvalidDataException>(() => session.SaveConfigurationJson("ballmachine", """{"Port":5}"""));
        Assert.Throws<InvalidDataException>(() => session.SaveConfigurationJson("ballmachine", """{"Port":"A","Port":"B"}"""));
        session.SaveConfigurationJson("ballmachine", """{"Port":"COM4"}""");
        var saved = session.Read("ballmachine")!;
        // The accepted save moves the revision from 1 to 2 and records schema version 1.
        Assert.Equal(("COM4", 2L, 1), (saved.Content["Port"]!.ToString(), saved.Revision, saved.SchemaVersion));
    }

    [Fact]
    public void A_save_is_refused_once_another_save_came_after_its_read()
    {
        using var tmp = new TempDir();
        var ws = tmp.Workspace();
        var session = Session(tmp, ws.Root);
        var store = new ConfigurationStore(ws);
        store.Save("ballmachine", TestJson.Obj("""{"speed":30}"""), 0, 1);
        // The session reads at revision 1. The store's next save raises the revision to 2, so the
        // session's save based on 1 is stale.
        session.Read("ballmachine");
        store.Save("ballmachine", TestJson.Obj("""{"speed":90}"""), 1, 1);   // the calibrator's save
        Assert.Throws<InvalidOperationException>(() => session.SaveConfigurationJson("ballmachine", """{"speed":55}"""));
        // The refused save changed nothing: the content is still 90 at revision 2.
        Assert.Equal(("90", 2L), (store.Read("ballmachine")!.Content["speed"]!.ToString(), store.Read("ballmachine")!.Revision));
    }

    [Fact]
    public void A_fresh_release_without_an_adapter_leaves_the_legacy_values_to_the_migration()
    {
        using var tmp = new TempDir();
        var ws = tmp.Workspace();
        var release = ManagedRelease.Load(Release.WriteDir(ws.PathFor("BallTracker", "releases", "1.2.0"), Release.Manifest("balltracker")), "balltracker");
        // The release is merged with no adapter. The preview built afterwards from the legacy
        // folder must still list the old Port value for the migration to apply.
        Session(tmp, ws.Root).Merge(release, null);
        tmp.Write("""{"Port":"COM7"}""", "old", "balltracker_config.json");
        var preview = LegacyParameterPreview.Build(ws, LegacyFolderScanner.Scan(tmp.Sub("old"), "balltracker"), new Dictionary<string, ManagedRelease> { ["balltracker"] = release });
        Assert.Contains("/Port = \"COM7\"", preview);
    }

    [Fact]
    public async Task Network_and_install_jobs_are_refused_while_activation_refuses()
    {
        using var tmp = new TempDir();
        using var server = new LocalServer();
        var ws = tmp.Workspace();
        // The HttpClient talks to LocalServer, whose Asked list shows whether any request was
        // sent.
        var session = Session(tmp, ws.Root, http: server.Client());
        session.CatalogAddress = "https://feed.test/releases.json";
        var zip = Release.Zip(tmp.Sub("p.zip"), Release.Files());
        // The zip and the catalog entry with its 64-character hash are only ever passed to calls
        // that must refuse, so neither is fetched or unpacked.
        var release = new CatalogRelease("ballmachine", "1.2.0", "https://feed.test/p.zip", new string('A', 64), 10);
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.CatalogAsync(default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.ProductCatalogAsync(default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.DownloadAsync(release, null, default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.InstallAsync("ballmachine", zip, null, null, default));
        // Besides throwing, no job may reach the network or leave a package or release folder
        // behind.
        Assert.Empty(server.Asked);
        Assert.Empty(Directory.EnumerateFileSystemEntries(ws.PathFor("packages")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(ws.PathFor("BallMachine", "releases")));
    }
}
