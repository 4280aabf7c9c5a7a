/*
 * Imports an earlier installation's settings and files into the workspace, then saves the merged
 * "cyvivel" configuration. Prepare turns an old executable path into its StreamingAssets folder.
 * PrepareFromDirectory then reads config.json, adds fruit tuning and branding media, and copies
 * resources and user-data files. It combines release defaults, the current configuration and the
 * legacy values, writes a migration report and saves. All copies go through CopyFile: an existing
 * target with an equal hash is kept, and a differing one throws unless replace is set.
 */
using System.IO;
using System.Text.Json.Nodes;
using EvreNix.Core.Workspace;

namespace EvreNix.Windows;

public static class CyviVelConfiguration
{
    /// <summary>
    /// Falls back to release defaults, with no legacy import, when the old executable is missing or
    /// sits inside the workspace's own CyviVel releases folder, so a managed install is never
    /// imported from itself.
    /// </summary>
    public static ConfigSnapshot Prepare(TalrafenWorkspace workspace, ManagedRelease release, string previousExecutable, string? userDataDirectory = null, bool replaceExisting = false, bool keepExistingConflicts = false)
    {
        var store = new ConfigurationStore(workspace);
        store.Read("cyvivel");
        if (string.IsNullOrEmpty(previousExecutable) || !File.Exists(previousExecutable) ||
            TalrafenWorkspace.Within(previousExecutable, workspace.PathFor("CyviVel", "releases")))
            return store.Merge("cyvivel", release.Defaults, release.Schema, release.SchemaVersion);
        // Example: C:\Games\Tennis.exe resolves to C:\Games\Tennis_Data\StreamingAssets, the
        // folder PrepareFromDirectory expects to hold config.json.
        var directory = Path.Combine(Path.GetDirectoryName(previousExecutable)!, Path.GetFileNameWithoutExtension(previousExecutable) + "_Data", "StreamingAssets");
        return PrepareFromDirectory(workspace, release, directory, userDataDirectory, replaceExisting, keepExistingConflicts);
    }

