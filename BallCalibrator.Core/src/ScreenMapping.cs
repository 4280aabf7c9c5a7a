/*
 * Maps linearly between screen-plane coordinates and the tracker's pixel buffer for one geometry.
 * The module also provides the exact inverse, a rounded and clamped variant, and an inclusive
 * bounds check.
 */
namespace BallCalibrator.Core;

/// <summary>
/// 台面坐标 ⇄ 屏幕缓存坐标。屏幕左上角是 (X − Width/2, Y)，
/// 按宽高缩放到像素后叠加偏移量。
/// </summary>
public static class ScreenMapping
{
    public static (double px, double py) FieldToPixel(TrackerGeometry g, double x, double y)
    {
        // With XScreen 0, Width 4, WidthPx 1920 and no offset, x = −2 maps to 0 px and x = 0 to
        // 960 px.
        double px = (x - (g.XScreen - g.Width / 2)) / g.Width * g.WidthPx + g.XOffset;
        double py = (y - g.YScreen) / g.Height * g.HeightPx + g.YOffset;
        return (px, py);
    }

    /// <summary>追踪器画到像素里的坐标：四舍五入取整并裁到缓存范围内。</summary>
    public static (int px, int py) FieldToTrackerPixel(TrackerGeometry g, double x, double y)
    {
        var (px, py) = FieldToPixel(g, x, y);
        // Clamped to [0, WidthPx] and [0, HeightPx] inclusive, so the result can equal the buffer
        // size.
        return (
            System.Math.Clamp((int)System.Math.Round(px, System.MidpointRounding.AwayFromZero), 0, g.WidthPx),
            System.Math.Clamp((int)System.Math.Round(py, System.MidpointRounding.AwayFromZero), 0, g.HeightPx));
    }

    /// <summary>像素坐标反投影回屏幕平面（球心在屏幕上的位置）。</summary>
    public static (double x, double y) PixelToField(TrackerGeometry g, double px, double py)
    {
        // Exact inverse of FieldToPixel, with no rounding or clamping.
        double x = (px - g.XOffset) / g.WidthPx * g.Width + g.XScreen - g.Width / 2;
        double y = (py - g.YOffset) / g.HeightPx * g.Height + g.YScreen;
        return (x, y);
    }

    /// <summary>台面上的点是否落在屏幕范围内。</summary>
    public static bool WithinScreen(TrackerGeometry g, double x, double y)
        => x >= g.XScreen - g.Width / 2 && x <= g.XScreen + g.Width / 2 && y >= g.YScreen && y <= g.YScreen + g.Height;
}
