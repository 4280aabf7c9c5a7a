/*
 * Tests the update services against a LocalServer. ProductCatalogService reads a catalogue for
 * each channel and refuses bad structure, transport or encoding. PackageDownloadService reads a
 * manual release feed and downloads packages into the workspace's packages folder, checking size
 * and SHA-256 and reusing a verified file. LocalPackageInstaller unpacks a zip into a folder per
 * module and refuses unsafe entries, and ManagedPackageInstaller installs a release only when it
 * matches the expected catalogue entry. Catalog and Feed build valid documents, which each theory
 * breaks at one JSON path through TestJson.Set.
 */
using Xunit;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using EvreNix.Core.Services;
using EvreNix.Core.Workspace;
using EvreNix.Tests.Core;
using EvreNix.Updates;

namespace EvreNix.Tests.Updates;

public class UpdatesTests
{
    /// <summary>
    /// Sixty-four hex characters, the length of a SHA-256 digest, so catalogue entries carry a
    /// well-formed hash.
    /// </summary>
    private static readonly string Sha = new('a', 64);
    /// <summary>
    /// Builds one package entry whose release id also names its download file.
    /// </summary>
    private static string Package(string id, string module, string variant, string version) =>
        $$"""{"releaseId":"{{id}}","moduleId":"{{module}}","variant":"{{variant}}","version":"{{version}}","packageUrl":"https://127.0.0.1/p/{{id}}.zip","sha256":"{{Sha}}","sizeBytes":10,"minimumManagerVersion":"1.14.0","releaseNotes":""}""";
    /// <summary>
    /// Valid catalogue: pro lists both ballmachine releases and its own cyvivel edition, smart
    /// lists bm-1 and its own edition; ballmachine packages are common, and each cyvivel package
    /// names its edition.
    /// </summary>
    private static JsonObject Catalog() => TestJson.Obj($$"""
        {"catalogVersion":2,"publishedUtc":"2026-12-01T00:00:00Z",
         "products":[{"id":"pro","name":"Pro","releaseIds":["bm-1","bm-2","cv-pro"]},{"id":"smart","name":"Smart","releaseIds":["bm-1","cv-smart"]}],
         "packages":[{{Package("bm-1", "ballmachine", "common", "1.2.0")}},{{Package("bm-2", "ballmachine", "common", "1.10.0-rc.1")}},
                     {{Package("cv-pro", "cyvivel", "pro", "2.0.0")}},{{Package("cv-smart", "cyvivel", "smart", "2.1.0")}}]}
        """);
    /// <summary>
    /// Valid feed: the first release carries variant and legacyCommon, and the second omits both,
    /// which the reader accepts.
    /// </summary>
    private static JsonObject Feed() => TestJson.Obj($$"""
        {"catalogVersion":1,"releases":[{"moduleId":"ballmachine","version":"1.2.0","packageUrl":"https://127.0.0.1/p/bm.zip","sha256":"{{Sha}}","sizeBytes":5,"variant":"common","legacyCommon":true},
         {"moduleId":"ballmachine","version":"1.3.0","packageUrl":"https://127.0.0.1/p/bm3.zip","sha256":"{{Sha}}","sizeBytes":5}]}
        """);
    /// <summary>
    /// ToHexString gives upper-case hex; the download test passes the hash lower-cased, so hash
    /// comparison ignores case, while the cached file is named with this upper-case form.
    /// </summary>
    private static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    [Fact]
    public async Task Product_catalogue_is_read_and_validated()
    {
        using var server = new LocalServer();
        server.Serve("/ai/catalogs/v2/beta.json", Catalog().ToJsonString());
        var catalog = await new ProductCatalogService(server.Client()).ReadAsync("beta");
        var asked = Assert.Single(server.Asked);
        // The beta channel resolves to BetaAddress, and the request turns caching off.
        Assert.Equal(ProductCatalogService.BetaAddress, asked.Uri);
        Assert.True(asked.CacheControl!.Contains("no-cache") && asked.CacheControl.Contains("no-store"));
        // Latest ranks by version precedence: for pro, 1.10.0-rc.1 ranks above 1.2.0 because 10 >
        // 2 numerically; smart lists only bm-1.
        Assert.Equal(("bm-2", "bm-1"), (catalog.Latest("pro", "ballmachine")!.ReleaseId, catalog.Latest("smart", "ballmachine")!.ReleaseId));
        // Eligibility depends on the product, so smart sees only its own cyvivel edition.
        Assert.Equal(new[] { "cv-smart" }, catalog.Eligible("smart", "cyvivel").Select(p => p.ReleaseId));
        Assert.Equal("pro", catalog.Latest("pro", "cyvivel")!.Download.Variant);
        // A channel name outside the known set is refused.
        Assert.Throws<InvalidDataException>(() => ProductCatalogService.Address("nightly"));
    }

