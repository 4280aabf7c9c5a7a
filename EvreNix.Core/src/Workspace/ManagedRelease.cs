/*
 * Loads and activates module releases, each described by a module.manifest.json in its release
 * folder. Load checks the manifest's version text, contract number, module identity, minimum
 * manager version and configuration contract. It then reads the defaults and schema files the
 * manifest names through SafeFile, validates the defaults against the schema and builds the
 * record. Active follows a module's current-release pointer file back to a folder inside that
 * module's releases directory and reloads it. Activate checks the stored configuration against
 * this release's schema range, rewrites the pointer, and puts the old pointer back if the
 * executable callback fails.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace EvreNix.Core.Workspace;

/// <summary>A shared manifest-1 contract for module program and configuration-adapter releases.</summary>
public sealed record ManagedRelease(string ModuleId, string Version, string Directory, string EntryPoint,
    int SchemaVersion, int MinimumSchema, int MaximumSchema, JsonObject Defaults, JsonObject Schema)
{
    public const string ManagerVersion = "1.14.1";
    public string MainFileName { get; init; } = "config.json";
    public int ConfigurationLifecycleVersion { get; init; } = 1;
    public string? Variant { get; init; }
    public string? ConfigurationAdapter { get; init; }
    public bool RequiresStartupReport { get; init; }
    public bool SimulationOnly { get; init; }

    public static ManagedRelease Load(string directory, string id)
    {
        string Required(JsonObject obj, string key) => obj[key]?.GetValue<string>() ?? throw new InvalidDataException($"发布清单缺少 {key}。");
        TalrafenModule module = TalrafenWorkspace.Module(id);
        JsonObject manifest = StrictJson.Object(File.ReadAllText(SafeFile(directory, "module.manifest.json")));
        string version = Required(manifest, "version");
        if (!Regex.IsMatch(version, @"^\d+\.\d+\.\d+(?:[.-][a-zA-Z0-9]+)*$")) throw new InvalidDataException("发布版本号无效。");
        // legacyHeartbeatAppId is demanded only for modules that have a LegacyId.
        if (manifest["contractVersion"]?.GetValue<int>() != 1 || Required(manifest, "moduleId") != module.Id || Required(manifest, "directoryName") != module.DirectoryName ||
            (module.LegacyId != null && Required(manifest, "legacyHeartbeatAppId") != module.LegacyId))
            throw new InvalidDataException("发布包的模块、目录或契约版本不匹配。");
        string requiredManager = Required(manifest, "minimumManagerVersion");
        // System.Version compares part by part as numbers, so 1.9.0 passes against 1.14.1 and
        // 1.14.2 fails; 1.14 passes because a missing build part ranks lower.
        if (!System.Version.TryParse(requiredManager, out System.Version? required) || required > System.Version.Parse(ManagerVersion))
            throw new InvalidDataException($"发布包要求更高的管理器版本：{requiredManager}");
        JsonObject config = manifest["configuration"] as JsonObject ?? throw new InvalidDataException("发布清单缺少 configuration。");
        if (Required(config, "applyMode") != "restart" || Required(config, "writeMode") != "managerOwned" ||
            Required(config, "mergePolicy") != "addMissingObjectPropertiesKeepExistingArrays")
            throw new InvalidDataException("此版本只支持重启生效、管理器保存和保留已有数组的配置契约。");
        string mainFileName = config["mainFileName"]?.GetValue<string>() ?? "config.json";
        TalrafenWorkspace.ValidateConfigurationFile(id, mainFileName);
        int schema = config["schemaVersion"]!.GetValue<int>();
        if (config["readableSchemaVersions"] is not JsonObject range) throw new InvalidDataException("缺少配置兼容范围。");
        int min = range["min"]!.GetValue<int>(); int max = range["max"]!.GetValue<int>();
        // The readable range must start at 1 or above and include the current schema: schema 3
        // with min 2 and max 4 passes, while min 4 or max 2 fails.
        if (min < 1 || min > schema || max < schema) throw new InvalidDataException("配置兼容范围无效。");
        string entryPoint = SafeFile(directory, Required(manifest, "entryPoint"));
        if (!Path.GetExtension(entryPoint).Equals(".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("入口必须是 EXE。");
        JsonObject defaults = StrictJson.Object(File.ReadAllText(SafeFile(directory, Required(config, "defaultsPath"))));
        JsonObject schemaRoot = StrictJson.Object(File.ReadAllText(SafeFile(directory, Required(config, "schemaPath"))));
        ConfigurationStore.Validate(defaults, schemaRoot);
        string? adapter = config["adapter"]?.GetValue<string>();
        // A manifest may name no adapter; a named adapter must be the one paired with this
        // module's Id.
        if (adapter != null && !(adapter == "balltracker-secure-v1" && module.Id == "balltracker") &&
            !(adapter == "ballmachine-config-v1" && module.Id == "ballmachine") &&
            !(adapter == "cyvivel-config-v1" && module.Id == "cyvivel"))
            throw new InvalidDataException("不支持此模块的配置适配器。");
        // Directory is stored as a full path, which Activate later compares against the module's
        // releases folder.
        return new ManagedRelease(module.Id, version, Path.GetFullPath(directory), entryPoint, schema, min, max, defaults, schemaRoot)
        { MainFileName = mainFileName, ConfigurationLifecycleVersion = config["lifecycleVersion"]?.GetValue<int>() ?? 1, ConfigurationAdapter = adapter,
          Variant = manifest["variant"]?.GetValue<string>(), RequiresStartupReport = manifest["startupReport"]?.GetValue<bool>() ?? false,
          SimulationOnly = manifest["simulationOnly"]?.GetValue<bool>() ?? false };
    }

    public static string SafeFile(string root, string relative)
    {
        // Rooted paths, any colon, and . or .. segments split on either slash are refused before
        // combining, so the name cannot step outside root.
        if (Path.IsPathRooted(relative) || relative.Contains(':') || relative.Split('/', '\\').Any(p => p is "." or ".."))
            throw new InvalidDataException("发布清单包含非法相对路径。");
        string full = Path.GetFullPath(Path.Combine(root, relative));
        if (!TalrafenWorkspace.Within(full, root) || !File.Exists(full)) throw new FileNotFoundException("发布清单引用的文件不存在。", full);
        if (File.GetAttributes(full).HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("发布文件不能是链接。");
        // Walks up from the file's folder and stops once a folder is no longer within root, so
        // links above the release root are not tested here.
        for (DirectoryInfo? d = new DirectoryInfo(Path.GetDirectoryName(full)!); d != null && TalrafenWorkspace.Within(d.FullName, root); d = d.Parent)
            if (d.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("发布目录不能包含链接。");
        return full;
    }

    public static ManagedRelease? Active(TalrafenWorkspace workspace, string id)
    {
        string link = workspace.CurrentPath(id);
        if (!File.Exists(link)) return null;
        // The pointer file holds releaseDirectory relative to the workspace root, as Activate
        // writes it.
        string relative = StrictJson.Object(File.ReadAllText(link))["releaseDirectory"]!.GetValue<string>();
        string releaseDirectory = workspace.PathFor(relative), releasesRoot = workspace.PathFor(TalrafenWorkspace.Module(id).DirectoryName, "releases");
        // The release must sit strictly below the module's releases folder; a pointer to the
        // releases folder itself is rejected.
        if (!TalrafenWorkspace.Within(releaseDirectory, releasesRoot) || releaseDirectory.Equals(releasesRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("当前发布路径不在模块版本目录内。");
        return Load(releaseDirectory, id);
    }

    public void CheckConfiguration(TalrafenWorkspace workspace)
    {
        ConfigSnapshot existing = new ConfigurationStore(workspace).Read(ModuleId) ?? throw new InvalidDataException("请先初始化模块的集中配置。");
        // Both bounds are inclusive: stored schema 2 works with a release that reads 1 to 3.
        if (existing.SchemaVersion < MinimumSchema || existing.SchemaVersion > MaximumSchema)
            throw new InvalidDataException("现有配置版本不在此程序的兼容范围内。");
        ConfigurationStore.Validate(existing.Content, Schema);
    }

    public void Activate(TalrafenWorkspace workspace, Action<string> setExecutable)
    {
        workspace.Check(Directory);
        if (!TalrafenWorkspace.Within(Directory, workspace.PathFor(TalrafenWorkspace.Module(ModuleId).DirectoryName, "releases")))
            throw new InvalidDataException("只能激活模块版本目录内的程序。");
        CheckConfiguration(workspace);
        string link = workspace.CurrentPath(ModuleId);
        // The old pointer text is kept verbatim, so a failed activation can restore it unchanged.
        string? previous = File.Exists(link) ? File.ReadAllText(link) : null;
        string next = JsonSerializer.Serialize(new { releaseDirectory = Path.GetRelativePath(workspace.Root, Directory), version = Version, variant = Variant });
        // The pointer is written before the callback, so setExecutable runs with the new release
        // already recorded.
        TalrafenWorkspace.AtomicWrite(link, next, true);
        try { setExecutable(EntryPoint); }
        catch
        {
            // Rollback writes the old pointer back, or deletes the new one when none existed, and
            // then rethrows the callback's error.
            if (previous != null) TalrafenWorkspace.AtomicWrite(link, previous, true);
            else File.Delete(link);
            throw;
        }
    }
}
