/*
 * Finds programs left by an older manager in a chosen install folder and returns them as module
 * sources with notices for the user. Scan first reads a single watchdog_config.json, either at the
 * root or under EvreNix, and maps each registered AppId to a workspace module. Only when that
 * yields nothing does it probe the root and its direct subfolders for Unity players and two known
 * executables. Roots, manager files and every hit pass through CheckPath, which refuses a link on
 * the path or on any existing ancestor.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace EvreNix.Core.Workspace;

/// <summary>Conservatively identifies legacy managers and detached module installations.</summary>
public static class LegacyInstallDetector
{
    public static LegacyInstallation Scan(string directory)
    {
        string full = Path.GetFullPath(directory);
        CheckPath(full);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException(full);
        if (Directory.Exists(Path.Combine(full, "Assets")) && Directory.Exists(Path.Combine(full, "ProjectSettings")))
            throw new InvalidDataException("请选择构建后的程序安装目录（EXE 所在目录），不能选择 Unity 源工程。");
        List<LegacyModuleSource> found = new();
        List<string> notices = new();
        string[] managers = new[] { Path.Combine(full, "watchdog_config.json"), Path.Combine(full, "EvreNix", "watchdog_config.json") }
            .Where(File.Exists).ToArray();
        // Two manager configurations, one at the root and one under EvreNix, cannot be told
        // apart, so the scan stops rather than picking one.
        if (managers.Length > 1) throw new InvalidDataException("发现多份旧管理器配置，请选择实际使用的管理器目录。");
        string? manager = managers.SingleOrDefault();
        if (manager != null)
        {
            CheckPath(manager);
            // ReadManager accepts either an object holding Apps or a bare array; a missing or
            // non-array Apps counts as empty.
            JsonArray apps = ReadManager(manager)["Apps"] as JsonArray ?? new JsonArray();
            foreach (JsonObject row in apps.OfType<JsonObject>())
            {
                string? id = row["AppId"]?.ToString(), exe = row["ExePath"]?.ToString();
                // Rows without an ExePath, or whose AppId matches no module's LegacyId, are
                // skipped rather than reported.
                if (string.IsNullOrWhiteSpace(exe) || !TalrafenWorkspace.Modules.Any(m => m.LegacyId == id)) continue;
                // A relative ExePath is resolved against the manager file's own folder, so
                // bin\App.exe listed in EvreNix\watchdog_config.json becomes EvreNix\bin\App.exe.
                exe = Path.GetFullPath(Path.IsPathRooted(exe!) ? exe! : Path.Combine(Path.GetDirectoryName(manager)!, exe!));
                if (!File.Exists(exe)) throw new FileNotFoundException($"旧管理器登记的 {id} 路径失效，请重新定位该模块。", exe);
                found.Add(Identify(exe, TalrafenWorkspace.Module(id!).Id));
            }
        }
        if (found.Count == 0)
        {
            List<string> roots = new() { full };
            // The root plus at most 65 non-excluded subfolders are collected, so a count of 66
            // means more than 64 existed: 70 subfolders give 66 roots and fail, 64 give 65 and
            // pass.
            roots.AddRange(Directory.GetDirectories(full).Where(p => !Excluded(Path.GetFileName(p))).Take(65));
            if (roots.Count > 65) throw new InvalidDataException("子目录过多，请选择更具体的程序目录。");
            foreach (string root in roots)
            {
                CheckPath(root);
                foreach (string dataDir in Directory.GetDirectories(root, "*_Data"))
                {
                    // Cuts the five-character _Data suffix to find the matching player, so
                    // Game_Data pairs with Game.exe in the same root.
                    string player = Path.Combine(root, Path.GetFileName(dataDir)[..^5] + ".exe");
                    if (File.Exists(player) && File.Exists(Path.Combine(dataDir, "StreamingAssets", "config.json")))
                        found.Add(Identify(player, "cyvivel"));
                }
                foreach ((string executable, string id) in new[] { ("BallTracker.exe", "balltracker"), ("BallMachine.WinForms.exe", "ballmachine") })
                {
                    string path = Path.Combine(root, executable);
                    if (File.Exists(path)) found.Add(Identify(path, id));
                }
            }
        }
        // When a manager exists, an empty result is returned instead of failing.
        if (found.Count == 0 && manager == null)
            throw new InvalidDataException("未识别到支持的旧程序，请选择 EXE 与配置所在的安装目录。");
        // Two hits for one module, such as two Unity players in different subfolders both taken as
        // cyvivel, are ambiguous and stop the scan.
        if (found.GroupBy(m => m.ModuleId).Any(g => g.Count() > 1))
            throw new InvalidDataException("同一模块存在多个安装来源，请选择具体版本目录。");
        if (found.Any(m => m.ModuleId == "cyvivel"))
            notices.Add("CyviVel 用户目录资料按当前 Windows 用户识别；跨用户备份请另选资料目录。型号以 WM 的产品选择为准。");
        return new LegacyInstallation(full, manager, found, notices);
    }

    public static JsonObject ReadManager(string path)
    {
        string text = File.ReadAllText(path);
        // Content that starts with [ is wrapped as {"Apps": ...}, so both layouts parse into the
        // same shape.
        return text.TrimStart().StartsWith('[') ? StrictJson.Object("{\"Apps\":" + text + "}") : StrictJson.Object(text);
    }

    private static LegacyModuleSource Identify(string executable, string id)
    {
        CheckPath(executable);
        string directory = Path.GetDirectoryName(executable)!;
        if (id == "cyvivel")
        {
            // For cyvivel the source directory becomes <exe name>_Data/StreamingAssets, where
            // config.json must exist; other modules keep the executable's folder.
            directory = Path.Combine(directory, Path.GetFileNameWithoutExtension(executable) + "_Data", "StreamingAssets");
            CheckPath(directory);
            if (!File.Exists(Path.Combine(directory, "config.json")))
                throw new InvalidDataException("Unity 安装缺少匹配的 *_Data/StreamingAssets/config.json。");
        }
        return new LegacyModuleSource(id, executable, directory);
    }

    private static bool Excluded(string? name) => new[] { "backups", "staging", "packages", "releases", "Library", "Temp", "obj", "bin", ".git" }
        .Contains(name, StringComparer.OrdinalIgnoreCase);

    public static void CheckPath(string path)
    {
        string full = Path.GetFullPath(path);
        // The target itself is tested only if it exists; a missing path passes this step.
        if ((File.Exists(full) || Directory.Exists(full)) && File.GetAttributes(full).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("迁移路径不能是链接。");
        // Walks from the parent up to the volume root, testing each existing ancestor for a
        // reparse point.
        for (DirectoryInfo? d = Path.GetDirectoryName(full) is { } parent ? new(parent) : null; d != null; d = d.Parent)
            if (d.Exists && d.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("迁移路径不能经过目录联接。");
    }
}
