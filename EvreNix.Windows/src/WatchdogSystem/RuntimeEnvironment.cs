namespace WatchdogSystem;

/// <summary>
/// Process-wide settings of the WatchdogSystem pieces; whoever opens a configuration dialog sets
/// <see cref="Current"/> first, since the backup folder is read once.
/// </summary>
public sealed class RuntimeEnvironment(string backupDirectory)
{
    public static RuntimeEnvironment Current { get; set; } = null!;

    public string BackupDirectory { get; } = backupDirectory;
}
