/*
 * Confines file access to one installation root. PathFor resolves each path, requires it to stay
 * under Root and runs Check for links and the protected directory. Initialize stamps an empty root
 * with a marker file, validates the marker and creates the directory layout for each module.
 * AtomicWrite and StrictJson provide the temp-file writes and duplicate-free JSON reading that the
 * other workspace classes use.
 */
namespace EvreNix.Core.Workspace;

using System.Text.Json;
using System.Text.Json.Nodes;

public sealed record TalrafenModule(string Id, string DirectoryName, string? LegacyId);

public sealed class TalrafenWorkspace
{
    private readonly string? _protectedDirectory;
    public TalrafenWorkspace(string root, string? protectedDirectory = null)
    {
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        _protectedDirectory = protectedDirectory;
        // A drive root such as C:\ equals its own path root after trimming, so it is refused.
        if (Path.GetPathRoot(Root) == Root) throw new ArgumentException("请选择 Talrafen Ai 资料夹，不能直接使用磁盘根目录。");
        Check(Root);
    }
    public string Root { get; }
    public static IReadOnlyList<TalrafenModule> Modules { get; } =
    [
        new("balltracker", "BallTracker", "App_1"),
        new("ballmachine", "BallMachine", "App_2"),
        new("cyvivel", "CyviVel", "App_3"),
        new("evrenix", "EvreNix", null)
    ];
    public static TalrafenModule Module(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("模块 ID 不能为空。");
        // Ids match exactly and legacy ids match ignoring case, so balltracker and app_1 give the
        // same module.
        return Modules.SingleOrDefault(m => m.Id == id || string.Equals(m.LegacyId, id, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("未知模块 ID。");
    }
    public string PathFor(params string[] parts)
    {
        // Path.Combine drops everything before a rooted part and .. segments resolve away, so only
        // the Within check keeps the result under Root.
        var candidate = Path.GetFullPath(Path.Combine([Root, .. parts]));
        if (!Within(candidate, Root)) throw new InvalidDataException("路径超出 Talrafen Ai 根目录。");
        Check(candidate);
        return candidate;
    }
    public string ConfigurationFile(string id)
    {
        var location = PathFor("config", Module(id).DirectoryName, "configuration.location.json");
        // With no location file the name is config.json; a location file without fileName yields
        // an empty name, which validation then rejects.
        var name = File.Exists(location) ? StrictJson.Object(File.ReadAllText(location))["fileName"]?.GetValue<string>() ?? "" : "config.json";
        ValidateConfigurationFile(id, name);
        return name;
    }
    public static void ValidateConfigurationFile(string id, string name)
    {
        // Only config.json is allowed, plus balltracker_config.json for the balltracker module.
        if (name != "config.json" && !(Module(id).Id == "balltracker" && name == "balltracker_config.json")) throw new InvalidDataException("配置主文件名不受支持。");
    }
    public string ConfigPath(string id) => PathFor("config", Module(id).DirectoryName, ConfigurationFile(id));
    /// <summary>
    /// For example, balltracker_config.json gives balltracker_config.meta.json in the same
    /// directory.
    /// </summary>
    public string MetaPath(string id) => PathFor("config", Module(id).DirectoryName, Path.GetFileNameWithoutExtension(ConfigurationFile(id)) + ".meta.json");
    public string CurrentPath(string id) => PathFor(Module(id).DirectoryName, "current.json");
    public string DataPath(string id) => PathFor("data", Module(id).DirectoryName);
    public string CalibratorPath => PathFor("tool", "BallCalibrator", "1.14.1", "BallCalibrator.exe");

    public void Initialize()
    {
        Check(Root);
        var marker = PathFor("talrafen-root.json");
        if (!File.Exists(marker))
        {
            // A marker is written only into a missing or empty folder, so a non-empty folder
            // without a marker is never adopted.
            if (Directory.Exists(Root) && Directory.EnumerateFileSystemEntries(Root).Any())
                throw new IOException("选定资料夹已有内容但没有 Talrafen Ai 安装标识，请选择空目录或有效安装。");
            Directory.CreateDirectory(Root);
            AtomicWrite(marker, JsonSerializer.Serialize(new { contractVersion = 1, rootId = Guid.NewGuid() }), false);
        }
        var document = StrictJson.Object(File.ReadAllText(marker));
        if (document["contractVersion"]?.GetValue<int>() != 1 || !Guid.TryParse(document["rootId"]?.ToString(), out _)) throw new InvalidDataException("Talrafen Ai 安装标识不受支持。");
        foreach (var d in new[] { "config", "data", "logs", "backups", "packages", "staging", "transactions", "tool" }) Directory.CreateDirectory(PathFor(d));
        foreach (var m in Modules)
        {
            Directory.CreateDirectory(PathFor(m.DirectoryName, "releases"));
            Directory.CreateDirectory(PathFor("config", m.DirectoryName));
            Directory.CreateDirectory(DataPath(m.Id));
            Directory.CreateDirectory(PathFor("logs", m.DirectoryName));
        }
    }
    public void Check(string path) => Check(path, _protectedDirectory);
    public static void Check(string path, string? protectedDirectory)
    {
        var full = Path.GetFullPath(path);
        // Both directions are refused: the path may be neither inside the protected directory nor
        // one of its ancestors.
        if (protectedDirectory != null && (Within(full, protectedDirectory) || Within(protectedDirectory, full))) throw new InvalidOperationException("原 EvreNix 源目录及其父目录不能用作安装目标。");
        if (File.Exists(full) && File.GetAttributes(full).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("目标文件不能是链接。");
        // Walks every existing ancestor up to the drive root, so a junction anywhere along the
        // path is caught, not only at the last segment.
        for (var item = new DirectoryInfo(full); item != null; item = item.Parent)
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("目标路径不能经过目录联接或符号链接。");
    }
    public static bool Within(string path, string root)
    {
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // The separator appended to the root prevents "C:\Talrafen2" from counting as inside
        // "C:\Talrafen".
        return fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase) || fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
    public static void AtomicWrite(string path, string text, bool replace = true)
    {
        // The temporary file sits in the target's own directory, so the final Replace or Move
        // stays on one volume.
        var temporary = Path.Combine(Path.GetDirectoryName(path)!, ".talrafen-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { var data = System.Text.Encoding.UTF8.GetBytes(text); stream.Write(data); stream.Flush(true); }
            // With replace false, Move throws if the target already exists, so an existing file is
            // never overwritten.
            if (replace && File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

public static class StrictJson
{
    public static JsonObject Object(string text)
    {
        // The limit counts UTF-16 characters and is checked before any parsing.
        if (text.Length > 16 * 1024 * 1024) throw new InvalidDataException("JSON 超过 16 MB。");
        using var document = JsonDocument.Parse(text);
        // The element tree is checked for duplicate names before the mutable JsonObject is built
        // from the same text.
        Check(document.RootElement);
        return JsonNode.Parse(text) as JsonObject ?? throw new InvalidDataException("JSON 根必须是对象。");
    }
    private static void Check(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            // Names compare ordinally, so Name and name count as distinct; objects nested inside
            // arrays are checked as well.
            foreach (var p in element.EnumerateObject()) { if (!names.Add(p.Name)) throw new InvalidDataException("JSON 包含重复键：" + p.Name); Check(p.Value); }
        }
        else if (element.ValueKind == JsonValueKind.Array) foreach (var e in element.EnumerateArray()) Check(e);
    }
}
