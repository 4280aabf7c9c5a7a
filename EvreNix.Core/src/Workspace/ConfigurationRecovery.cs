namespace EvreNix.Core.Workspace;

/// <summary>
/// The three ways to recover a module configuration.
/// </summary>
public enum ConfigurationRecovery
{
    KeepCurrent,
    RestoreBackup,
    Defaults
}
