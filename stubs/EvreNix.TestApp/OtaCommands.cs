// Stand-in for the module side of the manager's configuration commands (BallTracker, BallMachine):
// answers `--ota-prepare`, `--ota-check` (ModuleConfigurationAdapters, BallTrackerConfiguration) and
// `--ota-recover-modes` (ModeConfigurationRecovery) from the release's module.manifest.json beside
// this program and the Talrafen Ai root it is given. Not the modules' own migration logic.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

internal static class OtaCommands
{
    public static int Run(string[] args)
    {
        var root = Value(args, "--talrafen-root") ?? Environment.GetEnvironmentVariable("TALRAFEN_AI_ROOT");
        var folder = Folder(Value(args, "--module-id"));
        if (root is null || folder is null) return Fail("missing --talrafen-root or --module-id");
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "module.manifest.json")))!;
        var version = manifest["version"]!.GetValue<string>();
        var config = ConfigPath(root, folder);
        if (args.Contains("--ota-prepare"))
        {
            // The current central values, else the release defaults; a migration source adds the
            // legacy config.json values beside it for keys the module knows.
            var plain = JsonNode.Parse(File.ReadAllText(File.Exists(config) ? config
                : Path.Combine(AppContext.BaseDirectory, manifest["configuration"]!["defaultsPath"]!.GetValue<string>())))!.AsObject();
            var legacy = Value(args, "--migration-source") is { } source ? Path.Combine(Path.GetDirectoryName(source)!, "config.json") : null;
            if (legacy is not null && File.Exists(legacy))
                foreach (var pair in JsonNode.Parse(File.ReadAllText(legacy))!.AsObject().ToArray())
                    if (plain.ContainsKey(pair.Key)) plain[pair.Key] = pair.Value?.DeepClone();
            Console.Write(new JsonObject { ["ok"] = true, ["version"] = version, ["plain"] = plain }.ToJsonString());
            return 0;
        }
        if (args.Contains("--ota-check"))
        {
            if (!File.Exists(config)) return Fail("configuration missing: " + config);
            JsonNode.Parse(File.ReadAllText(config));
            Console.Write(new JsonObject { ["ok"] = true, ["version"] = version }.ToJsonString());
            return 0;
        }
        if (args.Contains("--ota-recover-modes"))
        {
            var text = File.ReadAllText(Value(args, "--migration-source") ?? "");
            if (JsonNode.Parse(text)?["Modes"] is not JsonArray) return Fail("modes source has no Modes array");
            var modes = Path.Combine(root, "config", "BallMachine", "modes.json");
            var meta = Path.Combine(root, "config", "BallMachine", "modes.meta.json");
            var revision = File.Exists(meta) ? JsonNode.Parse(File.ReadAllText(meta))!["revision"]!.GetValue<long>() : 0;
            File.WriteAllText(modes, text);
            File.WriteAllText(meta, new JsonObject { ["moduleId"] = "ballmachine", ["schemaVersion"] = 1, ["revision"] = revision + 1,
                ["sha256"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))) }.ToJsonString());
            return 0;
        }
        return Fail("unknown command");
    }

    private static int Fail(string message) { Console.Error.WriteLine(message); return 1; }

    internal static string? Value(string[] args, string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

    internal static string? Folder(string? moduleId) => moduleId switch
    {
        "balltracker" or "App_1" => "BallTracker",
        "ballmachine" or "App_2" => "BallMachine",
        "cyvivel" or "App_3" => "CyviVel",
        _ => null
    };

    /// <summary>The central config file: config.json unless configuration.location.json names another.</summary>
    internal static string ConfigPath(string root, string folder)
    {
        var location = Path.Combine(root, "config", folder, "configuration.location.json");
        var name = File.Exists(location) ? JsonNode.Parse(File.ReadAllText(location))?["fileName"]?.GetValue<string>() ?? "config.json" : "config.json";
        return Path.GetFullPath(Path.Combine(root, "config", folder, name));
    }
}
