/*
 * Prepares a workspace for the manager. It initializes the workspace, ensures the manager
 * configuration exists with defaults that point each legacy app at its active release, and writes
 * a one-time installation marker. FindRoot locates the workspace root from an executable's
 * directory.
 */
namespace EvreNix.Core.Workspace;

using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class InstallationBootstrap
{
    public static void EnsureManager(TalrafenWorkspace workspace)
    {
        workspace.Initialize();
        // The schema requires Apps to be an array; Projector is optional but must be an object.
        new ConfigurationStore(workspace).Ensure("evrenix", ManagerDefaults(workspace), StrictJson.Object(
            """{"type":"object","required":["Apps"],"properties":{"Apps":{"type":"array"},"Projector":{"type":"object"}}}"""), 1);
        var marker = workspace.PathFor("data", "EvreNix", "installation.initialized.json");
        // An existing marker is left untouched, so later runs keep the first one.
        if (!File.Exists(marker)) TalrafenWorkspace.AtomicWrite(marker, """{"contractVersion":1}""", false);
    }

    public static JsonObject ManagerDefaults(TalrafenWorkspace workspace)
    {
        var defaults = ConfigurationStore.ManagerDefaults();
        var apps = (JsonArray)defaults["Apps"]!;
        foreach (var module in TalrafenWorkspace.Modules.Where(m => m.LegacyId != null))
            if (ManagedRelease.Active(workspace, module.Id) is { } release)
                apps.OfType<JsonObject>().Single(a => a["AppId"]?.ToString() == module.LegacyId)["ExePath"] = release.EntryPoint;
        return defaults;
    }

    public static string? FindRoot(string executableDirectory)
    {
        // The search walks up from the executable directory to the filesystem root and returns the
        // nearest directory that holds talrafen-root.json, or null.
        for (var current = new DirectoryInfo(executableDirectory); current != null; current = current.Parent)
            if (File.Exists(Path.Combine(current.FullName, "talrafen-root.json"))) return current.FullName;
        return null;
    }
}