    /// <summary>
    /// Unless replaceExisting or keepExistingConflicts is set, a migration conflict throws after
    /// all files have been copied but before anything is saved; the save passes the current
    /// revision, or 0 when no configuration exists yet.
    /// </summary>
    public static ConfigSnapshot PrepareFromDirectory(TalrafenWorkspace workspace, ManagedRelease release, string directory, string? userDataDirectory = null, bool replaceExisting = false, bool keepExistingConflicts = false)
    {
        var store = new ConfigurationStore(workspace);
        var current = store.Read("cyvivel");
        LegacyInstallDetector.CheckPath(directory);
        // config.json is required; File.ReadAllText throws when it is missing, so the import stops
        // before anything is copied.
        var legacy = StrictJson.Object(File.ReadAllText(Path.Combine(directory, "config.json")));
        // Runs before the merge so the imported values carry the ball-machine and camera switches
        // turned off.
        DisableExternalPrograms(legacy);
        var fruitPath = Path.Combine(directory, "fruit_pack_config.json");
        if (File.Exists(fruitPath))
        {
            var fruits = new JsonObject();
            // Case-insensitive, so "Apple" and "apple" count as a duplicate and stop the import.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A missing or non-array fruits entry throws; array items that are not objects are
            // skipped by OfType.
            foreach (var fruit in (StrictJson.Object(File.ReadAllText(fruitPath))["fruits"] as JsonArray ?? throw new InvalidDataException("水果配置缺少 fruits 数组。"))
                .OfType<JsonObject>())
            {
                var id = fruit["fruitId"]?.GetValue<string>() ?? throw new InvalidDataException("水果配置缺少 fruitId。");
                if (string.IsNullOrWhiteSpace(id) || !ids.Add(id)) throw new InvalidDataException("水果 ID 为空或重复。");
                var tuning = new JsonObject();
                // Only these eight keys are carried over, and a key absent from the fruit stays
                // absent instead of being written as null.
                foreach (var key in new[] { "colorIndex", "splashColor", "scaleMultiplier", "offsetY", "rotationX", "rotationY", "rotationZ", "enabledInPool" })
                    if (fruit.ContainsKey(key)) tuning[key] = fruit[key]?.DeepClone();
                fruits[id] = tuning;
            }
            legacy["fruitTuning"] = new JsonObject { ["byId"] = fruits };
        }
        // A branding value that is missing or not an object is replaced by an empty object,
        // reattached so the keys set below land in legacy.
        var branding = legacy["branding"] as JsonObject ?? new JsonObject();
        legacy["branding"] = branding;
        var mediaExtensions = new[] { ".png", ".jpg", ".jpeg" };
        // Every matching image is copied, but the reference goes to a file named logo with any
        // allowed extension, or else to the first file in sorted order.
        var logo = CopyMedia(workspace, Path.Combine(directory, "Logoboard"), "branding/logoboard", mediaExtensions,
            files => files.FirstOrDefault(path => Path.GetFileNameWithoutExtension(path).Equals("logo", StringComparison.OrdinalIgnoreCase)) ?? files.FirstOrDefault());
        if (logo != null) branding["logoboardLogo"] = logo;
        var media = CopyMedia(workspace, Path.Combine(directory, "CourtScreenMedia"), "media/court-screen",
            new[] { ".png", ".jpg", ".jpeg", ".gif", ".mp4", ".mov", ".webm", ".avi" }, files => files.FirstOrDefault());
        if (media != null) branding["courtScreenMedia"] = media;
        foreach (var item in new[] { "Logo.jpg", "Logo.png", "brick_breaker_colors.json" })
        {
            var path = Path.Combine(directory, item);
            if (File.Exists(path)) CopyFile(path, workspace.PathFor("data", "CyviVel", "legacy-resources", item), replaceExisting);
        }
        if (userDataDirectory != null)
        {
            LegacyInstallDetector.CheckPath(userDataDirectory);
            var identity = Path.Combine(userDataDirectory, "machine_identity.json");
            if (File.Exists(identity))
            {
                var value = StrictJson.Object(File.ReadAllText(identity));
                // Both identity fields must be non-blank or the import throws, so a partial
                // identity is never carried over.
                if (string.IsNullOrWhiteSpace(value["machineId"]?.ToString()) || string.IsNullOrWhiteSpace(value["webhookSecret"]?.ToString()))
                    throw new InvalidDataException("旧机器身份不完整，未用调试身份替代。");
                CopyFile(identity, workspace.PathFor("data", "CyviVel", "secure", "machine_identity.json"), replaceExisting);
            }
            CopyTree(Path.Combine(userDataDirectory, "pending_training_uploads"), workspace.PathFor("data", "CyviVel", "pending_training_uploads"), replaceExisting);
            var preferences = Path.Combine(userDataDirectory, "preferences.json");
            if (File.Exists(preferences))
            {
                // Parsed only to reject invalid JSON before the file is copied; the result is
                // discarded.
                StrictJson.Object(File.ReadAllText(preferences));
                CopyFile(preferences, workspace.PathFor("data", "CyviVel", "preferences.json"), replaceExisting);
            }
            var activation = Path.Combine(userDataDirectory, "activation.dat");
            // The activation file is imported only for the "smart" variant.
            if (release.Variant == "smart" && File.Exists(activation)) CopyFile(activation, workspace.PathFor("data", "CyviVel", "secure", "activation.dat"), replaceExisting);
        }
        var deepSeekKey = Path.Combine(directory, "deepseek_api_key.txt");
        if (File.Exists(deepSeekKey)) CopyFile(deepSeekKey, workspace.PathFor("data", "CyviVel", "secure", "deepseek_api_key.txt"), replaceExisting);
        // Cloned so the release's own defaults are not changed by the fill-ins below.
        var defaults = (JsonObject)release.Defaults.DeepClone();
        // 补齐默认值中缺少的升级结构。
        defaults["branding"] ??= new JsonObject { ["uiLogo"] = "", ["logoboardLogo"] = "", ["courtScreenMedia"] = "" };
        defaults["fruitTuning"] ??= new JsonObject { ["byId"] = new JsonObject() };
        var migration = ConfigurationParameters.Migrate(defaults, current?.Content, legacy, replaceExisting);
        // With either flag set the conflicts are accepted and the merged content is saved;
        // otherwise the message lists each conflicting entry.
        if (migration.Conflicts.Count > 0 && !replaceExisting && !keepExistingConflicts)
            throw new InvalidOperationException("CyviVel 参数冲突，请核对后选择采用旧值：" + string.Join("、", migration.Conflicts));
        // 保留可审计的映射报告；不会把旧电脑的路径带入值本身。
        var report = workspace.PathFor("data", "CyviVel", "parameter-migration.json");
        Directory.CreateDirectory(Path.GetDirectoryName(report)!);
        File.WriteAllText(report, new JsonObject
        { ["applied"] = new JsonArray(migration.Applied.Select(path => JsonValue.Create(path)).ToArray()),
          ["unmapped"] = new JsonArray(migration.Unmapped.Select(path => JsonValue.Create(path)).ToArray()) }.ToJsonString());
        return store.Save("cyvivel", migration.Content, current?.Revision ?? 0, release.SchemaVersion, release.Schema);
    }

