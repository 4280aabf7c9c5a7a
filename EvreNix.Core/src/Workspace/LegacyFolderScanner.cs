/*
 * Scans a chosen folder for one application's old configuration and describes it as a
 * `LegacyInstallation` with a single configuration-only module. `Scan` first walks the folder
 * breadth-first under directory, file and depth limits. It then picks the JSON files whose name
 * and content fit the module id and requires that they sit in exactly one directory. From that
 * directory and the scanned file list it gathers related files through `Relevant`, extra
 * BallTracker files and Cyvivel user data, and it locates an executable. Warnings collected along
 * the way are returned with the result, and any rejection is an exception carrying a user-facing
 * message.
 */
using System.Text.Json.Nodes;

namespace EvreNix.Core.Workspace;

public static class LegacyFolderScanner
{
    /// <summary>
    /// Matched against the bare directory name, case-insensitively, at every depth, so any folder
    /// with one of these names is skipped wherever it appears.
    /// </summary>
    private static readonly HashSet<string> Excluded = new(StringComparer.OrdinalIgnoreCase)
    { ".git", "Library", "Temp", "obj", "bin", "backups", "staging", "packages", "Tools", "CameraCapture_2.1.0" };
    /// <summary>
    /// Used only in the Cyvivel branch of `Relevant`, and only for files under a Logoboard or
    /// CourtScreenMedia segment.
    /// </summary>
    private static readonly HashSet<string> Media = new(StringComparer.OrdinalIgnoreCase)
    { ".png", ".jpg", ".jpeg", ".gif", ".mp4", ".mov", ".webm", ".avi" };

