using System.Security.Cryptography;
using System.Text.Json;
using EvreNix.Core.Workspace;
using EvreNix.Tests.Core;
using EvreNix.Updates;
using Xunit;

namespace EvreNix.Tests.Wpf;

/// <summary>
/// The update jobs the session joins, run at the services behind its activation check, with a
/// listener on 127.0.0.1 as the catalogue and package server.
/// </summary>
public class UpdateJobTests
{
    private static byte[] Package(TempDir tmp, string version)
    {
        var manifest = TestJson.Set(Release.Manifest("ballmachine", version), "variant", "\"common\"");
        return File.ReadAllBytes(Release.Zip(tmp.Sub(version + ".zip"), Release.Files(manifest)));
    }

    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    [Fact]
    public async Task Feed_releases_are_listed_and_downloaded_once_with_their_hash_checked()
    {
        using var tmp = new TempDir();
        using var server = new LocalServer();
        var ws = tmp.Workspace();
        var data = Package(tmp, "1.3.0");
        server.Serve("/feed.json", JsonSerializer.Serialize(new ReleaseCatalog(1, [new("ballmachine", "1.3.0", "https://feed.test/bm.zip", Sha(data), data.Length)])));
        server.Serve("/bm.zip", data);
        var service = new PackageDownloadService(server.Client(), ws);
        var release = Assert.Single(await service.GetCatalogAsync("https://feed.test/feed.json"));
        var path = await service.DownloadAsync(release);
        Assert.Equal(ws.PathFor("packages", Sha(data) + ".zip"), path);
        Assert.Equal(data, File.ReadAllBytes(path));
        Assert.Equal(path, await service.DownloadAsync(release));   // the verified copy is reused
        Assert.Equal(2, server.Asked.Count);
    }

    [Fact]
    public async Task Product_package_is_chosen_downloaded_installed_merged_and_activated()
    {
        using var tmp = new TempDir();
        using var server = new LocalServer();
        var ws = tmp.Workspace();
        var (old, latest) = (Package(tmp, "1.2.0"), Package(tmp, "1.3.0"));
        ProductPackage Record(string id, string version, byte[] data) =>
            new(id, "ballmachine", "common", version, $"https://packages.test/{id}.zip", Sha(data), data.Length, "1.14.0", "notes");
        var catalog = new ProductCatalog(2, DateTimeOffset.UtcNow, [new("pro", "Pro", ["bm2", "bm3"])], [Record("bm2", "1.2.0", old), Record("bm3", "1.3.0", latest)]);
        server.Serve("/ai/catalogs/v2/beta.json", JsonSerializer.Serialize(catalog));
        server.Serve("/bm2.zip", old);
        server.Serve("/bm3.zip", latest);
        var package = (await new ProductCatalogService(server.Client()).ReadAsync("beta")).Latest("pro", "ballmachine")!;
        Assert.Equal(ProductCatalogService.BetaAddress, server.Asked[0].Uri);
        var zip = await new PackageDownloadService(server.Client(), ws).DownloadAsync(package.Download);
        var release = await new ManagedPackageInstaller(ws).InstallAsync("ballmachine", zip, package.Download);
        Assert.Equal("1.3.0", release.Version);
        WorkspaceSessionTests.Session(tmp, ws.Root).Merge(release, null);
        string? executable = null;
        release.Activate(ws, e => executable = e);
        Assert.Equal((release.EntryPoint, "1.3.0"), (executable, ManagedRelease.Active(ws, "ballmachine")!.Version));
        Assert.Equal("COM1", new ConfigurationStore(ws).Read("ballmachine")!.Content["Port"]!.ToString());
    }

    [Fact]
    public async Task Product_check_fixture_serves_the_catalogue_address_the_program_asks_for()
    {
        using var tmp = new TempDir();
        Release.Zip(tmp.Sub("fixtures", "packages", "TestApp-Contract.zip"), Release.Files());
        var create = typeof(EvreNix.Wpf.Services.WorkspaceSession).Assembly.GetType("EvreNix.Wpf.Services.ProductFlowValidation")!
            .GetMethod("CreateHttp", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
        var catalog = await new ProductCatalogService((HttpClient)create.Invoke(null, [tmp.Sub("fixtures")])!).ReadAsync("stable");
        Assert.Equal(["pro", "smart"], catalog.Products.Select(p => p.Id));
    }
}
