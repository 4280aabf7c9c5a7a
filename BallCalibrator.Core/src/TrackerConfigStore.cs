using System.Text.Json.Nodes;
using EvreNix.Core.Workspace;

namespace BallCalibrator.Core;

/// <summary>
/// 追踪器配置放在哪里、怎么保存：--talrafen-root 由 EvreNix 托管，--config 是独立文件。
/// </summary>
public abstract class TrackerConfigStore
{
    public abstract string ConfigPath { get; }
    public abstract string ModeText { get; }

    /// <summary>读出当前配置。</summary>
    public abstract TrackerConfigDocument Load();

    /// <summary>把改好的配置写回；<paramref name="loaded"/> 是改动所依据的文档。</summary>
    public abstract ConfigSaveResult Save(TrackerConfigDocument loaded, JsonObject root);

    /// <summary>
    /// --talrafen-root R 得到托管配置，--config F 得到独立文件；都没有时用程序目录下的
    /// balltracker_config.json（不存在时由界面让用户选择）。两种写法 "--k v" 与 "--k=v"，不分大小写。
    /// </summary>
    public static TrackerConfigStore Resolve(string[] args)
    {
        if (Arg(args, "--talrafen-root") is { } root) return new ManagedConfigStore(root);
        return new StandaloneConfigStore(Arg(args, "--config") ?? Path.Combine(AppContext.BaseDirectory, "balltracker_config.json"));
    }

    /// <summary>
    /// Accepts both "--key value" and "--key=value", case-insensitive, and returns the first
    /// match. A bare key at the end of args with no value is skipped.
    /// </summary>
    public static string? Arg(string[] args, string key)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].Equals(key, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                return args[i + 1];
            if (args[i].StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                return args[i][(key.Length + 1)..];
        }
        return null;
    }
}

/// <summary>
/// EvreNix 托管的配置：读写都经过 ConfigurationStore，它在配置旁维护元数据（摘要、修订号），
/// 拒绝被绕过修改的文件；保存时带上载入时的修订号，期间被别人改过就失败。
/// </summary>
public sealed class ManagedConfigStore : TrackerConfigStore
{
    private const string TrackerId = "balltracker";
    private readonly ConfigurationStore _configs;
    private long _revision;
    private int _schemaVersion = 1;

    public ManagedConfigStore(string talrafenRoot)
    {
        var workspace = new TalrafenWorkspace(talrafenRoot);
        _configs = new ConfigurationStore(workspace);
        ConfigPath = workspace.ConfigPath(TrackerId);
    }

    public override string ConfigPath { get; }
    public override string ModeText => "EvreNix 托管";

    public override TrackerConfigDocument Load()
    {
        var snapshot = _configs.Read(TrackerId) ?? throw new FileNotFoundException("未找到托管配置：" + ConfigPath);
        _revision = snapshot.Revision;
        _schemaVersion = snapshot.SchemaVersion;
        return TrackerConfigDocument.Load(ConfigPath);
    }

    public override ConfigSaveResult Save(TrackerConfigDocument loaded, JsonObject root)
    {
        var saved = _configs.Save(TrackerId, root, _revision, _schemaVersion);
        _revision = saved.Revision;
        return new ConfigSaveResult(true, $"已通过 EvreNix 保存（修订 {saved.Revision}）。EvreNix 随后会重启 BallTracker。");
    }
}

/// <summary>独立的配置文件：先备份原文件，再整体写入。</summary>
public sealed class StandaloneConfigStore(string path) : TrackerConfigStore
{
    public override string ConfigPath { get; } = Path.GetFullPath(path);
    public override string ModeText => "独立配置文件";

    public override TrackerConfigDocument Load() => TrackerConfigDocument.Load(ConfigPath);

    public override ConfigSaveResult Save(TrackerConfigDocument loaded, JsonObject root)
    {
        // 载入后文件被改过（其他程序或手工编辑）时不覆盖
        if (File.ReadAllText(ConfigPath, System.Text.Encoding.UTF8) != loaded.OriginalText)
            return new ConfigSaveResult(false, "配置文件在载入后已被修改，未保存。请重新载入后再调整。");
        var stamp = ConfigPath + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var backup = stamp + ".bak";
        // 同一秒内再次保存时加序号，不覆盖前一个备份
        for (int n = 2; File.Exists(backup); n++) backup = $"{stamp}-{n}.bak";
        File.Copy(ConfigPath, backup);
        TalrafenWorkspace.AtomicWrite(ConfigPath, TrackerConfigDocument.Serialize(root));
        return new ConfigSaveResult(true, $"已保存到 {ConfigPath}\n原文件备份为 {Path.GetFileName(backup)}。\n请重启 BallTracker 使新参数生效。");
    }
}
