/*
 * A fake serial transport plays the projector's power codes, and ProjectorSupervisor is driven
 * through it to check that a display wake turns the projector on only from standby, and never
 * against a pending power-off or a disabled config. The remaining tests cover how power codes are
 * classified, how DisplayWakeTracker counts one wake per off-to-on change, and how
 * DisplayPowerNotification reads a raw power-setting buffer.
 */
using System.Runtime.InteropServices;
using WatchdogSystem;

namespace EvreNix.Windows.Tests;

/// <summary>
/// Answers like the projector: C00 from standby warms up (40) then is on (00); C01 when on cools (20) then
/// stands by (80). Each status poll moves one step along.
/// </summary>
sealed class FakeProjector(string code) : IProjectorTransport
{
    /// <summary>
    /// Queued codes that later status polls return, one per poll. It is locked because the
    /// supervisor may poll and send from different threads.
    /// </summary>
    readonly Queue<string> _next = new();
    public string Code = code;
    public readonly List<string> Sent = [];

    public bool WaitForPort(ProjectorConfig config, Action<string> log, CancellationToken token) => true;

    public string ReadPowerCode(ProjectorConfig config)
    {
        // Code is updated on each poll, so Send decides the next sequence from the code the
        // supervisor last read.
        lock (_next) return Code = _next.Count > 0 ? _next.Dequeue() : Code;
    }

    public void Send(ProjectorConfig config, string command, string action, Action<string> log)
    {
        lock (_next)
        {
            Sent.Add(command);
            var phase = ProjectorPowerProtocol.Classify(Code);
            // Commands sent in the wrong phase queue nothing, so the code stays where it is.
            if (command == "C00" && phase == ProjectorPowerPhase.Standby) { _next.Enqueue("40"); _next.Enqueue("00"); }
            if (command == "C01" && phase == ProjectorPowerPhase.On) { _next.Enqueue("20"); _next.Enqueue("80"); }
        }
    }
}

public class ProjectorTests
{
    static readonly ProjectorConfig Config = new() { Enabled = true, PortName = "COM6" };

    /// <summary>
    /// A 10 ms poll interval lets the warm-up sequence finish quickly.
    /// </summary>
    static ProjectorSupervisor Supervisor(FakeProjector projector) => new(_ => { }, projector, pollIntervalMs: 10);

    [Theory]
    [InlineData("00", "On")]
    [InlineData("40", "WarmingUp")]
    [InlineData("21", "Cooling")]
    [InlineData("81", "Standby")]
    [InlineData("88", "Fault")]
    [InlineData("99", "Unknown")]
    public void Power_codes_classify(string? code, string phase) =>
        Assert.Equal(phase, ProjectorPowerProtocol.Classify(code!).ToString());

    [Theory]
    [InlineData("80", true, new[] { "C00" })]   // standby: turned on
    [InlineData("00", true, new string[0])]     // already on
    [InlineData("10", false, new string[0])]    // fault or no answer: nothing sent
    public async Task Display_wake_turns_the_projector_on_only_from_standby(string? code, bool result, string[] sent)
    {
        var projector = new FakeProjector(code!);
        var poweredOn = false;
        Assert.Equal(result, await Supervisor(projector).EnsureOnAfterDisplayWakeAsync(Config, CancellationToken.None, () => poweredOn = true));
        Assert.Equal(sent, projector.Sent);
        Assert.Equal(sent.Length > 0, poweredOn);
    }

    [Fact]
    public async Task Display_wake_neither_overrides_a_pending_power_off_nor_runs_when_disabled()
    {
        var projector = new FakeProjector("80");
        var supervisor = new ProjectorSupervisor(_ => { }, projector, pollIntervalMs: 2000);
        // The supervisor is asked to keep the projector off. The slow 2000 ms poll keeps that
        // request pending while the wake call is made.
        var off = supervisor.SetDesired(Config, false, false, null!);

        Assert.False(await supervisor.EnsureOnAfterDisplayWakeAsync(Config, CancellationToken.None, null!));
        // A default ProjectorConfig is not enabled, so the wake call returns false without sending
        // anything.
        Assert.False(await Supervisor(new FakeProjector("80")).EnsureOnAfterDisplayWakeAsync(new ProjectorConfig(), CancellationToken.None, null!));
        supervisor.Cancel();
        // Cancel ends the pending off request, so its task completes with false.
        Assert.False(await off); // superseded
        Assert.DoesNotContain("C00", projector.Sent);
    }

    [Fact]
    public void Display_wake_tracker_reports_one_wake_per_off_to_on()
    {
        var tracker = new DisplayWakeTracker();
        DisplayPowerState[] reports =
        [
            DisplayPowerState.DisplayOn, DisplayPowerState.DisplayOff, DisplayPowerState.DisplayOff, DisplayPowerState.Unknown,
            DisplayPowerState.DisplayDimmed, DisplayPowerState.DisplayOn, DisplayPowerState.DisplayOff, DisplayPowerState.DisplayOn
        ];
        // Tracing the reports: DisplayDimmed after an earlier off counts as the wake, so the next
        // DisplayOn does not. Then off followed by on gives the second wake.
        Assert.Equal([false, false, false, false, true, false, false, true], reports.Select(tracker.Update));
        Assert.Equal(DisplayPowerState.DisplayOn, tracker.State);

        tracker.Update(DisplayPowerState.DisplayOff);
        // Reset forgets the earlier off, so the next on is not reported as a wake.
        tracker.Reset();
        Assert.False(tracker.Update(DisplayPowerState.DisplayOn));
    }

    [Theory]
    [InlineData(2, 4, true, "DisplayDimmed")]
    [InlineData(3, 4, false, "Unknown")]
    [InlineData(1, 8, false, "Unknown")]
    public void Power_setting_buffer_is_read(int raw, int length, bool ok, string state)
    {
        // The 24-byte buffer holds a 16-byte setting GUID, a 4-byte data length at offset 16 and a
        // 4-byte value at offset 20.
        var buffer = Marshal.AllocHGlobal(24);
        try
        {
            Marshal.Copy(DisplayPowerNotification.SessionDisplayStatus.ToByteArray(), 0, buffer, 16);
            Marshal.WriteInt32(buffer, 16, length);
            Marshal.WriteInt32(buffer, 20, raw);
            // Only a length of 4 with a known value reads successfully. Value 3 and a length of 8
            // both fail and leave the state Unknown.
            Assert.Equal(ok, DisplayPowerNotification.TryRead(buffer, out var read));
            Assert.Equal(state, read.ToString());

            // Any other setting GUID, or a null pointer, must be rejected.
            Marshal.Copy(Guid.NewGuid().ToByteArray(), 0, buffer, 16);
            Assert.False(DisplayPowerNotification.TryRead(buffer, out _));
            Assert.False(DisplayPowerNotification.TryRead(IntPtr.Zero, out _));
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
