/*
 * Talks to a projector over a serial port using short ASCII commands that end in CR, and
 * supervises its power state. ProjectorSerial opens the port for each exchange, sends the command
 * byte by byte and reads up to a CR. Send and ReadPowerCode retry once with the other stop-bit
 * count, and Probe walks through fixed baud and stop-bit pairs. ProjectorPowerProtocol maps
 * two-character status codes to phases. ProjectorSupervisor runs one background tracking task at a
 * time: it sends a power command through an IProjectorTransport, polls the status code until the
 * target phase appears, and resends within a limit, using a generation counter and two locks to
 * keep polls, commands and competing requests apart.
 */
namespace WatchdogSystem;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public class ProjectorConfig
{
    /// <summary>
    /// EnsureOnAfterDisplayWakeAsync returns false at once when this is false; SetDesired does not
    /// check it.
    /// </summary>
    public bool Enabled { get; set; }
    public string PortName { get; set; } = "COM6";
    public int BaudRate { get; set; } = 9600;
    /// <summary>
    /// Any value other than 1, including 0, means two stop bits wherever it is read, and Send and
    /// ReadPowerCode also try the other count once.
    /// </summary>
    public int StopBits { get; set; } = 2;
}

/// <summary>
/// Maps the payload of the CR0 status query to a power phase and to a log label; codes outside the
/// listed set fall into Unknown or a generic label.
/// </summary>
internal static class ProjectorPowerProtocol
{
    /// <summary>
    /// Null also lands on Unknown, which is what a null from ReadPowerCode becomes; after a display
    /// wake the supervisor sends nothing for Fault or Unknown.
    /// </summary>
    public static ProjectorPowerPhase Classify(string code) => code switch
    {
        "00" => ProjectorPowerPhase.On,
        "40" => ProjectorPowerPhase.WarmingUp,
        "20" or "21" or "24" => ProjectorPowerPhase.Cooling,
        "04" or "80" or "81" => ProjectorPowerPhase.Standby,
        "28" or "88" or "10" => ProjectorPowerPhase.Fault,
        _ => ProjectorPowerPhase.Unknown
    };

    /// <summary>
    /// Label used in logs and in ProjectorProbeResult.PowerStatusText; covers the same code set as
    /// Classify.
    /// </summary>
    public static string Describe(string code) => code switch
    {
        "00" => "开机",
        "40" => "倒计时",
        "80" => "待机",
        "81" => "关灯冷却后待机",
        "20" => "冷却",
        "21" => "关灯后冷却",
        "24" => "电源管理冷却",
        "04" => "挂起",
        "10" => "电源故障",
        "28" => "温度异常，冷却中",
        "88" => "温度异常后恢复中",
        _ => "未知状态"
    };
}

/// <summary>
/// Report built by Probe: which serial settings got an answer, the power and source payloads, and
/// one ProjectorProbeAttempt per setting tried. The framing and command defaults match what
/// Exchange actually sends.
/// </summary>
public class ProjectorProbeResult
{
    /// <summary>
    /// Set from local time in round-trip "o" format, including the UTC offset.
    /// </summary>
    public string ProbedAt { get; set; }
    public string PortName { get; set; }
    /// <summary>
    /// True only when one attempt got a reply that IsAccepted counts; BaudRate and StopBits stay 0
    /// otherwise.
    /// </summary>
    public bool Succeeded { get; set; }
    public string Error { get; set; }
    public int BaudRate { get; set; }
    public int DataBits { get; set; } = 8;
    public string Parity { get; set; } = "None";
    public int StopBits { get; set; }
    public string PowerOnCommand { get; set; } = "C00";
    public string PowerOffCommand { get; set; } = "C01";
    public string PowerStatusCommand { get; set; } = "CR0";
    public string PowerStatusResponse { get; set; }
    public string PowerStatusText { get; set; }
    public string SourceStatusCommand { get; set; } = "CR1";
    public string SourceStatusResponse { get; set; }
    public List<ProjectorProbeAttempt> Attempts { get; set; } = new List<ProjectorProbeAttempt>();
}

