/*
 * Keeps a background link to a local named pipe. Start launches RunAsync, which checks that the
 * pipe exists, connects with a 500 ms timeout, then reads newline-delimited lines while a parallel
 * task writes CONTROL heartbeat JSON. Handle routes each line to TriggerReceived or
 * StatusReceived. Link changes go to State and StateChanged, which fires only on an actual change.
 * After a disconnect, timeout or error the loop waits 1 s and retries until Stop cancels it.
 * Handler exceptions from every event are swallowed.
 */
namespace BallCalibrator.Core;

/// <summary>双向管道联机状态。</summary>
public enum TrackerLinkState
{
    Waiting,    // BallTracker 未运行
    Busy,       // 管道被占用
    Connected   // 已连上
}

/// <summary>
/// BallTracker 双向管道客户端。
/// 断线 1s 后自动重连；Busy 视为常态静默重试。
/// </summary>
public sealed class TrackerPipeClient : IDisposable
{
    private readonly string _pipeName;
    private readonly TimeSpan _heartbeat;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Heartbeat sequence, incremented atomically and not reset on reconnect, so seq keeps rising
    /// across connections.
    /// </summary>
    private int _seq;

    public TrackerPipeClient(string pipeName = "TalrafenBallTrackerBus", TimeSpan? heartbeat = null)
    {
        _pipeName = pipeName;
        _heartbeat = heartbeat ?? TimeSpan.FromSeconds(1);
    }

    /// <summary>触发事件。</summary>
    public event Action<TriggerMessage>? TriggerReceived;
    /// <summary>STATUS 消息（整条原始行）。</summary>
    public event Action<string>? StatusReceived;
    /// <summary>联机状态变化（后台线程上报，消费者需自行切线程）。</summary>
    public event Action<TrackerLinkState, string>? StateChanged;
    /// <summary>连上时（每次重连都会触发，线程在连接任务上）。</summary>
    public event Action? Connected;

    public TrackerLinkState State { get; private set; }

    public void Start()
    {
        // Start does nothing while a loop is running. Stop clears _cts, so Start can run again
        // afterwards.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _loop = Task.Run(() => RunAsync(ct));
    }

    public void Stop()
    {
        // The exchange lets only the first Stop caller cancel and dispose the source. It then
        // waits up to 2 s for the loop to end.
        var cts = Interlocked.Exchange(ref _cts, null);
        if (cts == null) return;
        cts.Cancel();
        try { _loop?.Wait(2000); } catch { }
        cts.Dispose();
    }

    public void Dispose() => Stop();

    private void SetState(TrackerLinkState s, string why)
    {
        // Skipping same-state updates keeps repeated Busy or Waiting retries from re-raising
        // StateChanged.
        if (State == s) return;
        State = s;
        try { StateChanged?.Invoke(s, why); } catch { }
    }

    private bool PipeExists()
    {
        try
        {
            // Checking the pipe namespace first lets an absent tracker report Waiting without a
            // connect attempt.
            return Directory.EnumerateFiles(@"\\.\pipe\").Any(p => string.Equals(Path.GetFileName(p), _pipeName,
                StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // 枚举失败时当作存在，交给 ConnectAsync 判断
            return true;
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!PipeExists())
                {
                    SetState(TrackerLinkState.Waiting, "BallTracker 未运行");
                }
                else
                {
                    using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", _pipeName,
                        System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous);

                    try
                    {
                        await pipe.ConnectAsync(500, ct).ConfigureAwait(false);
                    }
                    catch (TimeoutException)
                    {
                        // A timeout while the pipe exists is reported as Busy. The rethrow sends
                        // control to the silent TimeoutException handler and the 1 s delay.
                        SetState(TrackerLinkState.Busy, "管道被占用（请先关闭 Unity / CyviVel）");
                        throw;
                    }

                    SetState(TrackerLinkState.Connected, "已连接 BallTracker");
                    try { Connected?.Invoke(); } catch { }

                    // The linked token stops only the heartbeat writer when the peer closes,
                    // without cancelling the outer loop.
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    var writer = Task.Run(() => HeartbeatAsync(pipe, linked.Token));

                    // leaveOpen stops the reader from disposing the pipe, which its own using
                    // owns. The encoding writes no BOM, and auto-detection is off.
                    using var reader = new StreamReader(pipe, new System.Text.UTF8Encoding(false), false, 4096, leaveOpen: true);
                    while (!ct.IsCancellationRequested)
                    {
                        string? line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                        if (line == null) break; // 对端关闭
                        Handle(line);
                    }
                    linked.Cancel();
                    // Awaiting the writer before scope exit keeps it from writing to a disposed
                    // pipe.
                    try { await writer.ConfigureAwait(false); } catch { }
                    SetState(TrackerLinkState.Waiting, "BallTracker 已断开");
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation from Stop exits. Any other OperationCanceledException falls to
                // the generic handler and is retried.
                break;
            }
            catch (TimeoutException)
            {
                // Busy 已上报；安静重试
            }
            catch (IOException)
            {
                SetState(TrackerLinkState.Waiting, "BallTracker 已断开");
            }
            catch (Exception ex)
            {
                SetState(TrackerLinkState.Waiting, "管道异常：" + ex.Message);
            }

            // Fixed 1 s back-off between attempts. Cancellation during it also ends the loop.
            try { await Task.Delay(1000, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
        SetState(TrackerLinkState.Waiting, "已停止");
    }

    /// <summary>每秒写一次 CONTROL 心跳（seq 单调递增）。写失败即返回，触发外层断开与重连。</summary>
    private async Task HeartbeatAsync(System.IO.Stream pipe, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Invariant culture keeps the numbers free of locale separators. For example, the
                // third heartbeat is {"type":"CONTROL","tracking":true,"seq":3,"timestamp":<ms>}
                // plus a newline, which the peer can read as one line.
                string json = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{{\"type\":\"CONTROL\",\"tracking\":true,\"seq\":{Interlocked.Increment(ref _seq)},\"timestamp\":{ts}}}\n");
                var bytes = System.Text.Encoding.UTF8.GetBytes(json);
                await pipe.WriteAsync(bytes, ct).ConfigureAwait(false);
                await pipe.FlushAsync(ct).ConfigureAwait(false);
                // The delay follows the write, so the first heartbeat goes out right after
                // connecting.
                await Task.Delay(_heartbeat, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (IOException) { break; }
            catch (ObjectDisposedException) { break; }
        }
    }

    private void Handle(string line)
    {
        // Routing is by substring and checks TRIGGER before STATUS. A null from Parse drops the
        // line, and lines with neither token are ignored.
        if (line.Contains("\"TRIGGER\"", StringComparison.Ordinal))
        {
            var trig = TriggerMessage.Parse(line);
            if (trig != null)
            {
                try { TriggerReceived?.Invoke(trig); } catch { }
            }
        }
        else if (line.Contains("\"STATUS\"", StringComparison.Ordinal))
        {
            try { StatusReceived?.Invoke(line); } catch { }
        }
    }
}