    [Theory]
    [InlineData("catalogVersion", "1")]
    [InlineData("packages.0.variant", "\"pro\"")]                     // trainer modules are common
    [InlineData("packages.2.variant", "\"common\"")]                  // CyviVel needs an edition
    [InlineData("packages.1.version", "\"1.2.0+build.7\"")]           // same precedence twice in a product
    [InlineData("products.1.releaseIds", "[\"bm-1\",\"cv-pro\"]")]   // another edition's release
    [InlineData("products.1.id", "\"pro\"")]
    public async Task Invalid_product_catalogue_is_refused(string key, string value)
    {
        using var server = new LocalServer();
        // Each case overwrites the field at the dotted path, with numeric parts as array indexes,
        // using the given JSON value.
        server.Serve("/ai/catalogs/v2/stable.json", TestJson.Set(Catalog(), key, value).ToJsonString());
        await Assert.ThrowsAsync<InvalidDataException>(() => new ProductCatalogService(server.Client()).ReadAsync("stable"));
    }

    [Theory]
    [InlineData(302, null, 10)]
    [InlineData(200, "gzip", 10)]
    [InlineData(200, null, 1_100_000)]
    [InlineData(200, null, -1)]        // duplicate key
    public async Task Catalogue_transport_rules(int status, string? encoding, int padding)
    {
        using var server = new LocalServer();
        var text = Catalog().ToJsonString();
        // A padding of -1 writes catalogVersion twice to test duplicate keys; otherwise spaces are
        // appended, and 1,100,000 of them make the body too large, while the other cases refuse a
        // 302 status and a gzip encoding.
        text = padding < 0 ? text.Replace("{\"catalogVersion\":2,", "{\"catalogVersion\":2,\"catalogVersion\":2,") : text + new string(' ', padding);
        server.Serve("/ai/catalogs/v2/stable.json", Encoding.UTF8.GetBytes(text), status, encoding);
        await Assert.ThrowsAsync<InvalidDataException>(() => new ProductCatalogService(server.Client()).ReadAsync("stable"));
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("catalogVersion", "2")]
    [InlineData("releases.0.moduleId", "\"App_2\"")]
    [InlineData("releases.0.moduleId", "\"evrenix\"")]
    [InlineData("releases.0.sizeBytes", "0")]
    [InlineData("releases.1.version", "\"1.2.0\"")]
    [InlineData("releases.1.packageUrl", "\"https://user:pw@127.0.0.1/p.zip\"")]
    public async Task Manual_release_feed_is_read(string? key, string? value)
    {
        using var server = new LocalServer();
        // A null key serves the valid feed. Each other case must be refused: the wrong
        // catalogVersion, a legacy App id or evrenix as the module, a zero size, a version that
        // repeats the first release's, or credentials in the URL.
        server.Serve("/feed.json", (key is null ? Feed() : TestJson.Set(Feed(), key, value)).ToJsonString());
        var read = () => new PackageDownloadService(server.Client()).GetCatalogAsync("https://127.0.0.1/feed.json");
        if (key is not null) { await Assert.ThrowsAsync<InvalidDataException>(read); return; }
        var releases = await read();
        Assert.Equal(new CatalogRelease("ballmachine", "1.2.0", "https://127.0.0.1/p/bm.zip", Sha, 5) { Variant = "common", LegacyCommon = true }, releases[0]);
        Assert.Equal(("1.3.0", null), (releases[1].Version, releases[1].Variant));
        // A plain http feed address is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => new PackageDownloadService(server.Client()).GetCatalogAsync("http://127.0.0.1/feed.json"));
    }

