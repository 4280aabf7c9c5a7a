/*
 * Runs the update chain end to end against a local server. The catalogue service picks a package,
 * the download service fetches it and the installer unpacks it. The session merges the site
 * configuration with the package defaults, and activation switches the module to the new release.
 * A second test uses reflection to reach an internal HTTP factory, then installs from the
 * catalogue it serves.
 */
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
        // Builds a ballmachine package of the given version with the "common" variant, zips it
        // under the temp folder and returns its bytes.
        var manifest = TestJson.Set(Release.Manifest("ballmachine", version), "variant", "\"common\"");
        return File.ReadAllBytes(Release.Zip(tmp.Sub(version + ".zip"), Release.Files(manifest)));
    }

    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    [Fact]
    public async Task Product_package_is_chosen_downloaded_installed_merged_and_activated()
    {
        using var tmp = new TempDir();
        using var server = new LocalServer();
        var ws = tmp.Workspace();
        var data = Package(tmp, "1.3.0");
        // The hash and length are computed from the exact bytes the server returns for /bm3.zip.
        var record = new ProductPackage("bm3", "ballmachine", "common", "1.3.0", "https://packages.test/bm3.zip", Sha(data), data.Length, "1.14.0", "notes");
        // A version 2 catalogue on the beta channel path, with one product, "pro", that points at
        // package bm3.
        server.Serve("/ai/catalogs/v2/beta.json", JsonSerializer.Serialize(new ProductCatalog(2, DateTimeOffset.UtcNow, [new("pro", "Pro", ["bm3"])], [record])));
        server.Serve("/bm3.zip", data);
        var package = (await new ProductCatalogService(server.Client()).ReadAsync("beta")).Latest("pro", "ballmachine")!;
        var zip = await new PackageDownloadService(server.Client(), ws).DownloadAsync(package.Download);
        var release = await new ManagedPackageInstaller(ws).InstallAsync("ballmachine", zip, package.Download);
        var session = WorkspaceSessionTests.Session(tmp, ws.Root);
        session.SaveConfigurationJson("ballmachine", """{"Port":"COM7"}""");
        session.Merge(release, null);   // site values stay, the package's defaults are added
        string? executable = null;
        release.Activate(ws, e => executable = e);
        // Activate passes the entry point it launches to the callback, and the active ballmachine
        // release is now 1.3.0.
        Assert.Equal((release.EntryPoint, "1.3.0"), (executable, ManagedRelease.Active(ws, "ballmachine")!.Version));
        var merged = session.Read("ballmachine")!;
        // COM7, saved on site, survives the merge; speed.max of 10 comes from the package, and the
        // schema version is 2.
        Assert.Equal(("COM7", 10, 2), (merged.Content["Port"]!.ToString(), merged.Content["speed"]!["max"]!.GetValue<int>(), merged.SchemaVersion));
    }

    [Fact]
    public async Task Product_check_fixture_serves_the_catalogue_and_packages_that_install()
    {
        using var tmp = new TempDir();
        var create = typeof(EvreNix.Wpf.Services.WorkspaceSession).Assembly.GetType("EvreNix.Wpf.Services.ProductFlowValidation")!
            .GetMethod("CreateHttp", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
        // The factory is given the folder two levels above the fixture package.
        var http = (HttpClient)create.Invoke(null, [Path.GetDirectoryName(Path.GetDirectoryName(Manager.ManagerFixture.Package))])!;
        var catalog = await new ProductCatalogService(http).ReadAsync("stable");
        // The served catalogue lists the products "pro" and "smart", in that order.
        Assert.Equal(["pro", "smart"], catalog.Products.Select(p => p.Id));
        var ws = tmp.Workspace();
        var package = catalog.Latest("pro", "cyvivel")!;
        var release = await new ManagedPackageInstaller(ws).InstallAsync("cyvivel", await new PackageDownloadService(http, ws).DownloadAsync(package.Download), package.Download);
        Assert.True(File.Exists(release.EntryPoint));
    }
}
