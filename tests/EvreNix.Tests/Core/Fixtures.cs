using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using EvreNix.Core.Workspace;

namespace EvreNix.Tests.Core;

/// <summary>A temporary folder for one test, removed afterwards.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance gets its own uniquely named folder under the system temp path.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("evrenix-test-").FullName;
    public string Sub(params string[] parts) => Path.Combine([Root, .. parts]);
    public string Write(string text, params string[] parts)
    {
        var file = Sub(parts);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
        return file;
    }
    public TalrafenWorkspace Workspace(bool initialize = true)
    {
        // The workspace and its protected folder both live under this test's root.
        var ws = new TalrafenWorkspace(Sub("Talrafen"), Sub("Protected"));
        if (initialize) ws.Initialize();
        return ws;
    }
    /// <summary>
    /// A folder still in use is left behind rather than failing the test. Only IOException is
    /// caught.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}

/// <summary>Base of tests that each get a fresh temporary folder.</summary>
public abstract class TempTest : IDisposable
{
    protected readonly TempDir Tmp = new();
    public void Dispose() => Tmp.Dispose();
}

public static class TestJson
{
    public static JsonObject Obj(string text) => JsonNode.Parse(text)!.AsObject();
    /// <summary>Sets (or, with null, removes) the value at a dotted path such as "packages.0.variant".</summary>
    public static JsonObject Set(JsonObject root, string path, string? json)
    {
        var parts = path.Split('.');
        JsonNode node = root;
        // Walks every segment but the last. Numeric segments index arrays, others name object
        // properties.
        foreach (var p in parts[..^1]) node = node is JsonArray a ? a[int.Parse(p)]! : node[p]!;
        // On an array the last segment replaces an element. Removal by null applies to objects
        // only.
        if (node is JsonArray array) array[int.Parse(parts[^1])] = JsonNode.Parse(json!);
        else if (json is null) node.AsObject().Remove(parts[^1]);
        else node[parts[^1]] = JsonNode.Parse(json);
        return root;
    }
}

/// <summary>The journal of a migration interrupted after staging one file, as MigrationTransaction writes it.</summary>
public static class Journal
{
    public static string Write(TalrafenWorkspace ws, string task, string relative, string source)
    {
        var target = ws.PathFor(relative);
        var path = new MigrationTransaction(ws).JournalPath;
        // beforeHash is null when the target file does not exist yet, as for a fresh install.
        File.WriteAllText(path, new JsonObject
        {
            ["taskId"] = task,
            ["operations"] = new JsonArray(new JsonObject { ["relative"] = relative, ["source"] = source,
                ["beforeHash"] = File.Exists(target) ? MigrationTransaction.Hash(target) : null, ["afterHash"] = MigrationTransaction.Hash(source) })
        }.ToJsonString());
        return path;
    }
}

/// <summary>A manifest-1 release of a managed module, as a folder or a zip.</summary>
public static class Release
{
    public const string Defaults = """{"Port":"COM1","speed":{"max":10},"modes":[]}""";
    public const string Schema = """{"type":"object","required":["Port"],"properties":{"Port":{"type":"string"}}}""";
    public static JsonObject Manifest(string id = "ballmachine", string version = "1.2.0")
    {
        // The ids and directory name come from the workspace's module table, so the manifest
        // matches what the manager expects.
        var m = TalrafenWorkspace.Module(id);
        return TestJson.Obj($$"""
            {"contractVersion":1,"moduleId":"{{m.Id}}","directoryName":"{{m.DirectoryName}}","legacyHeartbeatAppId":"{{m.LegacyId}}",
             "version":"{{version}}","minimumManagerVersion":"1.14.0","entryPoint":"bin/App.exe",
             "configuration":{"applyMode":"restart","writeMode":"managerOwned","mergePolicy":"addMissingObjectPropertiesKeepExistingArrays",
               "schemaVersion":2,"readableSchemaVersions":{"min":1,"max":2},"defaultsPath":"defaults.json","schemaPath":"schema.json"} }
            """);
    }
    public static Dictionary<string, string> Files(JsonObject? manifest = null) => new()
    {
        ["module.manifest.json"] = (manifest ?? Manifest()).ToJsonString(),
        ["defaults.json"] = Defaults, ["schema.json"] = Schema, ["bin/App.exe"] = "program"
    };
    public static string WriteDir(string dir, JsonObject? manifest = null)
    {
        Directory.CreateDirectory(Path.Combine(dir, "bin"));
        foreach (var (name, text) in Files(manifest)) File.WriteAllText(Path.Combine(dir, name), text);
        return dir;
    }
    public static string Zip(string path, IEnumerable<KeyValuePair<string, string>> entries, bool link = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            var entry = zip.CreateEntry(name);
            // With link set, every entry gets these external attributes. unchecked allows the
            // constant above int.MaxValue to be cast.
            if (link) entry.ExternalAttributes = unchecked((int)0xA1FF0000);
            using var w = new StreamWriter(entry.Open());
            w.Write(text);
        }
        return path;
    }
}

/// <summary>
/// An HTTP listener on 127.0.0.1. Its client sends every request there, whatever host the code asks for,
/// so no outside host is ever contacted; the addresses asked for are recorded.
/// </summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly int _port;
    public Dictionary<string, Action<HttpListenerResponse>> Routes { get; } = new();
    public List<(string Uri, string? CacheControl)> Asked { get; } = new();
    public LocalServer()
    {
        // Port 0 lets the system pick a free loopback port, which is read back and then released.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is closed, which ends the loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                // Unknown paths get 404. The finally block closes the response even when a route
                // throws.
                try { if (Routes.TryGetValue(ctx.Request.Url!.AbsolutePath, out var route)) route(ctx.Response); else ctx.Response.StatusCode = 404; }
                finally { try { ctx.Response.Close(); } catch { } }
            }
        });
    }
    public void Serve(string path, byte[] body, int status = 200, string? encoding = null) => Routes[path] = r =>
    {
        r.StatusCode = status;
        // Every 3xx points at another loopback address. Without automatic redirects, the client
        // code has to handle it itself.
        if (status is >= 300 and < 400) r.RedirectLocation = "https://127.0.0.1/elsewhere";
        if (encoding != null) r.AddHeader("Content-Encoding", encoding);
        // The length is set before the body is written.
        r.ContentLength64 = body.Length;
        r.OutputStream.Write(body);
    };
    public void Serve(string path, string body) => Serve(path, System.Text.Encoding.UTF8.GetBytes(body));
    public HttpClient Client() => new(new Loopback(this) { InnerHandler = new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false } });
    public void Dispose() => _listener.Close();

    private sealed class Loopback(LocalServer server) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Requests can run concurrently, hence the lock. The address is recorded before it is
            // rewritten.
            lock (server.Asked) server.Asked.Add((request.RequestUri!.ToString(), request.Headers.CacheControl?.ToString()));
            // Path and query are kept; an https request is sent as plain http to this listener.
            request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = "http", Host = "127.0.0.1", Port = server._port }.Uri;
            return base.SendAsync(request, token);
        }
    }
}
