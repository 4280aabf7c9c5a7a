using System.Text.Json.Nodes;
using EvreNix.Core.Workspace;

namespace EvreNix.Windows;

/// <summary>
/// Reads a legacy module's plain parameters as the source of ConfigurationParameters.Migrate. Only
/// reads the old files, never writes them.
/// </summary>
public static class LegacyParameterMigration
{
    public static JsonObject Read(LegacyModuleSource module)
    {
        // The first file that holds a key wins; a full BallTracker installation keeps
        // balltracker_config.json under "Talrafen Ai/config" beside the program.
        string[] names = module.ModuleId switch
        {
            "balltracker" => ["balltracker_config.json", Path.Combine("Talrafen Ai", "config", "balltracker_config.json"), "config.json"],
            "ballmachine" => ["config.json", "tcp_config.json"],
            _ => ["config.json"]
        };
        var result = new JsonObject();
        foreach (var name in names)
        {
            // A folder scan lists the files it chose; an installation is read from its folder.
            var path = module.DiscoveredFiles is null
                ? Path.Combine(module.ConfigurationDirectory, name)
                : module.DiscoveredFiles.FirstOrDefault(f => Path.GetFileName(f).Equals(Path.GetFileName(name), StringComparison.OrdinalIgnoreCase));
            if (path is null || !File.Exists(path)) continue;
            LegacyInstallDetector.CheckPath(path);
            var legacy = StrictJson.Object(File.ReadAllText(path));
            // Port is the one known alias, normalised as the configuration store does it; other
            // spellings are left for the migration report.
            ConfigurationStore.NormalizeKnownNames(module.ModuleId, legacy);
            if (module.ModuleId == "cyvivel") CyviVelConfiguration.DisableExternalPrograms(legacy);
            foreach (var pair in legacy)
                if (!result.ContainsKey(pair.Key)) result[pair.Key] = pair.Value?.DeepClone();
        }
        return result;
    }
}
