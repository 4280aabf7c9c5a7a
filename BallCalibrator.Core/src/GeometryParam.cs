/*
 * Lists twelve geometry parameter identifiers as enum values, numbered from zero in declaration
 * order.
 */
namespace BallCalibrator.Core;

/// <summary>
/// 几何参数的枚举。
/// </summary>
public enum GeometryParam
{
    Pitch, Roll, Yaw, CameraHeight, ZShift,
    XScreen, YScreen, ZScreen, Width, Height, XOffset, YOffset
}
