using BallCalibrator.Core;
using EvreNix.Core.Workspace;
using Xunit;

namespace EvreNix.Tests.Ball;

public class CalibratorRuleTests
{
    private const string Valid = """{"type":"TRIGGER","position":{"x":0.1,"y":1.8,"z":4},"direction":{"x":0,"y":0,"z":1},"speed":28.5,"hit_screen":true,"pixel_u":1018,"pixel_v":384,"timestamp":"2026-01-01 12:00:00.000"}""";

    /// <summary>
    /// The first case has the wrong type. The second lacks pixel_v and timestamp. Both must give
    /// null rather than throw.
    /// </summary>
    [Theory]
    [InlineData("{\"type\":\"STATUS\",\"position\":{\"x\":0.1,\"y\":1.8,\"z\":4}}")]
    [InlineData("{\"type\":\"TRIGGER\",\"position\":{\"x\":0.1,\"y\":1.8,\"z\":4},\"direction\":{\"x\":0,\"y\":0,\"z\":1},\"speed\":28.5,\"hit_screen\":true,\"pixel_u\":1}")]
    public void Unreadable_trigger_lines_give_null(string line)
    {
        Assert.NotNull(TriggerMessage.Parse(Valid));
        Assert.Null(TriggerMessage.Parse(line));
    }

    /// <summary>
    /// The flag matches in any case and in both the separate-value and "=" forms. A relative path
    /// is resolved against the current directory. Without --config, the file beside the executable
    /// is used.
    /// </summary>
    [Theory]
    [InlineData("--config", "a.json")]
    [InlineData("--CONFIG=a.json", null)]
    [InlineData("--monitor", "1")]
    public void Resolve_picks_a_standalone_file(string a, string? b)
    {
        // Without b, only the flag itself is passed.
        var store = TrackerConfigStore.Resolve(b == null ? [a] : [a, b]);
        var expected = a == "--monitor" ? Path.Combine(AppContext.BaseDirectory, "balltracker_config.json") : Path.GetFullPath("a.json");
        Assert.Equal(expected, Assert.IsType<StandaloneConfigStore>(store).ConfigPath);
    }

    [Fact]
    public void Resolve_with_a_talrafen_root_uses_the_managers_main_file()
    {
        using var dir = new BallDir();
        var ws = dir.Managed();
        // The main file is registered with the manager first. The managed store must then point
        // under config/BallTracker in the workspace, not beside the executable.
        new ConfigurationStore(ws).UseMainFile("balltracker", "balltracker_config.json");
        // The root flag is given in mixed case and in "=" form.
        var store = TrackerConfigStore.Resolve(["--Talrafen-Root=" + dir.Path]);
        Assert.Equal(Path.Combine(ws.Root, "config", "BallTracker", "balltracker_config.json"), Assert.IsType<ManagedConfigStore>(store).ConfigPath);
    }

    [Fact]
    public async Task Standalone_save_refuses_a_file_changed_since_loading()
    {
        using var dir = new BallDir();
        var file = dir.File();
        var session = new CalibrationSession(new StandaloneConfigStore(file));
        session.SetEdited(session.Edited.With(GeometryParam.Roll, 0.3));
        // Changes fps from 120 to 60 on disk after the session loaded. The save must leave that
        // edit alone, write no .bak and not ask for a restart.
        File.WriteAllText(file, BallDir.Config.Replace("120", "60"));

        var result = await session.SaveAsync();

        Assert.False(result.Ok);
        Assert.Contains("\"fps\": 60", File.ReadAllText(file));
        Assert.Empty(Directory.GetFiles(dir.Path, "*.bak"));
        Assert.False(session.PendingRestart);
    }

    [Fact]
    public async Task Managed_save_refuses_a_revision_EvreNix_moved_on_and_a_file_edited_behind_its_back()
    {
        using var dir = new BallDir();
        var ws = dir.Managed();
        var session = new CalibrationSession(new ManagedConfigStore(dir.Path));
        var configs = new ConfigurationStore(ws);
        // The manager moves the revision from 1 to 2 behind the session. The session's save must
        // throw, and revision 2 must stay.
        configs.Save("balltracker", StrictJson.Object(BallDir.Config.Replace("120", "60")), 1, 1);
        session.SetEdited(session.Edited.With(GeometryParam.Roll, 0.3));

        await Assert.ThrowsAsync<InvalidOperationException>(session.SaveAsync);
        Assert.Equal(2, configs.Read("balltracker")!.Revision);

        // Writing the file directly bypasses the metadata, so even a fresh session refuses to open
        // it.
        File.WriteAllText(ws.ConfigPath("balltracker"), BallDir.Config);
        Assert.Throws<ConfigurationIssueException>(() => new CalibrationSession(new ManagedConfigStore(dir.Path)));
    }

