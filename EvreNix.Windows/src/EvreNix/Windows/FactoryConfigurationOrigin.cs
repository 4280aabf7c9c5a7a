/*
 * Writes and later checks a manifest of hashes for every file under a module's config and data
 * folders, so callers can tell whether those folders still hold exactly what Record saw. Record
 * must run first, because without its manifest IsUnchanged answers false.
 */
using System.IO;
using System.Text.Json.Nodes;
using EvreNix.Core.Workspace;

namespace EvreNix.Windows;

internal static class FactoryConfigurationOrigin
{
    internal static string PathFor(TalrafenWorkspace workspace, string id) =>
        workspace.PathFor("data", "EvreNix", "configuration-origins", TalrafenWorkspace.Module(id).Id + ".json");

    internal static void Record(TalrafenWorkspace workspace, string id)
    {
        var files = new JsonObject();
        foreach (var pair in Files(workspace, id)) files[pair.Key] = pair.Value;
        var path = PathFor(workspace, id);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        TalrafenWorkspace.AtomicWrite(path, new JsonObject
        {
            ["kind"] = "factory",
            ["moduleId"] = TalrafenWorkspace.Module(id).Id,
            ["files"] = files
        }.ToJsonString(), true);
    }

    internal static bool IsUnchanged(TalrafenWorkspace workspace, string id)
    {
        var path = PathFor(workspace, id);
        if (!File.Exists(path)) return false;
        var origin = StrictJson.Object(File.ReadAllText(path));
        if (origin["kind"]?.ToString() != "factory" ||
            origin["moduleId"]?.ToString() != TalrafenWorkspace.Module(id).Id ||
            origin["files"] is not JsonObject recorded) return false;
        var current = Files(workspace, id);
        // Equal counts plus a matching hash for each current key mean the same file set: if one
        // file is edited, added or removed the result is false, and it is also false when the
        // folders are empty.
        return current.Count > 0 && current.Count == recorded.Count &&
               current.All(pair => recorded[pair.Key]?.ToString() == pair.Value);
    }

    private static Dictionary<string, string> Files(TalrafenWorkspace workspace, string id)
    {
        var module = TalrafenWorkspace.Module(id).DirectoryName;
        // Keys are paths relative to the workspace root and compare case-insensitively; .lock
        // files are left out, so they never count as a change.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        void Scan(string directory)
        {
            if (!Directory.Exists(directory)) return;
            LegacyInstallDetector.CheckPath(directory);
            foreach (var path in Directory.GetFiles(directory))
            {
                LegacyInstallDetector.CheckPath(path);
                if (!path.EndsWith(".lock", StringComparison.OrdinalIgnoreCase))
                    result[Path.GetRelativePath(workspace.Root, path)] = MigrationTransaction.Hash(path);
            }
            foreach (var child in Directory.GetDirectories(directory)) Scan(child);
        }
        foreach (var root in new[] { workspace.PathFor("config", module), workspace.PathFor("data", module) })
            Scan(root);
        return result;
    }
}
