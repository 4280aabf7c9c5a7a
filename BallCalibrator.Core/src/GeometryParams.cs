/*
 * Holds the tracker's camera and screen geometry as an immutable record that can be read or copied
 * one parameter at a time through a GeometryParam key, and pairs it with a static metadata table
 * describing each keyed parameter. Get and With map the same twelve keys onto the same twelve
 * properties; With returns a modified copy and leaves the original untouched. GeometryParams.Info
 * finds a parameter's label, unit, config path and step sizes by scanning the All table. The two
 * pixel counts are not among the keyed parameters, so they cannot be reached through Get, With or
 * the metadata table.
 */
using System;
using System.Collections.Generic;

namespace BallCalibrator.Core;

/// <summary>全部场地/相机参数。值的语义为国际单位（米、弧度）；
/// 角度值在此处为「度」，由 <see cref="GeometryParam"/> 元数据指明单位。</summary>
public sealed record TrackerGeometry
{
    /// <summary>
    /// The property initializers are the defaults for any geometry not built with explicit values,
    /// for example a camera 3.1 m high pitched 30 degrees toward a 4 m by 2.25 m screen.
    /// </summary>
    public double CameraHeight { get; init; } = 3.1;   // camera.height（米）
    public double ZShift { get; init; }                // camera.Z_shift（米）
    public double PitchDeg { get; init; } = 30;        // camera.pitch_deg（度）
    public double RollDeg { get; init; }               // camera.roll_deg（度）
    public double YawDeg { get; init; }                // camera.yaw_deg（度）
    public double XScreen { get; init; }               // screen.position.X_screen（米）
    public double YScreen { get; init; } = 1;          // screen.position.Y_screen（米）
    public double ZScreen { get; init; } = 4;          // screen.position.Z_screen（米）
    public double Width { get; init; } = 4;            // screen.size.width（米）
    public double Height { get; init; } = 2.25;        // screen.size.height（米）
    /// <summary>
    /// With the defaults both axes give the same density: 1920 px / 4 m and 1080 px / 2.25 m are
    /// each 480 px per metre.
    /// </summary>
    public int WidthPx { get; init; } = 1920;          // 与屏幕宽度对应的像素数
    public int HeightPx { get; init; } = 1080;         // 与屏幕高度对应的像素数
    public double XOffset { get; init; }               // screen.offset_px.x_offset（像素）
    public double YOffset { get; init; }               // screen.offset_px.y_offset（像素）

    /// <summary>取参数值；角度类统一用「度」。</summary>
    public double Get(GeometryParam p) => p switch
    {
        GeometryParam.CameraHeight => CameraHeight,
        GeometryParam.ZShift => ZShift,
        GeometryParam.Pitch => PitchDeg,
        GeometryParam.Roll => RollDeg,
        GeometryParam.Yaw => YawDeg,
        GeometryParam.XScreen => XScreen,
        GeometryParam.YScreen => YScreen,
        GeometryParam.ZScreen => ZScreen,
        GeometryParam.Width => Width,
        GeometryParam.Height => Height,
        GeometryParam.XOffset => XOffset,
        GeometryParam.YOffset => YOffset,
        _ => throw new ArgumentOutOfRangeException(nameof(p)),
    };

    /// <summary>返回置为 <paramref name="v"/> 后的副本；角度类以「度」传入。</summary>
    public TrackerGeometry With(GeometryParam p, double v) => p switch
    {
        GeometryParam.CameraHeight => this with { CameraHeight = v },
        GeometryParam.ZShift => this with { ZShift = v },
        GeometryParam.Pitch => this with { PitchDeg = v },
        GeometryParam.Roll => this with { RollDeg = v },
        GeometryParam.Yaw => this with { YawDeg = v },
        GeometryParam.XScreen => this with { XScreen = v },
        GeometryParam.YScreen => this with { YScreen = v },
        GeometryParam.ZScreen => this with { ZScreen = v },
        GeometryParam.Width => this with { Width = v },
        GeometryParam.Height => this with { Height = v },
        GeometryParam.XOffset => this with { XOffset = v },
        GeometryParam.YOffset => this with { YOffset = v },
        _ => throw new ArgumentOutOfRangeException(nameof(p)),
    };
}

