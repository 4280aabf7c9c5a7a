using EvreNix.Core.Workspace;

namespace EvreNix.Windows;

/// <summary>
/// The BallTracker branch of the configuration adapters. A "balltracker-secure-v1" release keeps
/// its parameters beside an encrypted store only the tracker can read, so the release itself
/// prepares and checks them, as BallMachine does. Any other release that reaches Prepare or Check
/// gets its central configuration merged from, or checked against, the release contract.
/// </summary>
public static class BallTrackerConfiguration
{
    public static bool Applies(ManagedRelease release) =>
        release.ModuleId == "balltracker" && release.ConfigurationAdapter == "balltracker-secure-v1";

    public static ConfigSnapshot Prepare(TalrafenWorkspace workspace, ManagedRelease release, string? previousExecutable) =>
        Applies(release)
            ? ModuleConfigurationAdapters.PrepareReported(workspace, release, previousExecutable)
            : new ConfigurationStore(workspace).Merge(release.ModuleId, release.Defaults, release.Schema, release.SchemaVersion);

    public static void Check(TalrafenWorkspace workspace, ManagedRelease release)
    {
        if (Applies(release)) ModuleConfigurationAdapters.Invoke(workspace, release, "--ota-check", null);
        else release.CheckConfiguration(workspace);
    }
}
