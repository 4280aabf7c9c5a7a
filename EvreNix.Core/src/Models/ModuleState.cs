namespace EvreNix.Core.Models;

/// <summary>
/// Represents the runtime state for a module managed by the service.
/// </summary>
/// <param name="Id">Stable identifier for the module.</param>
/// <param name="Name">Friendly name of the module.</param>
/// <param name="Status">Current status string (Running/Stopped/Unknown, etc.).</param>
/// <param name="Version">Version string reported by the module.</param>
/// <param name="Pid">Process identifier if running.</param>
/// <param name="Memory">Resident memory usage as a formatted string.</param>
/// <param name="LastHeartbeat">Timestamp of the last heartbeat.</param>
/// <param name="ExecutablePath">Path to the executable, if known.</param>
public sealed record ModuleState(
    string Id,
    string Name,
    string Status,
    string Version,
    int? Pid,
    string Memory,
    string LastHeartbeat,
    string ExecutablePath)
{
    /// <summary>
    /// Whether the module can be controlled via the process manager.
    /// </summary>
    public bool CanControlProcess { get; init; }
}