    /// <summary>
    /// Returns null when the source folder is missing or the chooser picks nothing; otherwise
    /// returns the workspace-relative path of the chosen file's copy.
    /// </summary>
    private static string? CopyMedia(TalrafenWorkspace workspace, string source, string target, string[] extensions, Func<string[], string?> choose)
    {
        if (!Directory.Exists(source)) return null;
        LegacyInstallDetector.CheckPath(source);
        // Extension matching ignores case, so ".PNG" qualifies, and sorting gives the chooser a
        // stable order; ToArray also makes EnumerateMedia's file limit throw before any copy.
        var files = EnumerateMedia(source).Where(path => extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)).Order(StringComparer.OrdinalIgnoreCase).ToArray();
        var selected = choose(files);
        string? selectedPath = null;
        foreach (var file in files)
        {
            // 哈希化路由只限制导入内容进入 Talrafen 资料区，媒体体积不另设隐藏上限。
            var relative = "data/CyviVel/" + target + "/" + MigrationTransaction.Hash(file)[..12] + "-" + Path.GetFileName(file);
            // replace is false, so an equal copy from an earlier run is skipped, while a differing
            // file at the same target throws.
            CopyFile(file, workspace.PathFor(relative), false);
            if (file == selected) selectedPath = relative;
        }
        return selectedPath;
    }

    /// <summary>
    /// Walks the tree breadth-first and lazily, yielding a directory's files before queuing its
    /// subdirectories; the 10,000 limit counts files across the whole tree.
    /// </summary>
    private static IEnumerable<string> EnumerateMedia(string root)
    {
        var pending = new Queue<string>();
        pending.Enqueue(root);
        var count = 0;
        while (pending.TryDequeue(out var directory))
        {
            LegacyInstallDetector.CheckPath(directory);
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                if (++count > 10_000) throw new IOException("媒体资料过多。");
                LegacyInstallDetector.CheckPath(file);
                yield return file;
            }
            foreach (var child in Directory.EnumerateDirectories(directory))
            {
                LegacyInstallDetector.CheckPath(child);
                pending.Enqueue(child);
            }
        }
    }

    /// <summary>
    /// Does nothing when externalPrograms is absent or not an object; otherwise each of the four
    /// switches is set to false, and is added if it was missing.
    /// </summary>
    internal static void DisableExternalPrograms(JsonObject legacy)
    {
        foreach (var item in new[] { "enableBallMachine", "autoStartBallMachine", "enableCamera", "autoStartCamera" })
            if (legacy["externalPrograms"] is JsonObject programs) programs[item] = false;
    }

    internal static void CopyFile(string source, string target, bool replace = false)
    {
        LegacyInstallDetector.CheckPath(source);
        LegacyInstallDetector.CheckPath(target);
        if (File.Exists(target))
        {
            // Equal hashes mean the content is already there, so this returns without copying even
            // when replace is set.
            if (MigrationTransaction.Hash(source) == MigrationTransaction.Hash(target)) return;
            if (!replace) throw new IOException("目标资料已有不同内容：" + Path.GetFileName(target));
        }
        MigrationTransaction.AtomicCopy(source, target);
    }

    internal static void CopyTree(string source, string target, bool replace = false)
    {
        if (!Directory.Exists(source)) return;
        LegacyInstallDetector.CheckPath(source);
        var count = 0;
        // Each recursive call keeps its own count, so the 10,000 limit applies per directory;
        // files ending in .lock or containing .pending. are not copied.
        foreach (var entry in Directory.EnumerateFileSystemEntries(source))
        {
            if (++count > 10_000) throw new IOException("资料目录条目过多。");
            LegacyInstallDetector.CheckPath(entry);
            if (Directory.Exists(entry)) CopyTree(entry, Path.Combine(target, Path.GetFileName(entry)), replace);
            else if (!Path.GetFileName(entry).EndsWith(".lock", StringComparison.OrdinalIgnoreCase) &&
                     !Path.GetFileName(entry).Contains(".pending."))
            {
                CopyFile(entry, Path.Combine(target, Path.GetFileName(entry)), replace);
            }
        }
    }

    /// <summary>
    /// Resolves to AppData\LocalLow under the current user's profile plus fixed publisher and
    /// product folder names; nothing here checks that it exists.
    /// </summary>
    public static string DefaultUserData =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "AppData", "LocalLow", "Talrafen Sport Management (Suzhou) Co. Ltd", "Talrafen Digital Tennis System");
}
