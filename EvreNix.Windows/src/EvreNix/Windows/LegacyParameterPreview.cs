using System.Text;
using System.Text.Json.Nodes;
using EvreNix.Core.Workspace;

namespace EvreNix.Windows;

/// <summary>
/// The text shown before a legacy import: a dry run of the parameter migrations Import applies,
/// per source the fields taken over, the conflicts with values already on site and the fields the
/// new version does not know. Nothing is written.
/// </summary>
public static class LegacyParameterPreview
{
    public static string Build(TalrafenWorkspace workspace, LegacyInstallation installation, IReadOnlyDictionary<string, ManagedRelease> releases)
    {
        var text = new StringBuilder();
        var store = new ConfigurationStore(workspace);
        foreach (var module in installation.Modules)
        {
            // Import starts a module whose factory configuration is unchanged from empty.
            var current = FactoryConfigurationOrigin.IsUnchanged(workspace, module.ModuleId) ? null : store.Read(module.ModuleId)?.Content;
            var source = LegacyParameterMigration.Read(module);
            Append(text, TalrafenWorkspace.Module(module.ModuleId).DirectoryName + " · " + module.ConfigurationDirectory,
                ConfigurationParameters.Migrate(releases[module.ModuleId].Defaults, current, source, false), current, source);
        }
        if (installation.ManagerConfiguration is not null)
        {
            var manager = store.Read("evrenix");
            // As in Import, legacy values win while the manager configuration has no real edits.
            Append(text, "EvreNix · " + installation.ManagerConfiguration,
                LegacyManagerParameters.Plan(manager?.Content!, installation.ManagerConfiguration, manager?.Revision is not > 1),
                manager?.Content, LegacyInstallDetector.ReadManager(installation.ManagerConfiguration));
        }
        return text.ToString().TrimEnd();
    }

    private static void Append(StringBuilder text, string title, ParameterMigration migration, JsonObject? current, JsonObject source)
    {
        text.Append(title).Append('\n');
        foreach (var path in migration.Applied) text.Append(path).Append(" = ").Append(At(migration.Content, path)?.ToJsonString() ?? "null").Append('\n');
        foreach (var path in migration.Conflicts)
            text.Append("冲突 ").Append(path).Append("：现场 ").Append(At(current, path)?.ToJsonString() ?? "null").Append(" / 来源 ").Append(At(source, path)?.ToJsonString() ?? "null").Append('\n');
        foreach (var path in migration.Unmapped) text.Append("不迁移 ").Append(path).Append('\n');
        text.Append('\n');
    }

    private static JsonNode? At(JsonNode? node, string path)
    {
        foreach (var key in path.Split('/', StringSplitOptions.RemoveEmptyEntries)) node = (node as JsonObject)?[key];
        return node;
    }
}