    public static LegacyInstallation Scan(string directory, string moduleId)
    {
        TalrafenWorkspace.Module(moduleId);
        // Only the three application ids continue. In the config filter below, any id other than
        // "cyvivel" or "ballmachine" takes the BallTracker branch.
        if (moduleId == "evrenix") throw new ArgumentException("请选择三个应用之一。");
        // `TrimEndingDirectorySeparator` leaves a root such as "C:\" intact, so the comparison
        // with `GetPathRoot` two lines down catches a whole-drive selection.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        LegacyInstallDetector.CheckPath(root);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("旧配置目录不存在。");
        if (root == Path.GetPathRoot(root)) throw new InvalidDataException("请选择具体的旧配置资料夹，不要选择整个磁盘。");
        if (Directory.Exists(Path.Combine(root, "Assets")) && Directory.Exists(Path.Combine(root, "ProjectSettings")))
            throw new InvalidDataException("请选择旧 Player 或具体的配置资料夹，不能扫描整个 Unity 源工程。");
        var files = new List<string>(); var warnings = new List<string>();
        // Depth 0 is the chosen folder itself, so its direct subfolders are depth 1.
        var queue = new Queue<(string Path, int Depth)>(); queue.Enqueue((root, 0));
        var visited = 0;
        while (queue.TryDequeue(out var item))
        {
            // Counts dequeued directories, the root included, so the 2001st directory aborts the
            // whole scan.
            if (++visited > 2000) throw new InvalidDataException("目录过多，请选择更具体的旧配置资料夹。");
            LegacyInstallDetector.CheckPath(item.Path);
            foreach (var f in Directory.EnumerateFiles(item.Path))
            {
                // Checked before adding, so at most 20000 files are collected and the next one
                // throws.
                if (files.Count >= 20000) throw new InvalidDataException("文件过多，请选择更具体的旧配置资料夹。");
                LegacyInstallDetector.CheckPath(f); files.Add(f);
            }
            foreach (var d in Directory.EnumerateDirectories(item.Path))
            {
                if (Excluded.Contains(Path.GetFileName(d))) continue;
                // Links are reported and not followed, which keeps link loops out of the queue.
                if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) { warnings.Add("已跳过链接目录：" + Path.GetRelativePath(root, d)); continue; }
                // Directories at depth 6 are still read for files, but any kept subdirectory below
                // them aborts the scan. For example, a folder g in root/a/b/c/d/e/f throws.
                if (item.Depth >= 6) throw new InvalidDataException("目录层级超过 6 层，请选择更具体的旧配置资料夹。");
                queue.Enqueue((d, item.Depth + 1));
            }
        }
        // The name test runs first, so only candidate files are size-checked and parsed. The
        // result keeps distinct parent directories, not the files themselves.
        var configs = files.Where(path =>
            {
                if (!(Path.GetFileName(path).Equals("config.json", StringComparison.OrdinalIgnoreCase) ||
                      (moduleId == "balltracker" && Path.GetFileName(path).Equals("balltracker_config.json", StringComparison.OrdinalIgnoreCase)) ||
                      (moduleId == "ballmachine" && Path.GetFileName(path).Equals("tcp_config.json", StringComparison.OrdinalIgnoreCase))))
                    return false;
                if (new FileInfo(path).Length > 16 * 1024 * 1024) throw new InvalidDataException("配置 JSON 过大：" + path);
                JsonObject o = StrictJson.Object(File.ReadAllText(path));
                return moduleId switch
                {
                    "cyvivel" => o.ContainsKey("screen") || o.ContainsKey("OnlyDaylight") || o.ContainsKey("fruitTuning"),
                    "ballmachine" => Path.GetFileName(path).Equals("tcp_config.json", StringComparison.OrdinalIgnoreCase) ||
                                    o.ContainsKey("Port") ||
                                    o.ContainsKey("port"),
                    _ => Path.GetFileName(path).Equals("balltracker_config.json", StringComparison.OrdinalIgnoreCase) ||
                        (o["camera"] is JsonObject c && new[] { "height", "Z_shift", "pitch_deg", "resolution_x", "fps", "exposure_us" }.Any(c.ContainsKey))
                };
            })
            .Select(p => Path.GetDirectoryName(p)!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // If any candidate directory holds both balltracker_config.json and balltracker.db, the
        // others are dropped. For example, A with a config.json that has camera keys plus B with
        // the pair leaves only B.
        if (moduleId == "balltracker" && configs.Any(p =>
                File.Exists(Path.Combine(p, "balltracker_config.json")) &&
                File.Exists(Path.Combine(p, "balltracker.db")))) {
            configs = configs.Where(p =>
                File.Exists(Path.Combine(p, "balltracker_config.json")) &&
                File.Exists(Path.Combine(p, "balltracker.db"))).ToArray();
        }
        if (configs.Length == 0) throw new InvalidDataException("未找到该应用的有效旧配置。可直接选择配置所在目录或包含它的上级资料夹。");
        if (configs.Length > 1) throw new InvalidDataException("发现多份旧配置，请选择具体版本目录：" + string.Join("；", configs.Select(p => Path.GetRelativePath(root, p))));
        var config = configs[0];
        // `Within` limits matches to the chosen directory, while `Relevant` decides which file
        // names or media paths count.
        var selected = files.Where(p => TalrafenWorkspace.Within(p, config) && Relevant(moduleId, p, config)).ToList();
        if (moduleId == "balltracker")
        {
            var hasDatabase = File.Exists(Path.Combine(config, "balltracker.db"));
            var hasLicense = File.Exists(Path.Combine(config, "balltracker.lic"));
            // Both files are required, or neither; one without the other stops the import.
            if (hasDatabase != hasLicense) throw new InvalidDataException("BallTracker 数据库与许可不成对，已停止导入识别，请恢复完整备份。");
            if (hasDatabase && !File.Exists(Path.Combine(config, "balltracker_config.json")))
                throw new InvalidDataException("加密备份缺少 balltracker_config.json。");
            // These names are searched across the whole scanned tree, not just the config
            // directory. Zero copies add nothing, and two or more copies throw.
            foreach (var name in new[] { "link_mode.txt", "kalman_filter.json", "adaptive_kf.json" })
            {
                var candidates = files.Where(p => Path.GetFileName(p).Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (candidates.Length > 1) throw new InvalidDataException("发现多份 " + name + "，请缩小来源目录。");
                selected.AddRange(candidates);
            }
            if (!hasDatabase) warnings.Add("来源没有加密数据库/许可对，将使用旧明文参数执行应用专用初始化。");
        }
        if (moduleId == "ballmachine" && !File.Exists(Path.Combine(config, "modes.json")))
            warnings.Add("未找到 modes.json；此来源没有可导入的训练模式。");
        string? user = null;
        if (moduleId == "cyvivel")
        {
            // Names here are matched with `is`, which is case-sensitive, unlike the
            // case-insensitive name checks elsewhere in this file.
            var users = files.Where(p => Path.GetFileName(p) is "machine_identity.json" or "activation.dat")
                .Select(p => Path.GetDirectoryName(p)!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (users.Length > 1) throw new InvalidDataException("发现多个机器身份或授权资料目录，请选择具体备份目录。");
            user = users.SingleOrDefault();
            if (user != null) selected.AddRange(files.Where(p => TalrafenWorkspace.Within(p, user) &&
                (Path.GetFileName(p) is "machine_identity.json" or "preferences.json" or "activation.dat" ||
                 TalrafenWorkspace.Within(p, Path.Combine(user, "pending_training_uploads")))));
        }
        // May be "" when no matching executable is found; `Scan` does not treat that as an error.
        var executable = moduleId switch
        {
            "balltracker" => FindExecutable(files, "BallTracker.exe"),
            "ballmachine" => FindExecutable(files, "BallMachine.WinForms.exe"),
            _ => InferUnityExecutable(config)
        };
        var module = new LegacyModuleSource(moduleId, executable, config)
        {
            ConfigurationOnly = true,
            DiscoveredFiles = selected.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray(),
            UserDataDirectory = user
        };
        return new LegacyInstallation(root, null, [module], warnings);
    }

    /// <summary>
    /// For BallTracker and BallMachine only the file name matters. Cyvivel files must match the
    /// relative path exactly, so "x/config.json" fails while "Logoboard/a.png" passes through the
    /// media rule.
    /// </summary>
    private static bool Relevant(string id, string path, string config)
    {
        var name = Path.GetFileName(path);
        if (id == "balltracker") return new[] { "config.json", "balltracker_config.json", "balltracker.db", "balltracker.lic" }.Contains(name, StringComparer.OrdinalIgnoreCase);
        if (id == "ballmachine") return new[] { "config.json", "tcp_config.json", "modes.json" }.Contains(name, StringComparer.OrdinalIgnoreCase);
        var relative = Path.GetRelativePath(config, path);
        if (new[] { "config.json", "fruit_pack_config.json", "brick_breaker_colors.json",
                    "deepseek_api_key.txt",
                    "Logo.jpg", "Logo.png" }.Contains(relative, StringComparer.OrdinalIgnoreCase))
            return true;
        return Media.Contains(Path.GetExtension(path)) &&
               relative.Split(Path.DirectorySeparatorChar)
                   .Any(part => part.Equals("Logoboard", StringComparison.OrdinalIgnoreCase) ||
                               part.Equals("CourtScreenMedia", StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Files were collected in breadth-first order, so the copy in the shallowest directory wins.
    /// Returns "" when there is no match.
    /// </summary>
    private static string FindExecutable(List<string> files, string name)
        => files.FirstOrDefault(p => Path.GetFileName(p).Equals(name, StringComparison.OrdinalIgnoreCase)) ?? "";
    /// <summary>
    /// Expects the Unity player layout "&lt;Name&gt;_Data" next to "&lt;Name&gt;.exe". For example,
    /// config D:\G\Game_Data\Cfg gives data Game_Data and candidate D:\G\Game.exe.
    /// </summary>
    private static string InferUnityExecutable(string config)
    {
        var data = Directory.GetParent(config);
        if (data == null || !data.Name.EndsWith("_Data", StringComparison.OrdinalIgnoreCase)) return "";
        var parent = data.Parent!.FullName;
        // `[..^5]` removes the five characters of "_Data".
        var candidate = Path.Combine(parent, data.Name[..^5] + ".exe");
        return File.Exists(candidate) ? candidate : "";
    }
}

public sealed record LegacyModuleSource(string ModuleId, string Executable, string ConfigurationDirectory)
{
    public bool ConfigurationOnly { get; init; }
    public IReadOnlyList<string> DiscoveredFiles { get; init; }
    public string? UserDataDirectory { get; init; }
    /// <summary>
    /// `Scan` never sets this, so it stays null in scanned results.
    /// </summary>
    public string? ConfirmedVariant { get; init; }
}
/// <summary>
/// `Scan` always passes null for `ManagerConfiguration` and exactly one module.
/// </summary>
public sealed record LegacyInstallation(string Directory, string? ManagerConfiguration,
    IReadOnlyList<LegacyModuleSource> Modules, IReadOnlyList<string> Warnings);