/// <summary>
/// One row per baud and stop-bit pair tried: either Error holds the exception message, or Response
/// and Hex hold the reply, which is empty on a timeout.
/// </summary>
public class ProjectorProbeAttempt
{
    public int BaudRate { get; set; }
    public int StopBits { get; set; }
    public string Response { get; set; }
    public string Hex { get; set; }
    public string Error { get; set; }
}

/// <summary>
/// Adapts the static ProjectorSerial calls to IProjectorTransport for ProjectorSupervisor; Send
/// passes waitForPort false because the supervisor does its own port wait first.
/// </summary>
internal sealed class SerialProjectorTransport : IProjectorTransport
{
    /// <summary>
    /// Waits up to PortReturnTimeoutMs, 20 s, and honours the supervisor's token.
    /// </summary>
    public bool WaitForPort(ProjectorConfig config, Action<string> log, CancellationToken token) =>
        ProjectorSerial.WaitForPort(config.PortName, ProjectorSerial.PortReturnTimeoutMs, log, token);
    public string ReadPowerCode(ProjectorConfig config) => ProjectorSerial.ReadPowerCode(config);
    public void Send(ProjectorConfig config, string command, string action, Action<string> log) =>
        ProjectorSerial.Send(config, command, action, log, false);
}
internal static class ProjectorSerial
{
    /// <summary>
    /// Serves as the read and write timeout and as the reply window in ReadUntilCr.
    /// </summary>
    private const int ResponseTimeoutMs = 1500;
    public const int PortReturnTimeoutMs = 20000;
    /// <summary>
    /// Order matters: Probe stops at the first pair whose reply IsAccepted counts, so 9600 8N2 is
    /// tried first and preferred.
    /// </summary>
    private static readonly (int BaudRate, int StopBits)[] ProbeAttempts =
    {
        (9600, 2),
        (9600, 1),
        (19200, 2),
        (19200, 1)
    };

    /// <summary>
    /// Sends one command and logs the outcome without throwing; exceptions from opening or writing
    /// the port are caught and logged. If the first exchange gets no reply that IsAccepted counts,
    /// it retries once at the same baud rate with the other stop-bit count, so a config of 2 tries
    /// 8N2 and then 8N1.
    /// </summary>
    public static void Send(ProjectorConfig projector, string command, string action, Action<string> log,
        bool waitForPort = false)
    {
        var stopBits = projector.StopBits == 1 ? 1 : 2;
        if (waitForPort && !WaitForPort(projector.PortName, PortReturnTimeoutMs, log))
        {
            log($"Projector {action} skipped: serial port did not return.");
            return;
        }
        try
        {
            if (IsAccepted(Exchange(projector.PortName, projector.BaudRate, stopBits, command, action, log)))
            {
                return;
            }
            var retryStopBits = stopBits == 1 ? 2 : 1;
            log($"Projector {action} was not acknowledged. Retrying 8N{retryStopBits}.");
            // A second miss is only logged; the caller gets no signal either way.
            if (!IsAccepted(Exchange(projector.PortName, projector.BaudRate, retryStopBits, command, action, log)))
            {
                log($"Projector {action} still has no ACK. Confirm {projector.PortName} is the USB serial cable to the projector, not an unused onboard COM port.");
            }
        }
        catch (Exception ex)
        {
            log("Projector " + action + " failed: " + ex.Message);
        }
    }

