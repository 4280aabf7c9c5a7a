/*
 * Re-expresses a shot's table-frame hit point and velocity under a new geometry by passing through
 * the old geometry's camera frame. The ball is then flown ballistically to the new screen plane
 * and converted to pixels. Transform undoes the old pose and applies the new one, HitOnScreen
 * solves for the flight time to ZScreen and adds gravity drop, and Pixel maps that point with the
 * target geometry.
 */
namespace BallCalibrator.Core;

/// <summary>
/// 把一次击球的位置和速度从一套几何转到另一套几何，并求出它在屏幕上的落点。
/// </summary>
public static class Reprojection
{
    public const double Gravity = 9.81;

    public static (Vec3 position, Vec3 velocity) Transform(
        TrackerGeometry from, TrackerGeometry to, Vec3 hit, Vec3 velocity)
    {
        // Only pose fields matter here; screen fields affect only HitOnScreen and the pixel
        // mapping.
        if (SamePose(from, to)) return (hit, velocity);
        var a = new FieldTransform(from);
        var b = new FieldTransform(to);
        var position = b.CameraToField(a.FieldToCamera(hit));
        var velocity2 = b.RotateToField(a.RotateToCamera(velocity));
        return (position, velocity2);
    }

    /// <summary>
    /// 重投影后的落点：球沿转换后的速度运动到 z = ZScreen 平面，计入重力下落；
    /// 球不朝向屏幕时返回 null。
    /// </summary>
    public static Vec3? HitOnScreen(TrackerGeometry from, TrackerGeometry to, Vec3 hit, Vec3 velocity)
    {
        var (position, vel) = Transform(from, to, hit, velocity);
        // Returns null when the velocity is near zero toward the screen or points away from it,
        // avoiding division by a tiny vel.Z.
        if (vel.Z <= 1e-6) return null;
        // With Z at 1, ZScreen at 5 and vel.Z at 20, t = 0.2 s and the drop is 0.5·9.81·0.04 ≈
        // 0.196.
        double t = (to.ZScreen - position.Z) / vel.Z;
        return new Vec3(
            position.X + vel.X * t,
            position.Y + vel.Y * t - 0.5 * Gravity * t * t,
            to.ZScreen);
    }

    /// <summary>重投影后的屏幕像素；球不朝向屏幕时返回 null。</summary>
    public static (double px, double py)? Pixel(TrackerGeometry from, TrackerGeometry to, Vec3 hit, Vec3 velocity)
    {
        if (HitOnScreen(from, to, hit, velocity) is not { } p) return null;
        return ScreenMapping.FieldToPixel(to, p.X, p.Y);
    }

    private static bool SamePose(TrackerGeometry a, TrackerGeometry b)
        => a.PitchDeg == b.PitchDeg && a.RollDeg == b.RollDeg && a.YawDeg == b.YawDeg
            && a.CameraHeight == b.CameraHeight && a.ZShift == b.ZShift;
}
