/*
 * Base class for the Windows tests. Each instance owns a temporary directory, and Dispose removes
 * it. Helpers create an initialized workspace, write a file together with its folders, and install
 * a release from the test package with a generated manifest. Release extracts the package and then
 * writes defaults.json, schema.json and module.manifest.json, so those three files are replaced by
 * the per-test values.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using EvreNix.Core.Workspace;
using EvreNix.Tests.Core;

namespace EvreNix.Tests.Windows;

/// <summary>A temporary folder per test class, a Talrafen Ai workspace in it and releases of the stand-in module.</summary>
public abstract class WindowsKit : IDisposable
{
    private readonly TempDir _tmp = new();
    protected string Root => _tmp.Root;

    /// <summary>
    /// Virtual, so subclasses that own more resources can dispose them and then call this.
    /// </summary>
    public virtual void Dispose() => _tmp.Dispose();

    protected TalrafenWorkspace Workspace(string name = "Talrafen Ai")
    {
        // A different name gives a second workspace beside the first under the same Root.
        var workspace = new TalrafenWorkspace(Path.Combine(Root, name));
        workspace.Initialize();
        return workspace;
    }

    protected static string Write(string path, string text)
    {
        // Creating the parent first lets tests write deep paths in one call; the path is returned
        // for later asserts.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Installs a release whose entry point is the stand-in module, from the contract package its build
    /// places (stubs/EvreNix.TestApp), with this release's manifest, defaults and schema.
    /// </summary>
    protected internal static ManagedRelease Release(TalrafenWorkspace workspace, string moduleId, string? adapter = null, JsonObject? defaults = null,
        int lifecycle = 1, bool startupReport = false, string? variant = null, string version = "2.0.0", string mainFile = "config.json")
    {
        var module = TalrafenWorkspace.Module(moduleId);
        // Each version has its own folder; extracting the same module and version twice in one
        // workspace throws, because ExtractToDirectory does not overwrite existing files.
        var directory = workspace.PathFor(module.DirectoryName, "releases", version);
        ZipFile.ExtractToDirectory(Manager.ManagerFixture.Package, directory);
        // With no defaults given, the release defaults to a camera object with fps 60.
        Write(Path.Combine(directory, "defaults.json"), (defaults ?? new JsonObject { ["camera"] = new JsonObject { ["fps"] = 60 } }).ToJsonString());
        Write(Path.Combine(directory, "schema.json"), """{"type":"object"}""");
        Write(Path.Combine(directory, "module.manifest.json"), new JsonObject
        {
            ["contractVersion"] = 1, ["moduleId"] = module.Id, ["directoryName"] = module.DirectoryName, ["legacyHeartbeatAppId"] = module.LegacyId,
            ["version"] = version, ["minimumManagerVersion"] = "1.14.0", ["entryPoint"] = "EvreNix.TestApp.exe", ["variant"] = variant, ["startupReport"] = startupReport,
            ["configuration"] = new JsonObject
            {
                ["applyMode"] = "restart", ["writeMode"] = "managerOwned", ["mergePolicy"] = "addMissingObjectPropertiesKeepExistingArrays", ["mainFileName"] = mainFile,
                ["schemaVersion"] = 1, ["readableSchemaVersions"] = new JsonObject { ["min"] = 1, ["max"] = 1 }, ["defaultsPath"] = "defaults.json",
                ["schemaPath"] = "schema.json", ["adapter"] = adapter, ["lifecycleVersion"] = lifecycle
            }
        }.ToJsonString());
        // Load reads back the manifest just written, so every parameter reaches the test through
        // ManagedRelease.
        return ManagedRelease.Load(directory, moduleId);
    }
}
