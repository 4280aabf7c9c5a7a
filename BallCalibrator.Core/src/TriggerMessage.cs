using System.Text.Json.Nodes;

namespace BallCalibrator.Core;

/// <summary>
/// BallTracker 的一次触发：球到达屏幕平面的位置（台面坐标，米）、方向（单位向量）与速度（米/秒），
/// 追踪器是否判定在屏幕内，以及它画出的像素（v 自下沿向上）。
/// </summary>
public sealed record TriggerMessage(Vec3 Position, Vec3 Direction, double Speed, bool HitScreen, int PixelU, int PixelV, string Timestamp)
{
    public bool WithinScreen => HitScreen;

    /// <summary>
    /// 一行 JSON，与 CONTROL 心跳同一风格：
    /// {"type":"TRIGGER","position":{"x":0.12,"y":1.8,"z":4},"direction":{"x":0.01,"y":-0.12,"z":0.99},
    ///  "speed":28.5,"hit_screen":true,"pixel_u":1018,"pixel_v":384,"timestamp":"2025-01-01 12:00:00.000"}。
    /// 读不懂的行返回 null。
    /// </summary>
    public static TriggerMessage? Parse(string line)
    {
        try
        {
            if (JsonNode.Parse(line) is not JsonObject o || o["type"]?.GetValue<string>() != "TRIGGER") return null;
            static Vec3 ReadVec3(JsonNode? n) => new(n!["x"]!.GetValue<double>(), n["y"]!.GetValue<double>(), n["z"]!.GetValue<double>());
            return new TriggerMessage(ReadVec3(o["position"]), ReadVec3(o["direction"]), o["speed"]!.GetValue<double>(),
                o["hit_screen"]!.GetValue<bool>(), o["pixel_u"]!.GetValue<int>(), o["pixel_v"]!.GetValue<int>(),
                o["timestamp"]?.ToString() ?? "");
        }
        catch (Exception)
        {
            return null;
        }
    }
}
