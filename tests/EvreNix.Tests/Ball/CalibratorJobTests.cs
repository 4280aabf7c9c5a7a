using System.Text.Json.Nodes;
using BallCalibrator.Core;
using EvreNix.Core.Workspace;
using Xunit;

namespace EvreNix.Tests.Ball;

public class CalibratorJobTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Trigger_from_tracker_pipe_is_captured_as_selected_shot()
    {
        using var dir = new BallDir();
        var session = new CalibrationSession(TrackerConfigStore.Resolve(["--config", dir.File()]));
        var name = BallKit.PipeName();
        using var server = BallKit.Server(name);
        using var client = new TrackerPipeClient(name, TimeSpan.FromMilliseconds(100));
        var got = new TaskCompletionSource<TriggerMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.TriggerReceived += t => got.TrySetResult(t);
        client.Start();

        await server.WaitForConnectionAsync().WaitAsync(Wait);
        using var reader = new StreamReader(server, leaveOpen: true);
        Assert.StartsWith("{\"type\":\"CONTROL\",\"tracking\":true,\"seq\":", await reader.ReadLineAsync().WaitAsync(Wait));
        var (sent, _) = BallKit.Shot(session.Running, session.Running, 0.4, 2.0);
        var bytes = System.Text.Encoding.UTF8.GetBytes(BallKit.Line(sent) + "\n");
        await server.WriteAsync(bytes);
        await server.FlushAsync();

        var trigger = await got.Task.WaitAsync(Wait);
        var shot = session.AddTrigger(trigger, DateTime.UtcNow);
        Assert.Equal(sent, trigger);
        Assert.Same(shot, session.Selected);
        Assert.Equal((1, (sent.PixelU, sent.PixelV)), (shot.Index, shot.TrackerPixel));
        Assert.True(shot.ConsistencyErrorPx <= 1);
        Assert.Empty(session.InconsistentShots);
    }

    [Fact]
    public void Marking_impact_labels_shot_and_measures_its_error()
    {
        using var dir = new BallDir();
        var session = new CalibrationSession(new StandaloneConfigStore(dir.File()));
        var shot = session.AddTrigger(BallKit.Shot(session.Running, session.Running, 0, 2).Trigger, DateTime.UtcNow);
        int changed = 0;
        session.Changed += () => changed++;

        session.SetObserved(shot, shot.TrackerPixel.px + 30, shot.TrackerPixel.py + 40);

        Assert.Equal((1, 1), (changed, session.LabeledCount));
        var e = session.CurrentErrors;
        Assert.Equal(1, e.Count);
        Assert.Equal(50, e.RmsPx, 0);
        Assert.Equal(50 * 4.0 / 1920, e.MaxMeters, 3);
    }

    [Fact]
    public void Editing_a_parameter_undoes_and_resets_to_running()
    {
        using var dir = new BallDir();
        var session = new CalibrationSession(new StandaloneConfigStore(dir.File()));
        var running = session.Running;
        session.PushUndo();                                               // slider drag
        session.SetEdited(running.With(GeometryParam.Pitch, 30.5));
        session.SetEdited(session.Edited.With(GeometryParam.YOffset, 12), pushUndo: true); // typed value

        Assert.Equal(2, session.PendingChanges.Count);
        session.Undo();
        Assert.Equal(running.With(GeometryParam.Pitch, 30.5), session.Edited);
        session.Undo();
        Assert.Equal((running, false), (session.Edited, session.CanUndo));

        session.SetEdited(running.With(GeometryParam.Yaw, 1), pushUndo: true);
        session.ResetToRunning();
        Assert.Equal(running, session.Edited);
        session.Undo();
        Assert.Equal(1, session.Edited.YawDeg);
    }

    [Fact]
    public void Edited_geometry_reprojects_shots_and_their_errors()
    {
        using var dir = new BallDir();
        var session = new CalibrationSession(new StandaloneConfigStore(dir.File()));
        var shot = session.AddTrigger(BallKit.Shot(session.Running, session.Running, -1, 1.5).Trigger, DateTime.UtcNow);
        var (u, v) = shot.TrackerPixel;
        session.SetObserved(shot, u + 10, v);

        var atRunning = shot.Predict(session.Running)!.Value;
        Assert.True(Math.Abs(atRunning.px - u) < 0.6 && Math.Abs(atRunning.py - v) < 0.6);
        session.SetEdited(session.Running.With(GeometryParam.XOffset, 10));
        Assert.Equal(atRunning.px + 10, shot.Predict(session.Edited)!.Value.px, 6);
        Assert.True(session.EditedErrors.RmsPx < 1 && session.CurrentErrors.RmsPx > 9);

        session.SetEdited(session.Running.With(GeometryParam.Pitch, 31));
        var pitched = shot.Predict(session.Edited)!.Value;
        Assert.True(Math.Abs(pitched.py - atRunning.py) > 20);
    }

    [Fact]
    public void Auto_solve_recovers_the_geometry_the_shots_were_made_with()
    {
        using var dir = new BallDir();
        var session = new CalibrationSession(new StandaloneConfigStore(dir.File()));
        var running = session.Running;
        var truth = running with { PitchDeg = 31.2, YawDeg = -0.7, RollDeg = 0.5 };
        foreach (var fx in new[] { -1.5, 0, 1.5 })
            foreach (var fy in new[] { 1.3, 2.1, 2.9 })
            {
                var (t, o) = BallKit.Shot(running, truth, fx, fy);
                session.SetObserved(session.AddTrigger(t, DateTime.UtcNow), o.X, o.Y);
            }

        var result = session.Solve([GeometryParam.Pitch, GeometryParam.Roll, GeometryParam.Yaw]);

        Assert.Equal(result.Geometry, session.Edited);
        Assert.Equal(truth.PitchDeg, session.Edited.PitchDeg, 0.05);
        Assert.Equal(truth.YawDeg, session.Edited.YawDeg, 0.05);
        Assert.Equal(truth.RollDeg, session.Edited.RollDeg, 0.05);
        Assert.True(result.Before.RmsPx > 20 && result.After.RmsPx < 1, $"{result.Before.RmsPx} → {result.After.RmsPx}");
        session.Undo();
        Assert.Equal(running, session.Edited);
    }

    [Fact]
    public async Task Standalone_save_backs_up_the_file_then_writes_it()
    {
        using var dir = new BallDir();
        var file = dir.File();
        var session = new CalibrationSession(TrackerConfigStore.Resolve(["--config=" + file]));
        session.SetEdited(session.Edited.With(GeometryParam.Pitch, 31.25), pushUndo: true);

        var result = await session.SaveAsync();

        Assert.True(result.Ok, result.Message);
        Assert.Equal(BallDir.Config, File.ReadAllText(Assert.Single(Directory.GetFiles(dir.Path, "*.bak"))));
        var saved = JsonNode.Parse(File.ReadAllText(file))!;
        Assert.Equal((31.25, 120, "TalrafenBallTrackerBus"), (saved["camera"]!["pitch_deg"]!.GetValue<double>(),
            saved["tracker"]!["fps"]!.GetValue<int>(), saved["control"]!["pipe_name"]!.ToString()));
        Assert.Equal(31.25, session.Document.Geometry.PitchDeg);
        Assert.Empty(session.PendingChanges);
        Assert.True(session.PendingRestart);
        Assert.Equal(30, session.Running.PitchDeg);

        Assert.True((await session.SaveAsync()).Ok);              // saved again within the second: the first backup stays
        var backups = Directory.GetFiles(dir.Path, "*.bak").Select(f => File.ReadAllText(f)).ToList();
        Assert.Equal(2, backups.Count);
        Assert.Contains(BallDir.Config, backups);
    }

    [Fact]
    public async Task Managed_save_goes_through_EvreNix_and_tracker_restart_brings_it_into_use()
    {
        using var dir = new BallDir();
        var ws = dir.Managed();
        var store = TrackerConfigStore.Resolve(["--talrafen-root", dir.Path]);
        var session = new CalibrationSession(store);
        var name = BallKit.PipeName();
        using var client = new TrackerPipeClient(name, TimeSpan.FromMilliseconds(100));
        var connects = new SemaphoreSlim(0);
        BallKit.Wire(client, session, () => connects.Release());
        var first = BallKit.Server(name);
        client.Start();
        await first.WaitForConnectionAsync().WaitAsync(Wait);
        Assert.True(await connects.WaitAsync(Wait));

        session.SetEdited(session.Edited.With(GeometryParam.YScreen, 1.02), pushUndo: true);
        var result = await session.SaveAsync();

        Assert.True(result.Ok, result.Message);
        var snapshot = new ConfigurationStore(ws).Read("balltracker")!;
        Assert.Equal((2L, 1.02), (snapshot.Revision, snapshot.Content["screen"]!["position"]!["Y_screen"]!.GetValue<double>()));
        Assert.Equal((true, 1.0), (session.PendingRestart, session.Running.YScreen));

        first.Dispose();                                   // EvreNix restarts BallTracker
        using var second = BallKit.Server(name);
        await second.WaitForConnectionAsync().WaitAsync(Wait);
        Assert.True(await connects.WaitAsync(Wait));
        Assert.Equal((false, 1.02), (session.PendingRestart, session.Running.YScreen));
    }

    [Fact]
    public void Reload_reads_the_file_again_and_reset_to_file_takes_it()
    {
        using var dir = new BallDir();
        var file = dir.File();
        var session = new CalibrationSession(new StandaloneConfigStore(file));
        File.WriteAllText(file, BallDir.Config.Replace("\"yaw_deg\": 0.0", "\"yaw_deg\": 0.8"));

        session.Reload();

        Assert.Equal(0.8, session.Document.Geometry.YawDeg);
        Assert.Equal(0, session.Running.YawDeg);
        Assert.Single(session.PendingChanges);
        session.ResetToFile();
        Assert.Equal((0.8, 0), (session.Edited.YawDeg, session.PendingChanges.Count));
    }
}