    [Fact]
    public async Task Package_is_downloaded_with_size_and_hash_checked()
    {
        using var tmp = new TempDir();
        using var server = new LocalServer();
        var data = Encoding.UTF8.GetBytes("package bytes");
        server.Serve("/p/bm.zip", data);
        var ws = tmp.Workspace();
        var service = new PackageDownloadService(server.Client(), ws);
        var release = new CatalogRelease("ballmachine", "1.2.0", "https://127.0.0.1/p/bm.zip", Hash(data).ToLowerInvariant(), data.Length);
        var path = await service.DownloadAsync(release);
        // The file is named after the upper-case hash, inside the workspace's packages folder.
        Assert.Equal(ws.PathFor("packages", Hash(data) + ".zip"), path);
        Assert.Equal(data, File.ReadAllBytes(path));
        // A hash mismatch throws and leaves no file behind, so only the good download remains.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(release with { Sha256 = Hash([1]) }));
        Assert.Equal(new[] { path }, Directory.GetFiles(ws.PathFor("packages")));
        // With the routes cleared, a second download can succeed only from the verified file
        // already cached.
        server.Routes.Clear();
        Assert.Equal(path, await service.DownloadAsync(release));    // verified cache
    }

    [Theory]
    [InlineData(1, 200)]       // server size differs from the catalogue
    [InlineData(0, 302)]
    public async Task Download_transport_rules(int extra, int status)
    {
        using var tmp = new TempDir();
        using var server = new LocalServer();
        var data = Encoding.UTF8.GetBytes("package bytes");
        server.Serve("/p/bm.zip", data, status);
        var ws = tmp.Workspace();
        // An extra of 1 makes the catalogue size differ from the bytes served, and 302 covers a
        // redirect; in both cases nothing is kept.
        var release = new CatalogRelease("ballmachine", "1.2.0", "https://127.0.0.1/p/bm.zip", Hash(data), data.Length + extra);
        await Assert.ThrowsAsync<InvalidDataException>(() => new PackageDownloadService(server.Client(), ws).DownloadAsync(release));
        Assert.Empty(Directory.GetFiles(ws.PathFor("packages")));
    }

    [Fact]
    public async Task Local_zip_is_extracted()
    {
        using var tmp = new TempDir();
        // App/data/ ends with a slash, so it is a directory entry and must come out as an empty
        // folder.
        var zip = Release.Zip(tmp.Sub("in", "pkg.zip"), new Dictionary<string, string> { ["App/Run.exe"] = "x", ["App/data/"] = "", ["readme.txt"] = "r" });
        ILocalUpdateService installer = new LocalPackageInstaller(tmp.Sub("out"));
        var result = await installer.ExtractAsync("ballmachine", zip);
        // The install goes into a subfolder of out/ballmachine, whose name the test does not fix.
        Assert.Equal(tmp.Sub("out", "ballmachine"), Path.GetDirectoryName(result.InstallDirectory));
        // Only the .exe counts as an executable; readme.txt does not.
        Assert.Equal(new[] { Path.Combine(result.InstallDirectory, "App", "Run.exe") }, result.Executables);
        Assert.True(Directory.Exists(Path.Combine(result.InstallDirectory, "App", "data")));
        var marker = StrictJson.Object(File.ReadAllText(Path.Combine(result.InstallDirectory, "talrafen-local-install.json")));
        // The marker file records the SHA-256 of the source zip.
        Assert.Equal(Hash(File.ReadAllBytes(zip)), marker["SourceSha256"]!.ToString());
    }

