/*
 * Keeps one JSON configuration per module beside a metadata file holding its revision, schema
 * version and SHA-256 hashes, and changes both only through a pending journal. Each public entry
 * point takes an exclusive per-module lock, replays any leftover journal through Recover, and
 * reads through ReadCore before acting. Writes go through SaveCore, which copies the live files
 * into a fresh backup folder and writes the journal; Recover then applies the config, then the
 * metadata, then deletes the journal. Recovery can rebuild a module from defaults or from the
 * highest-revision backup that passes the same checks.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using Json.Schema;

namespace EvreNix.Core.Workspace;

/// <summary>
/// An IOException that also carries the module id and the path of the file that could not be used.
/// </summary>
public sealed class ConfigurationIssueException(string moduleId, string path, string message)
    : IOException(message)
{
    public string ModuleId { get; } = moduleId;
    public string ConfigurationPath { get; } = path;
}

public sealed class ConfigurationStore(TalrafenWorkspace workspace)
{
    private readonly TalrafenWorkspace _workspace = workspace;
    private string Journal(string id) => _workspace.PathFor("transactions", $"config-{TalrafenWorkspace.Module(id).Id}.pending.json");
    /// <summary>
    /// FileShare.None makes a second open of the same module's lock file fail, so callers keep the
    /// returned stream alive for the whole read-modify-write. A pending legacy import blocks all
    /// configuration access.
    /// </summary>
    private FileStream Lock(string id)
    {
        _workspace.Initialize();
        if (File.Exists(_workspace.PathFor("transactions", "legacy-import.pending.json")))
        {
            throw new InvalidOperationException("有未完成的旧目录迁移，请在 Settings 恢复后再读取或编辑配置。");
        }
        return new FileStream(_workspace.PathFor("transactions",$"config-{TalrafenWorkspace.Module(id).Id}.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    public ConfigSnapshot? Read(string id)
    {
        using var ignored = Lock(id);
        Recover(id);
        return ReadCore(id);
    }

    /// <summary>
    /// Must run under the caller's lock, because the repair path writes a journal and calls
    /// Recover.
    /// </summary>
    private ConfigSnapshot? ReadCore(string id)
    {
        string configPath = _workspace.ConfigPath(id);
        string metaPath = _workspace.MetaPath(id);
        if (!File.Exists(configPath))
        {
            return File.Exists(metaPath)
                ? throw new ConfigurationIssueException(id, configPath, "配置缺失但元数据仍存在，请恢复备份或重建普通参数。")
                : null;
        }
        var text = File.ReadAllText(configPath);
        JsonObject content;
        try { content = StrictJson.Object(text); }
        catch (Exception ex) { throw new ConfigurationIssueException(id, configPath, "配置 JSON 无效：" + ex.Message); }
        // A config without metadata reports revision 0 and schema version 1, so the first Save
        // must pass expectedRevision 0.
        if (!File.Exists(metaPath)) return new(content, 0, 1);
        JsonObject meta;
        try
        {
            meta = StrictJson.Object(File.ReadAllText(metaPath));
            // A missing field counts as 0 and fails this check. A value of the wrong type makes
            // GetValue throw, and either way the error is wrapped as a metadata issue.
            if ((meta["revision"]?.GetValue<long>() ?? 0) <= 0
                || (meta["schemaVersion"]?.GetValue<int>() ?? 0) <= 0)
            {
                throw new InvalidDataException("revision/schemaVersion 无效。");
            }
        }
        catch (Exception ex) { throw new ConfigurationIssueException(id, metaPath, "元数据无效：" + ex.Message); }
        if (meta["moduleId"]?.ToString() != TalrafenWorkspace.Module(id).Id)
        {
            throw new ConfigurationIssueException(id, metaPath, "元数据所属模块不符，请选择匹配备份。");
        }
        // ReadAllText drops a byte-order mark, so this hash cannot detect one; the first raw byte
        // is checked separately for that.
        var contentChanged = meta["configSha256"]?.ToString() != Hash(text);
        using var freshContent = File.OpenRead(configPath);
        // 0xEF starts a UTF-8 byte-order mark, and 0xFE or 0xFF start UTF-16 ones. An empty file
        // gives -1 and does not match.
        var firstByte = freshContent.ReadByte();
        freshContent.Dispose();
        // A hash mismatch is tolerated only when the canonical content is unchanged, as after a
        // hand edit that just re-indents or reorders keys. With a mismatch and no stored semantic
        // hash, the comparison against null also throws.
        if (contentChanged || meta["semanticSha256"] is null
            || firstByte == 0xEF || firstByte is >= 0xFE and <= 0xFF)
        {
            if (contentChanged
                && meta["semanticSha256"]?.ToString() != SemanticHash(content))
            {
                throw new ConfigurationIssueException(
                    id,
                    configPath,
                    "配置与元数据不一致，请在恢复窗口核对后采用当前配置或恢复备份。");
            }
            // The files as found are backed up before the journal rewrites them in indented
            // canonical form with fresh hashes. The revision is kept because the values are the
            // same.
            var dir = _workspace.PathFor("backups", "config", Guid.NewGuid().ToString("N"), TalrafenWorkspace.Module(id).DirectoryName);
            Directory.CreateDirectory(dir);
            File.Copy(configPath, Path.Combine(dir, Path.GetFileName(configPath)));
            File.Copy(metaPath, Path.Combine(dir, Path.GetFileName(metaPath)));
            var canonical = content.ToJsonString(Pretty);
            meta["configSha256"] = Hash(canonical);
            meta["semanticSha256"] = SemanticHash(content);
            // beforeHash is the text just read, so the replay stops if the file changed since
            // then.
            TalrafenWorkspace.AtomicWrite(Journal(id),new JsonObject { ["beforeHash"] = Hash(text), ["content"] = canonical,
                ["metadata"] = meta.DeepClone() }.ToJsonString(), true);
            Recover(id);
        }
        return new(content, meta["revision"]!.GetValue<long>(),
            meta["schemaVersion"]!.GetValue<int>());
    }
    /// <summary>
    /// Existing values win over defaults, a case variant of Port is renamed, and the schema is
    /// checked before the lock is taken. A result identical to the stored one at the same version
    /// is returned without writing.
    /// </summary>
    public ConfigSnapshot Merge(string id, JsonObject defaults, JsonObject schema, int schemaVersion)
    {
        Validate(defaults, schema);
        using var ignored = Lock(id);
        Recover(id);
        var current = ReadCore(id);
        // When there is no config, the comparison is against null and is false, so a new module
        // passes.
        if (current?.SchemaVersion > schemaVersion) throw new InvalidDataException("当前配置版本高于发布包，禁止自动降级。");
        var merged = current?.Content.DeepClone() as JsonObject ?? new();
        NormalizeKnownNames(id, merged);
        AddMissing(merged, defaults);
        return SaveCore(id, merged, current, schemaVersion, schema);
    }
    public ConfigSnapshot Save(string id, JsonObject content, long expectedRevision, int schemaVersion, JsonObject? schema = null)
    {
        using var lockStream = Lock(id);
        Recover(id);
        var current = ReadCore(id);
        // Optimistic concurrency: if two editors both loaded revision 4, the first save writes 5
        // and the second fails here instead of overwriting it.
        if ((current?.Revision ?? 0) != expectedRevision) throw new InvalidOperationException("配置已被其他操作更新，请重新载入后编辑。");
        if (current?.SchemaVersion > schemaVersion) throw new InvalidDataException("禁止配置版本降级。");
        return SaveCore(id, content, current, schemaVersion, schema);
    }
    /// <summary>
    /// force skips the no-change shortcut, so an explicit recovery always writes a backup and a new
    /// revision. The size limit below counts characters of the indented text, not bytes.
    /// </summary>
    private ConfigSnapshot SaveCore(string id, JsonObject content, ConfigSnapshot? current, int version, JsonObject? schema,
        bool force = false)
    {
        if (version < 1) throw new InvalidDataException("配置版本无效。");
        if (schema is not null) Validate(content, schema);
        if (!force && current?.Revision > 0 && current.SchemaVersion == version
            && JsonNode.DeepEquals(content, current.Content)) return current;
        var text = content.ToJsonString(Pretty);
        if (text.Length > 4 * 1024 * 1024)
            throw new InvalidDataException("配置超过 4 MB，请将大体积内容移到 data 目录。");
        // A module without metadata starts at revision 1.
        var revision = (current?.Revision ?? 0) + 1;
        var transactionId = Guid.NewGuid().ToString("N");
        string cPath = _workspace.ConfigPath(id), mPath = _workspace.MetaPath(id);
        var meta = new JsonObject { ["contractVersion"] = 1, ["moduleId"] = TalrafenWorkspace.Module(id).Id,
            ["schemaVersion"] = version, ["revision"] = revision, ["configSha256"] = Hash(text),
            ["semanticSha256"] = SemanticHash(content), ["transactionId"] = transactionId };
        var backup = _workspace.PathFor("backups", "config", transactionId, TalrafenWorkspace.Module(id).DirectoryName);
        Directory.CreateDirectory(backup);
        if (File.Exists(cPath)) File.Copy(cPath, Path.Combine(backup, Path.GetFileName(cPath)));
        if (File.Exists(mPath)) File.Copy(mPath, Path.Combine(backup, Path.GetFileName(mPath)));
        // beforeHash is null when there is no config yet, so Recover then accepts only a missing
        // file or one that already holds the new text.
        var journal = new JsonObject { ["beforeHash"] = File.Exists(cPath) ? Hash(File.ReadAllText(cPath)) : null,
            ["content"] = text, ["metadata"] = meta };
        // The journal is the commit point. If the process crashes after this write, the next
        // locked call finishes the save.
        TalrafenWorkspace.AtomicWrite(Journal(id), journal.ToJsonString(Pretty), false);
        Recover(id);
        return new((JsonObject)content.DeepClone(), revision, version);
    }
    /// <summary>
    /// The journal is checked before anything is applied: its content must be a JSON object whose
    /// hash equals the configSha256 of its metadata for this module.
    /// </summary>
    private void Recover(string id)
    {
        var path = Journal(id);
        if (!File.Exists(path)) return;
        var journal = StrictJson.Object(File.ReadAllText(path));
        var text = journal["content"]!.GetValue<string>();
        StrictJson.Object(text);
        var metadata = journal["metadata"] as JsonObject
            ?? throw new InvalidDataException("配置事务无效。");
        if (metadata["moduleId"]?.ToString() != TalrafenWorkspace.Module(id).Id
            || metadata["configSha256"]?.ToString() != Hash(text))
        {
            throw new InvalidDataException("配置事务校验失败。");
        }
        var cPath = _workspace.ConfigPath(id);
        var currentHash = File.Exists(cPath) ? Hash(File.ReadAllText(cPath)) : null;
        // The live file must match either the state before the transaction or its result. For
        // example, with beforeHash H1, new text H2 and a file now at H3, this throws and the
        // journal stays in place.
        if (currentHash != journal["beforeHash"]?.ToString() && currentHash != Hash(text))
        {
            throw new InvalidDataException("事务期间配置已被外部修改，自动恢复停止以保留现场内容。");
        }
        // The config is skipped when it already holds the new text, which makes a replay after a
        // crash idempotent. The metadata is always rewritten, and the journal is deleted last, so
        // an interrupted run is replayed on the next lock.
        // Its bytes are compared, so a byte-order mark before the same text is still rewritten.
        if (PathHash(cPath) != Hash(text)) TalrafenWorkspace.AtomicWrite(cPath, text, true);
        TalrafenWorkspace.AtomicWrite(_workspace.MetaPath(id), metadata.ToJsonString(Pretty), true);
        File.Delete(path);
    }
    /// <summary>
    /// Uppercase hex of SHA-256 over UTF-8 bytes, so whitespace changes alter it; SemanticHash
    /// ignores them.
    /// </summary>
    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Never overwrites. Absent keys get a deep copy of the default, nested objects merge
    /// recursively, and present arrays or scalars stay as they are. For example, {"A":{"x":1}} with
    /// defaults {"A":{"x":2,"y":3}} becomes {"A":{"x":1,"y":3}}, while {"P":"80"} against {"P":80}
    /// throws for /P.
    /// </summary>
    public static void AddMissing(JsonObject current, JsonObject defaults, string pointer = "")
    {
        foreach (var property in defaults)
        {
            // ~ is escaped before /, because the reverse order would turn the ~1 already produced
            // into ~01.
            var key = pointer + "/" + property.Key.Replace("~", "~0").Replace("/", "~1");
            if (!current.ContainsKey(property.Key)) { current[property.Key] = property.Value?.DeepClone(); continue; }
            var existing = current[property.Key];
            if (existing is JsonObject cObject && property.Value is JsonObject dObject) AddMissing(cObject, dObject, key);
            else if (existing is not null && property.Value is not null && Kind(existing) != Kind(property.Value))
                throw new InvalidDataException(key + " 类型变化，需要明确迁移，未覆盖旧值。");
        }
    }
    /// <summary>
    /// true and false count as one kind, so a changed boolean default is not treated as a type
    /// change.
    /// </summary>
    private static JsonValueKind Kind(JsonNode node) => node.GetValueKind() is JsonValueKind.False ? JsonValueKind.True : node.GetValueKind();
    /// <summary>
    /// On failure the evaluation is run again so that its list-format results can be serialized
    /// into the message.
    /// </summary>
    public static void Validate(JsonObject content, JsonObject schema)
    {
        RejectRemoteReferences(schema);
        var serializedSchema = JsonSerializer.SerializeToElement(schema);
        if (!JsonSchema.Build(serializedSchema).Evaluate(
                JsonSerializer.SerializeToElement(content),
                new EvaluationOptions { OutputFormat = OutputFormat.List })
            .IsValid
        ) throw new InvalidDataException("配置不符合 Schema：" + JsonSerializer.Serialize(JsonSchema.Build(serializedSchema).Evaluate(JsonSerializer.SerializeToElement(content), new EvaluationOptions { OutputFormat = OutputFormat.List })));
    }

    /// <summary>
    /// Checks every $ref or $dynamicRef key at any depth. #/$defs/port passes, while other.json#/x
    /// throws.
    /// </summary>
    private static void RejectRemoteReferences(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            foreach (var property in obj)
            {
                if (property.Key is "$ref" or "$dynamicRef")
                {
                    if (property.Value is not null && !property.Value.ToString().StartsWith('#'))
                        throw new InvalidDataException("配置 Schema 只能使用文件内引用。");
                }
                RejectRemoteReferences(property.Value);
            }
            return;
        }

        if (node is JsonArray array)
        {
            foreach (var child in array)
            {
                RejectRemoteReferences(child);
            }
        }
    }

    private static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };
    /// <summary>
    /// Sorts object keys ordinally at every level and keeps array order, so {"b":1,"a":2} and
    /// {"a":2,"b":1} serialize identically.
    /// </summary>
    internal static JsonNode? Canonical(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            return new JsonObject(obj.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => new KeyValuePair<string, JsonNode?>(p.Key, Canonical(p.Value))));
        }
        return node is JsonArray arr
            ? new JsonArray(arr.Select(Canonical).ToArray())
            : node?.DeepClone();
    }
    /// <summary>
    /// Affects only the ballmachine module. A single key that matches Port in any case is renamed
    /// to exactly Port, so {"port":5000} becomes {"Port":5000}.
    /// </summary>
    public static void NormalizeKnownNames(string id, JsonObject content)
    {
        if (TalrafenWorkspace.Module(id).Id != "ballmachine")
        {
            return;
        }
        // 只有 Port 这个公认别名可自动归一；未知拼写不得猜测丢弃。
        var variants = content.Where(p => string.Equals(p.Key, "Port", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (variants.Length > 1)
        {
            throw new InvalidDataException("存在多个大小写不同的端口字段，请明确选择来源。");
        }
        if (variants.Length == 1 && variants[0].Key != "Port")
        {
            content["Port"] = variants[0].Value?.DeepClone();
            content.Remove(variants[0].Key);
        }
    }

    private static string SemanticHash(JsonNode node) => Hash(Canonical(node)!.ToJsonString());

    /// <summary>
    /// Each call parses a fresh object that the caller may modify.
    /// </summary>
    public static JsonObject ManagerDefaults() => StrictJson.Object("""
{
  "Apps": [
    {
      "AppId": "App_1",
      "FriendlyName": "BallTracker",
      "ExePath": ""
    },
    {
      "AppId": "App_2",
      "FriendlyName": "BallMachine",
      "ExePath": ""
    },
    {
      "AppId": "App_3",
      "FriendlyName": "CyviVel Pro",
      "ExePath": ""
    }
  ],
  "AutoStartWithWindows": false,
  "DelayedStartAfterBoot": false,
  "Projector": {
    "Enabled": false,
    "PortName": "COM6",
    "BaudRate": 9600,
    "StopBits": 2
  }
}
""");

    /// <summary>
    /// Returns null for a missing file; RecoverExplicit compares that case as the literal
    /// "missing".
    /// </summary>
    internal static string? PathHash(string p) => !File.Exists(p) ? null : MigrationTransaction.Hash(p);

    /// <summary>
    /// A config that is gone while its metadata remains would make ReadCore throw. Ensure first
    /// restores the newest valid backup, and falls back to defaults when RecoverExplicit throws
    /// FileNotFoundException. All other states go through Merge.
    /// </summary>
    public ConfigSnapshot Ensure(string id, JsonObject defaults, JsonObject schema, int version)
    {
        if (!File.Exists(_workspace.ConfigPath(id)) && File.Exists(_workspace.MetaPath(id)))
        {
            try { return RecoverExplicit(id, ConfigurationRecovery.RestoreBackup, defaults, schema, version); }
            catch (FileNotFoundException) { return RecoverExplicit(id, ConfigurationRecovery.Defaults, defaults, schema, version); }
        }
        return Merge(id, defaults, schema, version);
    }
    // Explicit recovery is moved-aside; no bytes are deleted. Hashes reject changes since preview.
    public ConfigSnapshot RecoverExplicit(string id, ConfigurationRecovery action, JsonObject defaults, JsonObject schema, int version, string? expectedConfigurationHash = null, string? expectedMetadataHash = null)
    {
        // The expected hashes come from a preview. A null hash skips its check.
        using var ignored = Lock(id);
        Recover(id);
        var cPath = _workspace.ConfigPath(id); var mPath = _workspace.MetaPath(id);
        if ((expectedConfigurationHash is not null && expectedConfigurationHash != (PathHash(cPath) ?? "missing"))
            || (expectedMetadataHash is not null && expectedMetadataHash != (PathHash(mPath) ?? "missing")))
            throw new IOException("配置在预览后变化，请重新打开恢复窗口。");
        long currentRevision = 0; int currentVersion = 1;
        // The metadata is read leniently: if it fails to parse, has wrong types or names another
        // module, the revision falls back to 0 and the version to 1.
        if (File.Exists(mPath)) { try { var m = StrictJson.Object(File.ReadAllText(mPath));
            if (m["moduleId"]?.ToString() == TalrafenWorkspace.Module(id).Id) { currentRevision = m["revision"]?.GetValue<long>() ?? 0; currentVersion = m["schemaVersion"]?.GetValue<int>() ?? 1; }
        } catch (Exception ex) when (ex is JsonException or InvalidOperationException or InvalidDataException) {} }
        if (currentVersion > version) throw new InvalidDataException("配置格式比当前程序更新，不能通过恢复操作降级。");
        JsonObject content; long revision;
        // Any action other than KeepCurrent and Defaults restores the highest-revision backup that
        // validates.
        if (action is ConfigurationRecovery.KeepCurrent) { content = StrictJson.Object(File.ReadAllText(cPath)); revision = currentRevision; }
        else if (action is ConfigurationRecovery.Defaults) { content = (JsonObject)defaults.DeepClone(); revision = currentRevision; }
        else { var best = ValidBackups(id, schema, version, defaults).OrderByDescending(p => p.Item2.Revision).FirstOrDefault();
            if (best.Item2 is null) throw new FileNotFoundException("没有通过摘要与 Schema 验证的匹配备份。");
            // The revision never moves backward. With metadata at 7 and the best backup at 5, the
            // result is saved as revision 8.
            content = best.Item2.Content; revision = Math.Max(currentRevision, best.Item2.Revision); }
        NormalizeKnownNames(id, content); AddMissing(content, defaults); Validate(content, schema);
        return SaveCore(id, content, new(content, Math.Max(0, revision), Math.Max(1, currentVersion)), version, schema, true);
    }

    // Backup discovery is always authenticated against the selected module/version/hash plus defaults+schema.
    public IEnumerable<(string Path, ConfigSnapshot Snapshot)> ValidBackups(string id, JsonObject schema, int maxVersion, JsonObject? defaults = null)
    {
        var root = _workspace.PathFor("backups", "config");
        // Only the first 10000 folders in enumeration order are inspected.
        const int maxScan = 10000;
        if (!Directory.Exists(root)) yield break;
        foreach (var backup in Directory.EnumerateDirectories(root).Take(maxScan))
        {
            LegacyInstallDetector.CheckPath(backup);
            var folder = Path.Combine(backup, TalrafenWorkspace.Module(id).DirectoryName);
            if (!Directory.Exists(folder)) continue;
            LegacyInstallDetector.CheckPath(folder);
            // Each meta file name is the config's base name plus .meta.json. Distinct avoids
            // checking the same pair twice.
            foreach (var name in new[] { _workspace.ConfigurationFile(id), "config.json", "balltracker_config.json" }.Distinct())
            {
                var config = Path.Combine(folder, name); var meta = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + ".meta.json");
                if (!File.Exists(config) || !File.Exists(meta)) continue;
                ConfigSnapshot? accepted = null;
                try { LegacyInstallDetector.CheckPath(config); LegacyInstallDetector.CheckPath(meta);
                    var text = File.ReadAllText(config); var content = StrictJson.Object(text); var m = StrictJson.Object(File.ReadAllText(meta));
                    var ver = m["schemaVersion"]?.GetValue<int>() ?? throw new InvalidDataException(); var rev = m["revision"]?.GetValue<long>() ?? throw new InvalidDataException();
                    if (m["moduleId"]?.ToString() != TalrafenWorkspace.Module(id).Id || m["configSha256"]?.ToString() != Hash(text)
                        || ver > maxVersion || rev <= 0) continue;
                    if (defaults is not null) AddMissing(content, defaults); Validate(content, schema);
                    accepted = new ConfigSnapshot(content, rev, ver);
                } catch(Exception ex) when (ex is IOException or InvalidDataException or JsonException or InvalidOperationException) {}
                // The yield sits outside the try because C# forbids yield return inside a try
                // block that has a catch clause.
                if (accepted is not null) yield return (config, accepted);
            }
        }
    }
    // Only the active configuration filename changes.
    public void UseMainFile(string id, string name)
    {
        // Stages copies of the config and metadata under the new name, plus a location record, and
        // commits them through MigrationTransaction. The old-named files are then moved into a
        // backup folder.
        TalrafenWorkspace.ValidateConfigurationFile(id, name);
        using var ignored = Lock(id); Recover(id);
        var old = _workspace.ConfigurationFile(id);
        if (old == name) return;
        var current = ReadCore(id);
        var tx = Guid.NewGuid().ToString("N");
        var candidate = _workspace.PathFor("staging", tx, "candidate");
        Directory.CreateDirectory(candidate);
        var paths = new List<string>();
        void Stage(string relative, string text) { var p = Path.Combine(candidate, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!); File.WriteAllText(p, text); paths.Add(relative); }
        var root = "config/" + TalrafenWorkspace.Module(id).DirectoryName + "/";
        var cPath = _workspace.ConfigPath(id); var mPath = _workspace.MetaPath(id);
        if (current is not null)
        {
            var target = _workspace.PathFor(root + name);
            // An existing file under the new name is accepted only if it parses to the same
            // content.
            if (File.Exists(target) && !JsonNode.DeepEquals(StrictJson.Object(File.ReadAllText(target)), current.Content))
                throw new IOException("新旧主配置同时存在且不同，请明确选择要迁移的来源。");
            Stage(root + name, File.ReadAllText(cPath));
            if (File.Exists(mPath)) Stage(root + Path.GetFileNameWithoutExtension(name) + ".meta.json", File.ReadAllText(mPath));
        }
        Stage(root + "configuration.location.json", new JsonObject { ["moduleId"] = TalrafenWorkspace.Module(id).Id, ["fileName"] = name }.ToJsonString());
        new MigrationTransaction(_workspace).Commit(tx, candidate, paths);
        // cPath and mPath were resolved before the commit, so these moves act on the old-named
        // files.
        if (File.Exists(cPath))
        {
            var backup = _workspace.PathFor("backups", "config", tx, TalrafenWorkspace.Module(id).DirectoryName);
            Directory.CreateDirectory(backup);
            File.Move(cPath, Path.Combine(backup, old));
            if (File.Exists(mPath)) File.Move(mPath, Path.Combine(backup, Path.GetFileName(mPath)));
        }
    }
}
