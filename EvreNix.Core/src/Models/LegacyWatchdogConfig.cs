namespace EvreNix.Core.Models;

/// <summary>
/// Represents the legacy watchdog configuration file schema.
/// </summary>
/// <param name="Apps">List of monitored applications.</param>
/// <param name="AutoStartWithWindows">Whether the watchdog should start with Windows.</param>
/// <param name="DelayedStartAfterBoot">Whether the watchdog should delay startup after boot.</param>
public sealed record LegacyWatchdogConfig(
    IReadOnlyList<LegacyWatchdogApp> Apps,
    bool AutoStartWithWindows,
    bool DelayedStartAfterBoot);
