namespace EvreNix.Core.Models;

/// <summary>
/// Stores settings used by the manager UI/configuration window.
/// </summary>
/// <param name="StartWithWindows">Whether the manager should start with Windows.</param>
/// <param name="BootDelay">Whether startup should be delayed after boot.</param>
/// <param name="Projector">Projector related configuration values.</param>
public sealed record ManagerSettings(bool StartWithWindows, bool BootDelay, ProjectorSettings Projector);
