namespace EvreNix.Core.Models;

/// <summary>
/// Represents projector related settings.
/// </summary>
/// <param name="Enabled">Whether projector functionality is enabled.</param>
/// <param name="PortName">Serial port name used by the projector.</param>
/// <param name="BaudRate">Baud rate for serial communication.</param>
/// <param name="StopBits">Number of stop bits for serial communication.</param>
public sealed record ProjectorSettings(bool Enabled, string PortName, int BaudRate, int StopBits);