/// 单个参数的元数据：显示标签、单位、config 路径、步长等。
public sealed record ParamInfo(
    GeometryParam Id,
    string Label,
    string Unit,                 // "°" | "m" | "px"，供界面区分显示/换算
    string[] ConfigPath,         // 配置文件中的键路径
    double Step,                 // 数值框步长
    double SliderSpan,           // 滑块量程：当前值 ± SliderSpan
    double SolverScale,          // 求解器向量中 1 单位对应的数值步长
    bool Integer = false);

/// 12 个参数的元数据。
public static class GeometryParams
{
    /// <summary>按 <see cref="GeometryParam"/> 取元数据。</summary>
    public static ParamInfo Info(GeometryParam p)
    {
        // This is a linear search over the twelve entries, and the first entry whose Id matches is
        // returned. It does not depend on the order of All.
        foreach (var pi in All)
        {
            if (pi.Id == p) return pi;
        }

        // This is reached when the key has no row in All, such as an integer cast to GeometryParam
        // that is outside the defined values.
        throw new ArgumentOutOfRangeException(nameof(p));
    }

    /// <summary>
    /// Each row sets how a parameter is edited and solved. For Pitch at its default of 30°, the
    /// slider spans 25° to 35° (value ± 5). The number box moves in steps of 0.01°, and one solver
    /// unit equals 0.1°, so a solver step of 3 changes pitch by 0.3°. For the pixel offsets, one
    /// solver unit equals 1 px, and the slider spans ±200 px.
    /// </summary>
    public static readonly IReadOnlyList<ParamInfo> All = new[]
    {
        new ParamInfo(GeometryParam.Pitch,        "Pitch 俯仰", "°", new[] { "camera", "pitch_deg" },   0.01, 5, 0.1),
        new ParamInfo(GeometryParam.Roll,         "Roll 横滚",  "°", new[] { "camera", "roll_deg" },    0.01, 5, 0.1),
        new ParamInfo(GeometryParam.Yaw,          "Yaw 偏航",   "°", new[] { "camera", "yaw_deg" },     0.01, 5, 0.1),
        new ParamInfo(GeometryParam.CameraHeight, "相机高度 Y", "m", new[] { "camera", "height" },      0.001, 0.5, 0.01),
        new ParamInfo(GeometryParam.ZShift,       "相机位置 Z_shift", "m", new[] { "camera", "Z_shift" }, 0.001, 0.5, 0.01),
        new ParamInfo(GeometryParam.XScreen,      "屏幕中心 X_screen", "m", new[] { "screen", "position", "X_screen" }, 0.001, 0.5, 0.01),
        new ParamInfo(GeometryParam.YScreen,      "屏幕下沿 Y_screen", "m", new[] { "screen", "position", "Y_screen" }, 0.001, 0.5, 0.01),
        new ParamInfo(GeometryParam.ZScreen,      "屏幕平面 Z_screen", "m", new[] { "screen", "position", "Z_screen" }, 0.001, 0.5, 0.01),
        new ParamInfo(GeometryParam.Width,        "屏幕宽度", "m", new[] { "screen", "size", "width" },   0.001, 0.5, 0.01),
        new ParamInfo(GeometryParam.Height,       "屏幕高度", "m", new[] { "screen", "size", "height" },  0.001, 0.5, 0.01),
        new ParamInfo(GeometryParam.XOffset,      "像素偏移 X", "px", new[] { "screen", "offset_px", "x_offset" }, 1, 200, 1),
        new ParamInfo(GeometryParam.YOffset,      "像素偏移 Y", "px", new[] { "screen", "offset_px", "y_offset" }, 1, 200, 1),
    };
}
