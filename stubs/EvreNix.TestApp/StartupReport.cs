// Stand-in for a training module's startup report: when the manager launches the module managed
// (`--config-mode managed` with `--talrafen-launch-id`), writes data/<Module>/startup/<launchId>.json
// for ManagedStartupVerifier; does nothing otherwise.
using System.Text.Json.Nodes;

internal static class StartupReport
{
    public static void Write(string[] args)
    {
        var launchId = OtaCommands.Value(args, "--talrafen-launch-id");
        var root = OtaCommands.Value(args, "--talrafen-root") ?? Environment.GetEnvironmentVariable("TALRAFEN_AI_ROOT");
        var moduleId = OtaCommands.Value(args, "--module-id");
        var folder = OtaCommands.Folder(moduleId);
        if (launchId is null || root is null || folder is null || OtaCommands.Value(args, "--config-mode") != "managed") return;
        var config = OtaCommands.ConfigPath(root, folder);
        var meta = Path.Combine(Path.GetDirectoryName(config)!, Path.GetFileNameWithoutExtension(config) + ".meta.json");
        var report = new JsonObject
        {
            // The module loaded its central configuration only if the file is there.
            ["ok"] = File.Exists(config),
            ["launchId"] = launchId,
            ["moduleId"] = folder.ToLowerInvariant(),
            ["version"] = OtaCommands.Value(args, "--talrafen-version"),
            ["rootId"] = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "talrafen-root.json")))!["rootId"]!.ToString(),
            ["revision"] = File.Exists(meta) ? JsonNode.Parse(File.ReadAllText(meta))!["revision"]!.GetValue<long>() : 0,
            ["processId"] = Environment.ProcessId,
            ["configPath"] = config
        };
        var path = Path.Combine(root, "data", folder, "startup", launchId + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written to a temporary file first, so the manager never reads half a report.
        File.WriteAllText(path + ".tmp", report.ToJsonString());
        File.Move(path + ".tmp", path, true);
    }
}
