/*
 * Copies a staged set of migrated files into the workspace as a journaled, replayable transaction.
 * Commit compares each candidate's hash with its target's and backs up targets that will change.
 * It then writes the pending journal and calls Recover, which also finishes a journal left by an
 * interrupted run. Recover verifies everything before it copies anything, and it deletes the
 * journal last.
 */
namespace EvreNix.Core.Workspace;

using System.Security.Cryptography;
using System.Text.Json.Nodes;

public sealed class MigrationTransaction
{
    private readonly TalrafenWorkspace workspace;
    public MigrationTransaction(TalrafenWorkspace workspace) { this.workspace = workspace; }
    public string JournalPath => workspace.PathFor("transactions", "legacy-import.pending.json");
    /// <summary>
    /// Returns the SHA-256 of the file contents as uppercase hex, the form stored in the journal
    /// and compared against it.
    /// </summary>
    public static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    public void Commit(string taskId, string candidateRoot, IEnumerable<string> relativePaths)
    {
        // Only one pending migration may exist, so a leftover journal must be replayed by Recover
        // first.
        if (File.Exists(JournalPath)) throw new InvalidOperationException("有未完成迁移，请先恢复。");
        var operations = new JsonArray();
        foreach (var relative in relativePaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var source = SafeCandidate(candidateRoot, relative);
            var target = workspace.PathFor(relative);
            var afterHash = Hash(source);
            var beforeHash = File.Exists(target) ? Hash(target) : null;
            // Files that are already identical stay out of the journal, and a missing target gives
            // a null before-hash.
            if (beforeHash == afterHash) continue;
            var backup = workspace.PathFor("backups", "legacy-import", taskId, "target-before", relative);
            // Copy with overwrite false throws if a backup for this task and path already exists.
            if (beforeHash != null) { Directory.CreateDirectory(Path.GetDirectoryName(backup)!); File.Copy(target, backup, false); }
            operations.Add(new JsonObject { ["relative"] = relative, ["source"] = source, ["beforeHash"] = beforeHash, ["afterHash"] = afterHash });
        }
        TalrafenWorkspace.AtomicWrite(JournalPath, new JsonObject { ["taskId"] = taskId, ["operations"] = operations }.ToJsonString(), false);
        Recover();
    }
    public void Recover()
    {
        if (!File.Exists(JournalPath)) return;
        var journal = StrictJson.Object(File.ReadAllText(JournalPath));
        var taskId = journal["taskId"]!.GetValue<string>();
        if (!Guid.TryParseExact(taskId, "N", out _)) throw new InvalidDataException("迁移事务标识无效。");
        var operations = journal["operations"] as JsonArray ?? throw new InvalidDataException("迁移事务无效。");
        foreach (var item in operations.OfType<JsonObject>())
        {
            var target = workspace.PathFor(item["relative"]!.GetValue<string>());
            var current = File.Exists(target) ? Hash(target) : null;
            // A target may hold either its old or its new contents, because an interrupted replay
            // may already have copied it; anything else counts as an outside change. A missing
            // target passes when the before-hash is null.
            if (current != item["beforeHash"]?.ToString() && current != item["afterHash"]?.ToString())
                throw new IOException("迁移期间目标文件被外部修改，请恢复匹配备份后重试：" + item["relative"]);
            var source = SafeCandidate(workspace.PathFor("staging", taskId, "candidate"), item["relative"]!.GetValue<string>());
            if (source != item["source"]?.ToString() || Hash(source) != item["afterHash"]?.ToString()) throw new InvalidDataException("迁移候选文件校验失败。");
        }
        // Copying starts only after every entry passed the first loop, so a failed check leaves
        // all targets untouched.
        foreach (var item in operations.OfType<JsonObject>())
        {
            var target = workspace.PathFor(item["relative"]!.GetValue<string>());
            if (!File.Exists(target) || Hash(target) != item["afterHash"]?.ToString()) AtomicCopy(item["source"]!.GetValue<string>(), target);
        }
        var marker = workspace.PathFor("data", "EvreNix", "migrations", taskId + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
        journal["completedUtc"] = DateTime.UtcNow.ToString("O");
        TalrafenWorkspace.AtomicWrite(marker, journal.ToJsonString());
        // The journal goes last, so a crash before this point replays the migration and skips
        // targets that already match.
        File.Delete(JournalPath);
    }
    public static string SafeCandidate(string root, string relative)
    {
        // Rooted paths, any . or .. segment and any colon are refused before combining, and the
        // resolved path must still lie under root.
        if (Path.IsPathRooted(relative) || relative.Split('/', '\\').Any(p => p == "." || p == "..") || relative.Contains(':'))
            throw new InvalidDataException("迁移文件相对路径无效。");
        var full = Path.GetFullPath(Path.Combine(root, relative));
        if (!TalrafenWorkspace.Within(full, root)) throw new InvalidDataException("迁移文件越界。");
        LegacyInstallDetector.CheckPath(full);
        return full;
    }
    public static void AtomicCopy(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var temporary = Path.Combine(Path.GetDirectoryName(target)!, ".migration-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var input = File.OpenRead(source)) using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); }
            if (File.Exists(target)) File.Replace(temporary, target, null); else File.Move(temporary, target);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
