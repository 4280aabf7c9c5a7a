namespace WatchdogSystem;

/// <summary>
/// Display state as Windows reports it in GUID_SESSION_DISPLAY_STATUS (0 off, 1 on, 2 dimmed).
/// </summary>
internal enum DisplayPowerState
{
    Unknown = -1,
    DisplayOff = 0,
    DisplayOn = 1,
    DisplayDimmed = 2
}
