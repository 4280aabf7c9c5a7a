using System.IO.Pipes;
using System.Text.Json.Nodes;
using BallCalibrator.Core;
using EvreNix.Core.Workspace;
using EvreNix.Tests.Core;

namespace EvreNix.Tests.Ball;

/// <summary>A temporary folder holding a BallTracker config, standalone or inside a Talrafen root.</summary>
public sealed class BallDir : IDisposable
{
    public const string Config = """
    {
      "camera": { "pitch_deg": 30.0, "roll_deg": 0.0, "yaw_deg": 0.0, "height": 3.1, "Z_shift": 0.0 },
      "screen": {
        "position": { "X_screen": 0.0, "Y_screen": 1.0, "Z_screen": 4.0 },
        "size": { "width": 4.0, "height": 2.25 },
        "resolution": { "width_px": 1920, "height_px": 1080 },
        "offset_px": { "x_offset": 0, "y_offset": 0 }
      },
      "control": { "pipe_name": "TalrafenBallTrackerBus" },
      "tracker": { "fps": 120 }
    }
    """;

    private readonly TempDir _tmp = new();
    public string Path => _tmp.Root;
    public void Dispose() => _tmp.Dispose();
    public string File(string name = "balltracker_config.json") => _tmp.Write(Config, name);

    /// <summary>An EvreNix root whose manager has saved the config once (revision 1, with metadata).</summary>
    public TalrafenWorkspace Managed()
    {
        var ws = new TalrafenWorkspace(Path);
        new ConfigurationStore(ws).Save("balltracker", StrictJson.Object(Config), 0, 1);
        return ws;
    }
}

public static class BallKit
{
    /// <summary>
    /// A shot as the tracker reports it when it runs <paramref name="running"/> while the rig really is
    /// <paramref name="truth"/>; the true impact (fx, fy) seen in truth pixels is the observed point.
    /// </summary>
    public static (TriggerMessage Trigger, (double X, double Y) Observed) Shot(
        TrackerGeometry running, TrackerGeometry truth, double fx, double fy)
    {
        var center = new Vec3(fx, fy, truth.ZScreen);
        var v = new Vec3(fx * 0.08, -0.12, 1);
        v = v * (28 / v.Length);
        var hit = Reprojection.HitOnScreen(truth, running, center, v)!.Value;
        var dir = Reprojection.Transform(truth, running, center, v).velocity;
        var (u, w) = ScreenMapping.FieldToTrackerPixel(running, hit.X, hit.Y);
        var t = new TriggerMessage(hit, dir * (1 / dir.Length), dir.Length,
            ScreenMapping.WithinScreen(running, hit.X, hit.Y), u, w, "2026-01-01 10:00:00.000");
        return (t, ScreenMapping.FieldToPixel(truth, fx, fy));
    }

    /// <summary>The TRIGGER line the tracker writes to the pipe.</summary>
    public static string Line(TriggerMessage t)
    {
        static JsonObject V(Vec3 v) => new() { ["x"] = v.X, ["y"] = v.Y, ["z"] = v.Z };
        return new JsonObject
        {
            ["type"] = "TRIGGER", ["position"] = V(t.Position), ["direction"] = V(t.Direction), ["speed"] = t.Speed,
            ["hit_screen"] = t.HitScreen, ["pixel_u"] = t.PixelU, ["pixel_v"] = t.PixelV, ["timestamp"] = t.Timestamp,
        }.ToJsonString();
    }

    public static string PipeName() => "BallTest" + Guid.NewGuid().ToString("N")[..12];

    public static NamedPipeServerStream Server(string name)
        => new(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    /// <summary>Joins the client to the session the way MainWindow does (without the dispatcher).</summary>
    public static void Wire(TrackerPipeClient client, CalibrationSession session, Action? connected = null)
    {
        var last = TrackerLinkState.Waiting;
        client.StateChanged += (s, _) =>
        {
            if (last == TrackerLinkState.Connected && s != TrackerLinkState.Connected) session.OnTrackerDisconnected();
            last = s;
        };
        client.Connected += () => { session.OnTrackerConnected(); connected?.Invoke(); };
    }
}
