namespace EvreNix.Core.Workspace;

/// <summary>
/// The three ways to recover a module configuration; the dialog's names are the same actions.
/// </summary>
public enum ConfigurationRecovery
{
    KeepCurrent,
    RestoreBackup,
    Defaults,
    AdoptCurrentAndSyncMetadata = KeepCurrent,
    RestoreLatestBackup = RestoreBackup,
    RebuildDefaults = Defaults
}