    [Theory]
    [InlineData("../evil.exe")]
    [InlineData("C:/x.exe")]
    [InlineData("bin/CON.exe")]
    [InlineData("bin./x.exe")]
    [InlineData("bin/a.exe|BIN/A.exe")]
    [InlineData("readme.txt")]              // no program
    [InlineData("link:bin/a.exe")]
    public async Task Unsafe_zip_is_refused(string entries)
    {
        using var tmp = new TempDir();
        // Entries are split on '|', and a "link:" prefix passes true to Release.Zip; the cases
        // cover a parent escape, a drive root, a reserved device name, a trailing dot, names
        // differing only by case, no program, and a link.
        var zip = Release.Zip(tmp.Sub("pkg.zip"), entries.Replace("link:", "").Split('|').Select(e => KeyValuePair.Create(e, "x")), entries.StartsWith("link:"));
        await Assert.ThrowsAsync<InvalidDataException>(() => new LocalPackageInstaller(tmp.Sub("out")).ExtractAsync("ballmachine", zip));
        // A refused zip leaves the output folder empty.
        Assert.Empty(Directory.GetFileSystemEntries(tmp.Sub("out")));
        // A module id with path parts is refused as an argument.
        await Assert.ThrowsAsync<ArgumentException>(() => new LocalPackageInstaller(tmp.Sub("out")).ExtractAsync("../x", zip));
    }

    /// <summary>
    /// Builds a managed zip from Release's manifest with the variant set or removed, along with a
    /// matching catalogue entry whose variant is always common.
    /// </summary>
    private static (string Zip, CatalogRelease Expected) Managed(TempDir tmp, string? variant = "common")
    {
        var manifest = Release.Manifest();
        if (variant != null) manifest["variant"] = variant;
        // Each call uses a new GUID folder, so two zips made in one test do not collide.
        var zip = Release.Zip(tmp.Sub(Guid.NewGuid().ToString("N"), "bm.zip"), Release.Files(manifest));
        var bytes = File.ReadAllBytes(zip);
        return (zip, new CatalogRelease("ballmachine", "1.2.0", "https://127.0.0.1/p/bm.zip", Hash(bytes), bytes.Length) { Variant = "common" });
    }

    [Fact]
    public async Task Managed_package_is_installed()
    {
        using var tmp = new TempDir();
        var ws = tmp.Workspace();
        var (zip, expected) = Managed(tmp);
        var release = await new ManagedPackageInstaller(ws).InstallAsync("ballmachine", zip, expected);
        Assert.Equal(ws.PathFor("BallMachine", "releases"), Path.GetDirectoryName(release.Directory));
        // Each release gets its own folder under BallMachine/releases, named with the version
        // followed by a dash.
        Assert.StartsWith("1.2.0-", Path.GetFileName(release.Directory));
        Assert.Equal(("1.2.0", "common"), (release.Version, release.Variant));
        Assert.True(File.Exists(release.EntryPoint));
        // The module's staging folder is emptied after the install.
        Assert.Empty(Directory.GetFileSystemEntries(ws.PathFor("staging", "packages", "ballmachine")));
        (zip, expected) = Managed(tmp, null);
        // A package without a variant installs when the entry is marked LegacyCommon, and the
        // release then has no variant; the legacy id App_2 is accepted as the module id here.
        Assert.Null((await new ManagedPackageInstaller(ws).InstallAsync("App_2", zip, expected with { LegacyCommon = true })).Variant);
    }

    [Theory]
    [InlineData("ballmachine", "version")]
    [InlineData("ballmachine", "variant")]
    [InlineData("ballmachine", "hash")]
    [InlineData("ballmachine", "module")]
    [InlineData("ballmachine", "legacy")]   // a variant-less package is only accepted as legacy common
    [InlineData("evrenix", "")]
    public async Task Managed_package_not_matching_its_release_is_refused(string id, string mismatch)
    {
        using var tmp = new TempDir();
        var ws = tmp.Workspace();
        var (zip, expected) = Managed(tmp, mismatch == "legacy" ? null : "common");
        // Each case changes one expected field so that it no longer matches the package; "legacy"
        // leaves the entry as is but drops the manifest's variant without LegacyCommon, and
        // evrenix differs from the package's module.
        expected = mismatch switch
        {
            "version" => expected with { Version = "1.3.0" },
            "variant" => expected with { Variant = "pro" },
            "hash" => expected with { Sha256 = Hash([1]) },
            "module" => expected with { ModuleId = "balltracker" },
            _ => expected
        };
        // The mismatches raise different exception types, so any SystemException is accepted.
        await Assert.ThrowsAnyAsync<SystemException>(() => new ManagedPackageInstaller(ws).InstallAsync(id, zip, expected));
        // Nothing is left in the releases folder.
        Assert.Empty(Directory.GetFileSystemEntries(ws.PathFor("BallMachine", "releases")));
    }
}
