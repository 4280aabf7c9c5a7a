using System.Globalization;

namespace BallCalibrator.Core;

/// <summary>一次击球：追踪器的触发、当时运行的几何，以及用户点出的实际撞击点（配置像素，y 向上）。</summary>
public sealed class CalibrationShot(int index, TriggerMessage trigger, TrackerGeometry runningGeometry, DateTime receivedUtc)
{
    public int Index { get; } = index;
    public TriggerMessage Trigger { get; } = trigger;
    /// <summary>追踪器判定这一球时使用的几何。</summary>
    public TrackerGeometry RunningGeometry { get; } = runningGeometry;
    public DateTime ReceivedUtc { get; } = receivedUtc;
    public (double x, double y)? Observed { get; internal set; }

    public (int px, int py) TrackerPixel => (Trigger.PixelU, Trigger.PixelV);

    /// <summary>换成几何 g 时追踪器会画出的像素；球不朝向屏幕时为 null。</summary>
    public (double px, double py)? Predict(TrackerGeometry g)
        => Reprojection.Pixel(RunningGeometry, g, Trigger.Position, Trigger.Direction * Trigger.Speed);

    /// <summary>判定像素与按运行几何复算的像素之差；大了说明追踪器用的不是这套参数。</summary>
    public double ConsistencyErrorPx
    {
        get
        {
            var (u, v) = ScreenMapping.FieldToTrackerPixel(RunningGeometry, Trigger.Position.X, Trigger.Position.Y);
            return System.Math.Sqrt((double)(u - Trigger.PixelU) * (u - Trigger.PixelU) + (double)(v - Trigger.PixelV) * (v - Trigger.PixelV));
        }
    }

    public string Describe() => string.Create(CultureInfo.InvariantCulture,
        $"#{Index}  {ReceivedUtc.ToLocalTime():HH:mm:ss}  ({Trigger.PixelU}, {Trigger.PixelV})  {Trigger.Speed:0.0} m/s");
}