    // Silent status poll. Returns the trimmed response payload (e.g. 00, 80),
    // or null when there is no response (port problem, timeout).
    public static string ReadPowerCode(ProjectorConfig projector)
    {
        // Exchange always logs through its delegate, so a no-op keeps these periodic polls out of
        // the log.
        Action<string> silent = _ => { };
        var stopBits = projector.StopBits == 1 ? 1 : 2;
        // One retry with the other stop-bit setting, like Send.
        foreach (var attempt in new[] { stopBits, stopBits == 1 ? 2 : 1 })
        {
            try
            {
                // An empty payload after trimming (a timeout, or a reply made only of ACK, NAK or
                // CR) moves on to the other stop-bit setting; if the last try is empty too, the
                // result is null.
                var response = PayloadText(Exchange(projector.PortName, projector.BaudRate, attempt, "CR0", "状态", silent));
                if (!string.IsNullOrEmpty(response))
                {
                    return response;
                }
            }
            catch
            {
                // If the port name is no longer listed, the second attempt is skipped; other
                // exceptions fall through to the retry.
                if (!PortExists(projector.PortName))
                {
                    return null;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Tries each ProbeAttempts pair in order, records every attempt, and stops at the first reply
    /// IsAccepted counts, then also sends CR1 at that setting. A missing port returns at once with
    /// Error set, and using up every pair sets Error to no response. Exceptions are recorded per
    /// attempt rather than thrown.
    /// </summary>
    public static ProjectorProbeResult Probe(string portName, Action<string> log)
    {
        var result = new ProjectorProbeResult { ProbedAt = DateTimeOffset.Now.ToString("o"), PortName = portName };
        if (!PortExists(portName))
        {
            result.Error = "port not found";
            log($"Projector probe failed: {portName} was not found.");
            return result;
        }

        foreach (var (baudRate, stopBits) in ProbeAttempts)
        {
            log($"Probe {portName} {baudRate} 8N{stopBits}");
            var attempt = new ProjectorProbeAttempt { BaudRate = baudRate, StopBits = stopBits };
            result.Attempts.Add(attempt);
            byte[] response;
            try
            {
                response = Exchange(portName, baudRate, stopBits, "CR0", "探测", log);
            }
            catch (Exception ex)
            {
                attempt.Error = ex.Message;
                log($"Probe {baudRate} 8N{stopBits} failed: {ex.Message}");
                continue;
            }

            attempt.Response = PayloadText(response);
            attempt.Hex = ToHex(response);
            // A timeout yields an empty array, which IsAccepted rejects, so the loop goes on to
            // the next pair.
            if (IsAccepted(response))
            {
                result.Succeeded = true;
                result.BaudRate = baudRate;
                result.StopBits = stopBits;
                result.PowerStatusResponse = attempt.Response;
                result.PowerStatusText = DescribePower(attempt.Response);
                try
                {
                    // A failure here is logged but leaves Succeeded true, because the power query
                    // already answered.
                    var source = Exchange(portName, baudRate, stopBits, "CR1", "信号源", log);
                    result.SourceStatusResponse = PayloadText(source);
                }
                catch (Exception ex)
                {
                    log("Probe source query failed: " + ex.Message);
                }
                return result;
            }
        }

        result.Error = "no response";
        log("Projector probe failed: no response at 9600 or 19200.");
        return result;
    }

    /// <summary>
    /// Opens the port fresh for one command-reply cycle and closes it on return through using, so
    /// no handle is kept between calls. Open and Write exceptions reach the caller, while a read
    /// timeout does not throw and yields an empty array.
    /// </summary>
    private static byte[] Exchange(string portName, int baudRate, int stopBits, string command, string action, Action<string> log)
    {
        using var port = new SerialPort(portName, baudRate, Parity.None, 8,
            stopBits == 1 ? System.IO.Ports.StopBits.One : System.IO.Ports.StopBits.Two)
        {
            Handshake = Handshake.None,
            ReadTimeout = ResponseTimeoutMs,
            WriteTimeout = ResponseTimeoutMs,
            Encoding = Encoding.ASCII,
            NewLine = "\r",
            DtrEnable = true,
            RtsEnable = true
        };
        port.Open();
        port.DtrEnable = true;
        port.RtsEnable = true;
        // Pausing 200 ms before DiscardInBuffer drops any bytes that arrived just after opening,
        // before the command goes out.
        Thread.Sleep(200);
        port.DiscardInBuffer();

        // For CR0 the frame is three ASCII bytes plus CR, four bytes in all, so the byte gaps add
        // about 80 ms.
        var frame = Encoding.ASCII.GetBytes(command + "\r");
        // Send one byte at a time with a 20 ms gap.
        foreach (var b in frame)
        {
            port.Write(new[] { b }, 0, 1);
            Thread.Sleep(20);
        }
        log($"Projector TX {action} {command}  {ToHex(frame)}");
        // There is one ResponseTimeoutMs window only: with the 200 ms settle and 80 ms of gaps, a
        // CR0 exchange that times out lasts about 1.78 s.
        var response = ReadUntilCr(port, ResponseTimeoutMs);
        if (response.Length == 0)
        {
            log("Projector RX timeout.");
        }
        else if (IsAccepted(response))
        {
            log("Projector RX " + ToReadable(response) + "  " + ToHex(response));
        }
        else
        {
            log($"Projector RX {ToReadable(response)}  {ToHex(response)} is not ACK. The projector did not confirm the command.");
        }
        return response;
    }

    /// <summary>
    /// Returns true if any byte is ACK (0x06), NAK (0x15), '?' or CR, so any reply that reaches its
    /// CR terminator counts, a NAK included; null and empty count as no answer.
    /// </summary>
    private static bool IsAccepted(byte[] response)
    {
        if (response == null || response.Length == 0)
        {
            return false;
        }
        foreach (var b in response)
        {
            if (b == 0x06 || b == 0x15 || b == '?' || b == 0x0D)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Matches the port names the OS currently reports without regard to case, so com6 matches
    /// COM6.
    /// </summary>
    private static bool PortExists(string portName)
    {
        var ports = SerialPort.GetPortNames();
        foreach (var p in ports)
        {
            if (string.Equals(p, portName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    // Poll for the serial port to (re)appear.
    public static bool WaitForPort(string portName, int timeoutMs, Action<string> log) =>
        WaitForPort(portName, timeoutMs, log, CancellationToken.None);

    /// <summary>
    /// Checks every 500 ms until the port is listed or the deadline passes, and the wait wakes
    /// early when the token fires. Cancellation throws OperationCanceledException rather than
    /// returning false. A timeout is logged in whole seconds, so 20000 ms is logged as 20.
    /// </summary>
    public static bool WaitForPort(string portName, int timeoutMs, Action<string> log, CancellationToken token)
    {
        // TickCount64 is a monotonic millisecond count, so wall-clock changes do not move the
        // deadline.
        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            token.ThrowIfCancellationRequested();
            if (PortExists(portName))
            {
                return true;
            }
            if (token.WaitHandle.WaitOne(500))
            {
                token.ThrowIfCancellationRequested();
            }
        }
        log($"Projector port {portName} was not found within {timeoutMs / 1000} seconds.");
        return false;
    }

    /// <summary>
    /// Collects bytes as they arrive and returns everything up to and including the first CR; bytes
    /// after the CR in the same read are dropped. On timeout it returns whatever partial bytes
    /// arrived, possibly none.
    /// </summary>
    private static byte[] ReadUntilCr(SerialPort port, int timeoutMs)
    {
        var bytes = new List<byte>();
        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            var available = port.BytesToRead;
            if (available > 0)
            {
                var buffer = new byte[available];
                var count = port.Read(buffer, 0, buffer.Length);
                for (var i = 0; i < count; i++)
                {
                    bytes.Add(buffer[i]);
                    if (buffer[i] == 0x0D)
                    {
                        return bytes.ToArray();
                    }
                }
            }
            else
            {
                // Polls BytesToRead every 20 ms instead of blocking on Read.
                Thread.Sleep(20);
            }
        }
        return bytes.ToArray();
    }

    public static string DescribePower(string code) => ProjectorPowerProtocol.Describe(code);

    /// <summary>
    /// Decodes the reply as ASCII, trims CR, LF and spaces from both ends, then removes ACK and NAK
    /// anywhere: ACK, "00", CR gives "00". Null or empty input gives an empty string.
    /// </summary>
    private static string PayloadText(byte[] response)
    {
        if (response == null || response.Length == 0)
        {
            return "";
        }
        var text = Encoding.ASCII.GetString(response);
        return text.Trim('\r', '\n', ' ').Replace("\u0006", "").Replace("\u0015", "");
    }

    /// <summary>
    /// Writes space-separated uppercase hex: the CR0 frame gives 43 52 30 0D.
    /// </summary>
    private static string ToHex(byte[] data)
    {
        if (data == null || data.Length == 0)
        {
            return "(no data)";
        }
        return string.Join(" ", Array.ConvertAll(data, b => b.ToString("X2")));
    }

    /// <summary>
    /// Log form of a reply: control bytes are named, printable ASCII is kept, and other bytes
    /// appear as &lt;XX&gt;.
    /// </summary>
    private static string ToReadable(byte[] data)
    {
        var sb = new StringBuilder();
        foreach (var b in data)
        {
            if (b == 0x0D)
            {
                sb.Append("<CR>");
            }
            else if (b == 0x06)
            {
                sb.Append("<ACK>");
            }
            else if (b == 0x15)
            {
                sb.Append("<NAK>");
            }
            else if (b >= 32 && b < 127)
            {
                sb.Append((char)b);
            }
            else
            {
                sb.Append('<').Append(b.ToString("X2")).Append('>');
            }
        }
        return sb.ToString();
    }
}

// Drives the projector to a target power state and polls until it is
// confirmed. Polls and commands share one serial line, so every exchange is
// serialised on one lock.
internal sealed class ProjectorSupervisor
{
    /// <summary>
    /// Time between status polls in Track; 5 s unless the constructor is given another value.
    /// </summary>
    private readonly int _pollIntervalMs;
    /// <summary>
    /// Time allowed after a send before the same command may be sent again on a checkpoint.
    /// </summary>
    private const int PowerOnCheckpointMs = 30000;
    private const int PowerOffCheckpointMs = 60000;
    /// <summary>
    /// Counts every send, the first included, so a tracking task makes at most two resends.
    /// </summary>
    private const int MaxSends = 3;
    private const int CoolingWaitLimitMs = 180000;
    private readonly Action<string> _log;
    private readonly IProjectorTransport _transport;
    /// <summary>
    /// Guards the operation fields (_cts, _operation, _desiredPowerOn, _target, _generation,
    /// _displayOwned); serial I/O runs outside it.
    /// </summary>
    private readonly object _gate = new();
    // Separate gate for the serial I/O itself: poll and command both hold it.
    private readonly object _ioLock = new();
    /// <summary>
    /// Token source of the current tracking task; that task's finally clears it only if it is still
    /// the current one.
    /// </summary>
    private CancellationTokenSource _cts;
    private Task<bool> _operation;
    private bool? _desiredPowerOn;
    private ProjectorConfig _target;
    // Advances on every new operation and on Cancel, so a caller can tell
    // whether another owner replaced the operation meanwhile.
    private long _generation;
    // The current operation was started by display wake and is cancelled
    // together with it.
    private bool _displayOwned;

    public ProjectorSupervisor(Action<string> log, IProjectorTransport transport, int pollIntervalMs = 5000)
    {
        _log = log;
        _transport = transport;
        _pollIntervalMs = pollIntervalMs;
    }

    /// <summary>
    /// Starts a tracking task for the requested state and cancels any other, unless an identical
    /// request is still running, in which case that task is shared. The returned task's result is
    /// true only when the state was confirmed.
    /// </summary>
    public Task<bool> SetDesired(ProjectorConfig projector, bool powerOn, bool waitForPort, Action onPoweredOn)
    {
        lock (_gate)
        {
            if (IsTracking(powerOn, projector))
            {
                // The work is identical, so keep the running operation, but it
                // no longer ends with the display wake.
                _displayOwned = false;
                return _operation;
            }
            return StartTracking(projector, powerOn, waitForPort, onPoweredOn, null, false);
        }
    }

    /// <summary>
    /// Matches only when the running task is neither finished nor cancelled and has the same
    /// direction, port (case ignored), baud rate and stop bits; Enabled and the callback are not
    /// compared.
    /// </summary>
    private bool IsTracking(bool powerOn, ProjectorConfig config)
    {
        return _cts is { IsCancellationRequested: false } &&
               _operation is { IsCompleted: false } &&
               _desiredPowerOn == powerOn &&
               _target is not null &&
               string.Equals(_target.PortName, config.PortName, StringComparison.OrdinalIgnoreCase) &&
               _target.BaudRate == config.BaudRate &&
               _target.StopBits == config.StopBits;
    }

    // Must be called with _gate held.
    private Task<bool> StartTracking(ProjectorConfig config, bool powerOn, bool waitForPort,
        Action onPoweredOn, string initialCode, bool queriedFirst,
        CancellationToken displayToken = default)
    {
        // Cancelling the previous source makes its Track stop at its next token check, so only the
        // newest task goes on sending; each task disposes its own source.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        // Bumping the generation tells a display-wake check still in flight that its snapshot is
        // stale.
        _generation++;
        _desiredPowerOn = powerOn;
        _target = config;
        _displayOwned = queriedFirst;
        // For display-wake operations the caller's token is registered, and the callback cancels
        // only if this source is still current and no SetDesired has taken the operation over.
        var registration = queriedFirst
            ? displayToken.Register(() =>
            {
                lock (_gate)
                {
                    // Cancel only the exact operation display wake started.
                    if (ReferenceEquals(_cts, cts) && _displayOwned)
                    {
                        cts.Cancel();
                    }
                }
            })
            : default;
        return _operation = Task.Run(() =>
        {
            try
            {
                return Track(config, powerOn, waitForPort, onPoweredOn, cts.Token, initialCode, queriedFirst);
            }
            finally
            {
                // Cleared under the gate and only when unchanged, so an older task finishing never
                // nulls a newer operation's source.
                lock (_gate)
                {
                    if (ReferenceEquals(_cts, cts))
                    {
                        _cts = null;
                    }
                }
                registration.Dispose();
                cts.Dispose();
            }
        });
    }

    // After the display wakes, query the projector first and power it on only
    // when it is not already on and is in a known state.
    public async Task<bool> EnsureOnAfterDisplayWakeAsync(ProjectorConfig config, CancellationToken token, Action onPoweredOn)
    {
        // A disabled config, or one without a port name, does nothing and reports false.
        if (!config.Enabled || string.IsNullOrWhiteSpace(config.PortName))
        {
            return false;
        }

        Task<bool> operation;
        long generation;
        lock (_gate)
        {
            // Generation snapshot: if anything starts or cancels an operation before the status
            // read returns, the check below gives up instead of overriding it.
            generation = _generation;
            // A running ON task with the same settings is simply awaited; a running OFF task takes
            // precedence and the wake does nothing.
            operation = IsTracking(true, config) ? _operation : null;
            if (IsTracking(false, config))
            {
                return false;
            }
        }

        try
        {
            token.ThrowIfCancellationRequested();
            if (operation is not null)
            {
                // WaitAsync lets this caller stop waiting through its own token without cancelling
                // the shared task.
                return await operation.WaitAsync(token);
            }
            // The port wait and status read run on a pool thread, and the read holds the I/O lock
            // so it cannot interleave with a tracking exchange. A null code (port gone or no
            // reply) is classified as Unknown.
            var code = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                if (!_transport.WaitForPort(config, _log, token))
                {
                    return null;
                }
                return RunExclusive(() =>
                {
                    token.ThrowIfCancellationRequested();
                    return _transport.ReadPowerCode(config);
                });
            }, token);
            token.ThrowIfCancellationRequested();
            _log("Display wake projector status: " + Describe(code) + ".");
            var phase = ProjectorPowerProtocol.Classify(code);
            lock (_gate)
            {
                token.ThrowIfCancellationRequested();
                // Another owner changed the power request meanwhile; keep it.
                if (_generation != generation)
                {
                    return false;
                }
                // Already on: returns true without sending anything and without calling
                // onPoweredOn.
                if (phase == ProjectorPowerPhase.On)
                {
                    return true;
                }
                if (phase is ProjectorPowerPhase.Fault or ProjectorPowerPhase.Unknown)
                {
                    // Fault or no usable answer: send nothing this wake cycle.
                    return false;
                }
                // Cooling, warming up or standby start a display-owned ON task seeded with the
                // code just read, so Track sends at once only for standby; cancelling the token
                // later cancels that task too.
                operation = StartTracking(config, true, false, onPoweredOn, code, true, token);
            }
            return await operation.WaitAsync(token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including cancellation of the awaited task, reports false instead of
            // throwing.
            return false;
        }
        catch (Exception ex)
        {
            _log("Display wake projector check failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Stops any tracking task and forgets the target, so the next request of any kind starts
    /// fresh; the generation bump also voids a pending display-wake check.
    /// </summary>
    public void Cancel()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts = null;
            _operation = null;
            _desiredPowerOn = null;
            _displayOwned = false;
            _generation++;
        }
    }

    // Run a single raw transport action under the same serialisation the
    // tracking loop uses. Returns whatever the action returns.
    public T RunExclusive<T>(Func<T> action)
    {
        // A Send whose two tries both time out holds this lock for about 3.6 s, and any waiting
        // poll is delayed that long.
        lock (_ioLock)
        {
            return action();
        }
    }

    /// <summary>
    /// Body of a tracking task: it sends the command unless a display-wake query found Cooling or
    /// WarmingUp, then polls every _pollIntervalMs and returns true at the first poll showing the
    /// target. It resends when the projector idles in the opposite state after cooling or warm-up
    /// has ended or after a checkpoint, up to MaxSends in all. It returns false on a wake-task
    /// fault, the overall limit, the send limit, cancellation or any other exception, and does not
    /// throw.
    /// </summary>
    private bool Track(ProjectorConfig projector, bool powerOn, bool waitForPort, Action onPoweredOn,
        CancellationToken token, string initialCode, bool queriedFirst)
    {
        var command = powerOn ? "C00" : "C01";
        var action = powerOn ? "ON" : "OFF";
        var checkpointMs = powerOn ? PowerOnCheckpointMs : PowerOffCheckpointMs;
        var sends = 0;

        // Every send goes through Op, which keeps the send count and the I/O lock consistent; the
        // count rises before the send, even if the send then throws.
        void Op()
        {
            token.ThrowIfCancellationRequested();
            sends++;
            RunExclusive(() =>
            {
                token.ThrowIfCancellationRequested();
                _transport.Send(projector, command, action, _log);
                return true;
            });
        }

        try
        {
            _log($"Projector {action} on {projector.PortName} at {projector.BaudRate}, 8N{projector.StopBits}. Tracking until {action} is confirmed.");
            if (waitForPort && !_transport.WaitForPort(projector, _log, token))
            {
                _log("Projector " + action + " skipped: serial port did not return.");
                return false;
            }
            // A queried wake state is trusted; only standby gets the command at
            // once. Otherwise the first command is sent immediately.
            var initialPhase = ProjectorPowerProtocol.Classify(initialCode);
            if (!queriedFirst || initialPhase == ProjectorPowerPhase.Standby)
            {
                Op();
            }
            var start = Environment.TickCount64;
            // Overall limit is checkpoint times MaxSends, plus the cooling allowance for ON: 30 s
            // × 3 + 180 s = 270 s for ON and 60 s × 3 = 180 s for OFF.
            var trackUntil = start + checkpointMs * MaxSends +
                (powerOn ? CoolingWaitLimitMs : 0);
            var deadline = start + checkpointMs;
            // Zero marks that no cooling has been seen; a seeded Cooling phase counts from the
            // start.
            long coolingSince = queriedFirst && initialPhase == ProjectorPowerPhase.Cooling ? start : 0;
            var enteredWarmingUp = queriedFirst && initialPhase == ProjectorPowerPhase.WarmingUp;
            string previousCode = null;
            var previousCodeRead = false;
            while (true)
            {
                // Waits one interval before each poll, so the earliest confirmation comes one poll
                // after the send; cancellation during the wait ends the task at once.
                if (token.WaitHandle.WaitOne(_pollIntervalMs))
                {
                    throw new OperationCanceledException(token);
                }
                var code = RunExclusive(() =>
                {
                    token.ThrowIfCancellationRequested();
                    return _transport.ReadPowerCode(projector);
                });
                token.ThrowIfCancellationRequested();
                var phase = ProjectorPowerProtocol.Classify(code);
                // Logs only on a change; the first poll is always logged, even a null, because
                // previousCodeRead starts false.
                if (!previousCodeRead || code != previousCode)
                {
                    _log($"Projector status {Describe(code)}, expected {action}.");
                    previousCode = code;
                    previousCodeRead = true;
                }
                // For OFF, Cooling already counts as reached, so the task ends once the projector
                // begins cooling.
                if (IsReached(powerOn, phase))
                {
                    _log($"Projector {action} confirmed: {Describe(code)}.");
                    if (powerOn)
                    {
                        NotifyPoweredOn(onPoweredOn);
                    }
                    return true;
                }
                // A fault ends tracking only for wake-started tasks; other tasks keep polling
                // until trackUntil.
                if (queriedFirst && phase == ProjectorPowerPhase.Fault)
                {
                    return Fail(action, code, sends);
                }
                var now = Environment.TickCount64;
                if (now >= trackUntil)
                {
                    return Fail(action, code, sends);
                }
                // Cooling and warm-up never send; they only arm the cooling-finished and
                // warm-up-finished triggers below. Cooling cannot reach this point for OFF because
                // it counts as reached.
                if (phase == ProjectorPowerPhase.Cooling)
                {
                    if (coolingSince == 0)
                    {
                        coolingSince = now;
                    }
                }
                else if (phase == ProjectorPowerPhase.WarmingUp)
                {
                    enteredWarmingUp = true;
                }
                else
                {
                    // The projector is idle in the opposite state, so a
                    // replacement command is safe.
                    var elsewhere = powerOn ? phase == ProjectorPowerPhase.Standby : phase == ProjectorPowerPhase.On;
                    string trigger = null;
                    // Worked case for ON: one poll sees Cooling and arms coolingSince, and the
                    // next sees Standby, so the command is resent at once without waiting for the
                    // checkpoint.
                    if (elsewhere && powerOn && coolingSince != 0)
                    {
                        trigger = "cooling finished";
                    }
                    else if (elsewhere && !powerOn && enteredWarmingUp)
                    {
                        trigger = "warm-up finished";
                    }
                    else if (elsewhere && now >= deadline)
                    {
                        trigger = "checkpoint reached";
                    }
                    if (trigger is not null)
                    {
                        if (sends >= MaxSends)
                        {
                            return Fail(action, code, sends);
                        }
                        _log($"Projector {action} not reached ({Describe(code)}, {trigger}). Sending {command} again ({sends + 1}/{MaxSends}).");
                        Op();
                        // Each resend restarts the checkpoint and disarms both triggers.
                        deadline = Environment.TickCount64 + checkpointMs;
                        coolingSince = 0;
                        enteredWarmingUp = false;
                    }
                    else if (now >= deadline)
                    {
                        // Past the checkpoint but not idle in the opposite state, for example
                        // Fault or Unknown: with no sends left tracking fails; otherwise the
                        // checkpoint is only pushed back and no command is sent.
                        if (sends >= MaxSends)
                        {
                            return Fail(action, code, sends);
                        }
                        deadline = now + checkpointMs;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Also reached when Cancel or a newer request cancels the task, or when the display
            // token fires.
            _log("Projector " + action + " tracking stopped: superseded.");
            return false;
        }
        catch (Exception ex)
        {
            _log("Projector " + action + " tracking failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Logs the final state and always returns false, so callers can return its result directly.
    /// </summary>
    private bool Fail(string action, string code, int sends)
    {
        _log($"Projector {action} not confirmed after {sends} command(s): expected {action}, actual {Describe(code)}. Tracking stopped.");
        return false;
    }

    // Called only after a confirmed power-on; an exception from the callback
    // must never tear down the tracking task.
    private void NotifyPoweredOn(Action onPoweredOn)
    {
        try
        {
            onPoweredOn?.Invoke();
        }
        catch (Exception ex)
        {
            _log("Unity front after projector ON failed: " + ex.Message);
        }
    }

    /// <summary>
    /// ON needs On; OFF accepts Cooling or Standby.
    /// </summary>
    private static bool IsReached(bool powerOn, ProjectorPowerPhase phase) =>
        powerOn ? phase == ProjectorPowerPhase.On
                : phase is ProjectorPowerPhase.Cooling or ProjectorPowerPhase.Standby;

    /// <summary>
    /// Log form: the raw code plus its label, or unavailable for null or empty.
    /// </summary>
    private static string Describe(string code) =>
        string.IsNullOrEmpty(code) ? "unavailable" : code + " " + ProjectorPowerProtocol.Describe(code);
}