    /// <summary>
    /// A connect with no disconnect in between does not pick up a saved change. Only a reconnect
    /// after the save applies it and clears PendingRestart.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Running_geometry_changes_only_when_the_tracker_connects_after_the_save(bool linkedAtSave)
    {
        using var dir = new BallDir();
        var session = new CalibrationSession(new StandaloneConfigStore(dir.File()));
        if (linkedAtSave) session.OnTrackerConnected();
        session.SetEdited(session.Edited.With(GeometryParam.ZShift, 0.05));
        await session.SaveAsync();

        session.OnTrackerConnected();
        Assert.Equal(linkedAtSave ? 0 : 0.05, session.Running.ZShift);
        session.OnTrackerDisconnected();
        session.OnTrackerConnected();
        Assert.Equal((0.05, false), (session.Running.ZShift, session.PendingRestart));
    }

    [Fact]
    public void Solve_with_a_ball_that_misses_the_screen_returns_the_start_unchanged()
    {
        using var dir = new BallDir();
        var session = new CalibrationSession(new StandaloneConfigStore(dir.File()));
        // Three shots at fx -1, 0 and 1, observed with a yaw of 0.5. Three good shots are still
        // not enough once one shot misses.
        foreach (var fx in new[] { -1.0, 0, 1 })
        {
            var (t, o) = BallKit.Shot(session.Running, session.Running with { YawDeg = 0.5 }, fx, 2);
            session.SetObserved(session.AddTrigger(t, DateTime.UtcNow), o.X, o.Y);
        }
        // Flipping the z direction sends the ball away from the screen.
        var away = TriggerMessage.Parse(Valid.Replace("\"z\":1}", "\"z\":-1}"))!;
        session.SetObserved(session.AddTrigger(away, DateTime.UtcNow), 900, 500);

        var result = session.Solve([GeometryParam.Yaw]);

        // Zero iterations and Edited equal to Running mean the solver returned without moving
        // anything.
        Assert.Equal(0, result.Iterations);
        Assert.Equal(session.Running, session.Edited);
    }

    [Fact]
    public void Shots_judged_with_other_parameters_are_flagged_inconsistent()
    {
        using var dir = new BallDir();
        var session = new CalibrationSession(new StandaloneConfigStore(dir.File()));
        // Only YScreen differs, so any shot from this geometry should disagree with the running
        // one.
        var other = session.Running with { YScreen = 1.05 };
        session.AddTrigger(BallKit.Shot(session.Running, session.Running, 0, 2).Trigger, DateTime.UtcNow);
        var odd = session.AddTrigger(BallKit.Shot(other, other, 0, 2).Trigger, DateTime.UtcNow);
        Assert.Equal(odd, Assert.Single(session.InconsistentShots));
    }

    [Fact]
    public void Removing_and_browsing_shots_keeps_a_sensible_selection()
    {
        using var dir = new BallDir();
        var session = new CalibrationSession(new StandaloneConfigStore(dir.File()));
        // Three shots at fx -1, 0 and 1, all consistent with the running geometry.
        var shots = Enumerable.Range(0, 3).Select(i => session.AddTrigger(BallKit.Shot(session.Running, session.Running, i - 1, 2).Trigger, DateTime.UtcNow)).ToList();

        // +1 ends on the last shot. Later, -5 stops at the first shot instead of wrapping.
        session.SelectRelative(+1);
        Assert.Same(shots[2], session.Selected);
        // Removing the selected last shot moves the selection back one; removing the first moves
        // it forward.
        session.Remove(shots[2]);
        Assert.Same(shots[1], session.Selected);
        session.SelectRelative(-5);
        Assert.Same(shots[0], session.Selected);
        session.Remove(shots[0]);
        Assert.Same(shots[1], session.Selected);
        session.ClearShots();
        // Clearing drops the selection and restarts shot numbering at 1.
        Assert.Equal((null, 1), (session.Selected, session.AddTrigger(shots[0].Trigger, DateTime.UtcNow).Index));
    }
}
