namespace EvreNix.Core.Models;

/// <summary>
/// Represents a legacy watchdog application configuration entry.
/// </summary>
/// <param name="AppId">Identifier for the application.</param>
/// <param name="FriendlyName">Human readable application name.</param>
/// <param name="ExePath">Absolute path to the executable.</param>
public sealed record LegacyWatchdogApp(string AppId, string FriendlyName, string ExePath);
