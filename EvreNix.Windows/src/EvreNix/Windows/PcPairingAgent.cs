/*
 * Stores a controller pairing (device id, random host id, random bearer token) encrypted with
 * DPAPI for the current user, confirms it with a cloud service, and runs a background loop that
 * posts this PC's power state. Pairing first reads the controller's device id from a local
 * hotspot; PairAsync then saves unconfirmed credentials before posting the code, so a retry for
 * the same device reuses the same host id and token. Every credential change goes through
 * ChangeAsync, one at a time. Once credentials are confirmed and enabled, StartReporting launches
 * ReportAsync, which ObserveSleep and ObserveShutdown feed through a one-slot channel.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Windows.Forms;
using EvreNix.Core.Workspace;

namespace EvreNix.Windows;

/// <summary>
/// Owns the stored pairing credentials and the background loop that reports power state. Changes to
/// the credentials run one at a time behind _changeLock.
/// </summary>
public sealed class PcPairingAgent : IDisposable
{
    private readonly string? _path;
    private readonly string _protectedDirectory;
    private readonly HttpClient _cloud;
    private readonly HttpClient _hotspot;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SemaphoreSlim _changeLock = new(1);
    private Credentials? _credentials;
    /// <summary>
    /// Null whenever no loop should accept signals; volatile because ObserveSleep and
    /// ObserveShutdown read it from other threads without taking the lock.
    /// </summary>
    private volatile Channel<PowerReport>? _signals;
    /// <summary>
    /// Last outcome written by the report loop; StatusKey shows it only while credentials are
    /// confirmed and enabled.
    /// </summary>
    private volatile string _reportedStatus = "PcPairWaiting";
    private CancellationTokenSource? _reportStop;
    private Task? _reportLoop;
    /// <summary>
    /// Set when the stored file existed but could not be read or validated; any successful Save
    /// clears it.
    /// </summary>
    private bool _loadFailed;

    public bool Available => _path is not null;
    public string? DeviceId => _credentials?.DeviceId;
    public bool IsPaired => _credentials?.Confirmed == true;
    public bool IsEnabled => _credentials is { Confirmed: true, Enabled: true };

    /// <summary>
    /// Checked in order: confirmed and enabled shows the loop's status, confirmed alone is paused,
    /// unconfirmed saved credentials are pending, and a load failure shows only when nothing was
    /// loaded.
    /// </summary>
    public string StatusKey => Available
        ? _credentials is { Confirmed: true, Enabled: true } ? _reportedStatus
          : _credentials is { Confirmed: true } ? "PcPairPaused"
          : _credentials is not null ? "PcPairPending"
          : _loadFailed ? "PcPairStorageError" : "PcPairNotBound"
        : "PcPairUnavailable";

    /// <summary>
    /// The cloud client uses the system proxy; the hotspot client, on a local address, bypasses it
    /// and has a shorter timeout.
    /// </summary>
    public PcPairingAgent(string? dataDirectory, string protectedDirectory)
        : this(dataDirectory, protectedDirectory,
            Client("https://cloud.example/", TimeSpan.FromSeconds(5), true),
            Client("http://192.168.4.1/", TimeSpan.FromSeconds(3), false)) { }

    internal PcPairingAgent(string? dataDirectory, string protectedDirectory, HttpClient cloud, HttpClient hotspot)
    {
        _cloud = cloud;
        _hotspot = hotspot;
        _protectedDirectory = protectedDirectory;
        // A null data directory leaves _path null, so Available is false and every change or
        // hotspot read throws PcPairUnavailable.
        if (dataDirectory is null) return;
        _path = Path.Combine(dataDirectory, "pc-pairing.dat");
        try
        {
            WindowsManagerService.ValidateDataDirectory(_path, _protectedDirectory);
            if (!File.Exists(_path)) return;
            // Uses the same entropy and user scope as Save; a file written by another user or with
            // other entropy throws CryptographicException, which the catch below turns into a
            // storage error.
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            try
            {
                var value = JsonSerializer.Deserialize<Credentials>(plain);
                // Each field is checked against the same patterns the generated values satisfy;
                // any mismatch is treated like a corrupt file.
                if (value is null || !DeviceIdPattern.IsMatch(value.DeviceId ?? "")
                    || !HostIdPattern.IsMatch(value.HostId ?? "") || !TokenPattern.IsMatch(value.Token ?? ""))
                    throw new InvalidDataException();
                _credentials = value;
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or CryptographicException
            or JsonException or InvalidOperationException or InvalidDataException) { _loadFailed = true; }
    }

    /// <summary>
    /// Redirects and cookies are off, and a response larger than 16 KiB fails instead of being
    /// buffered.
    /// </summary>
    private static HttpClient Client(string address, TimeSpan timeout, bool useProxy) => new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseProxy = useProxy,
    })
    {
        BaseAddress = new(address),
        Timeout = timeout,
        MaxResponseContentBufferSize = 16 * 1024,
    };

    /// <summary>
    /// Resumes reporting only if loaded credentials are already confirmed and enabled; otherwise
    /// StartReporting returns without effect.
    /// </summary>
    public void Start() => StartReporting();

    /// <summary>
    /// Runs outside _changeLock; any non-success status or a body without a string device_id
    /// matching DeviceIdPattern throws PcPairHotspotError, while a body that is not JSON surfaces
    /// as JsonException from Parse.
    /// </summary>
    public async Task<string> ReadControllerAsync()
    {
        RequireAvailable();
        using var response = await _hotspot.GetAsync("status", _lifetime.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new PcPairingException("PcPairHotspotError");
        using var document = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(_lifetime.Token).ConfigureAwait(false));
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("device_id", out var value)
            || value.ValueKind != JsonValueKind.String
            || value.GetString() is not { } deviceId
            || !DeviceIdPattern.IsMatch(deviceId))
            throw new PcPairingException("PcPairHotspotError");
        return deviceId;
    }

    public Task PairAsync(string deviceId, string code) => ChangeAsync(async () =>
    {
        deviceId = deviceId.Trim();
        code = code.Trim();
        if (!DeviceIdPattern.IsMatch(deviceId)) throw new PcPairingException("PcPairInvalidDevice");
        if (!CodePattern.IsMatch(code)) throw new PcPairingException("PcPairInvalidCode");
        // A confirmed pairing must be removed with ForgetAsync before pairing again.
        if (IsPaired) throw new PcPairingException("PcPairConflict");

        // Unconfirmed credentials for the same device are reused; otherwise 32 random bytes give a
        // 64-character lowercase hex token matching TokenPattern, and Guid format "N" gives 32 hex
        // characters matching HostIdPattern.
        var pending = _credentials is { } existing && existing.DeviceId == deviceId
            ? existing
            : new Credentials(
                deviceId,
                Guid.NewGuid().ToString("N"),
                Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
                false, false);
        // Saved before sending, so a failed or lost request can be retried with the same host id
        // and token.
        if (!ReferenceEquals(pending, _credentials)) Save(pending);

        using var response = await SendAsync("api/pc/pair", pending, new
        {
            device_id = deviceId,
            code,
            host_id = pending.HostId,
            host_name = Environment.MachineName,
            agent_version = ManagedRelease.ManagerVersion,
        }, _lifetime.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new PcPairingException(response.StatusCode switch
            {
                HttpStatusCode.Forbidden => "PcPairCodeRejected",
                HttpStatusCode.TooManyRequests => "PcPairCodeLocked",
                HttpStatusCode.Conflict => "PcPairConflict",
                _ => "PcPairCloudError",
            });
        }
        // Only a success response marks the pairing confirmed and enabled and starts reporting.
        Save(pending with { Confirmed = true, Enabled = true });
        StartReporting();
    });

    public Task SetEnabledAsync(bool enabled) => ChangeAsync(async () =>
    {
        // Does nothing when not paired or when already in the requested state.
        if (_credentials is not { Confirmed: true } current || current.Enabled == enabled) return;
        Save(current with { Enabled = enabled });
        // Stopping awaits the loop, so no state post is sent after this returns.
        if (enabled) StartReporting();
        else await StopReportingAsync().ConfigureAwait(false);
    });

    public Task ForgetAsync() => ChangeAsync(async () =>
    {
        // Deletes the file and clears credentials first; the loop keeps its own captured copy
        // until it is cancelled.
        Save(null);
        await StopReportingAsync().ConfigureAwait(false);
    });

    private async Task ChangeAsync(Func<Task> action)
    {
        RequireAvailable();
        // Waits with the lifetime token, so callers still queued when Dispose runs get
        // OperationCanceledException.
        await _changeLock.WaitAsync(_lifetime.Token).ConfigureAwait(false);
        try { await action().ConfigureAwait(false); }
        finally { _changeLock.Release(); }
    }

    private void RequireAvailable()
    {
        if (!Available) throw new PcPairingException("PcPairUnavailable");
        _lifetime.Token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Writes to a uniquely named temporary file and moves it over the target, so a failed write
    /// leaves the previous file intact; _credentials changes only after the disk step succeeds.
    /// </summary>
    private void Save(Credentials? settings)
    {
        // Rechecked on every write, not only at construction.
        WindowsManagerService.ValidateDataDirectory(_path!, _protectedDirectory);
        if (settings is null) File.Delete(_path!);
        else
        {
            var temporary = $"{_path}.{Guid.NewGuid():N}.tmp";
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(settings);
            try
            {
                File.WriteAllBytes(temporary, ProtectedData.Protect(
                    data, Entropy, DataProtectionScope.CurrentUser));
                File.Move(temporary, _path!, true);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(data);
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        _credentials = settings;
        _loadFailed = false;
    }

    private void StartReporting()
    {
        // No second loop while one exists, including one that ended after a revocation, and none
        // after Dispose.
        if (!IsEnabled || _reportLoop is not null || _lifetime.IsCancellationRequested) return;
        _reportedStatus = "PcPairWaiting";
        // One slot with DropOldest keeps only the newest signal: suspending followed by online
        // before the loop reads leaves only online.
        var signals = Channel.CreateBounded<PowerReport>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
        });
        var stop = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Captured so the loop keeps posting with these values even after _credentials changes.
        var credentials = _credentials!;
        _signals = signals;
        _reportStop = stop;
        _reportLoop = Task.Run(() => ReportAsync(credentials, signals.Reader, stop.Token));
    }

    private async Task StopReportingAsync()
    {
        // Cleared first so signals are ignored while the loop winds down; the token source is
        // disposed only after the loop has finished using it.
        _signals = null;
        var stop = _reportStop;
        if (stop is null) return;
        stop.Cancel();
        await _reportLoop!.ConfigureAwait(false);
        stop.Dispose();
        _reportStop = null;
        _reportLoop = null;
    }

    public void ObserveSleep(bool suspending)
    {
        var signals = _signals;
        // A suspending report lasts 90 seconds; if no online signal follows, the loop falls back
        // to online once that deadline passes.
        signals?.Writer.TryWrite(suspending
            ? new("suspending", DateTimeOffset.UtcNow.AddSeconds(90))
            : new("online"));
    }

    /// <summary>
    /// Returns null when no loop accepts signals; otherwise the task becomes true on a success
    /// response to the shutting_down post, and false on a failed attempt or when the loop ends
    /// first.
    /// </summary>
    public Task<bool>? ObserveShutdown()
    {
        var signals = _signals;
        if (signals is null) return null;
        var attempt = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        signals.Writer.TryWrite(new("shutting_down", DateTimeOffset.UtcNow.AddSeconds(30), attempt));
        return attempt.Task;
    }

    /// <summary>
    /// Posts the current state, then waits up to 15 seconds for a new signal; a timeout re-sends
    /// the same state. Example: suspending at t=0 is re-sent about every 15 seconds until t+90,
    /// then online is sent.
    /// </summary>
    private async Task ReportAsync(Credentials credentials, ChannelReader<PowerReport> signals, CancellationToken token)
    {
        PowerReport pending = new PowerReport("online");
        while (!token.IsCancellationRequested)
        {
            if (pending.ValidUntil is { } deadline && deadline <= DateTimeOffset.UtcNow)
                pending = new("online");
            try
            {
                using var response = await SendAsync("api/pc/state", credentials, new
                {
                    state = pending.State,
                    agent_version = ManagedRelease.ManagerVersion,
                }, token).ConfigureAwait(false);
                _reportedStatus = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => "PcPairRevoked",
                    _ when response.IsSuccessStatusCode => "PcPairReporting",
                    _ => "PcPairRetrying",
                };
                // TrySetResult succeeds only once, so re-sending the same report after its first
                // attempt leaves the caller's result unchanged.
                pending.Attempt?.TrySetResult(response.IsSuccessStatusCode);
                // On revocation the loop stops, but _reportLoop stays set, so no new loop starts
                // until SetEnabledAsync(false) or ForgetAsync runs StopReportingAsync.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _signals = null;
                    break;
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception error) when (error is HttpRequestException or IOException or OperationCanceledException)
            {
                // An HttpClient timeout arrives as OperationCanceledException while the loop token
                // is not cancelled, so it counts as a retry.
                _reportedStatus = "PcPairRetrying";
                pending.Attempt?.TrySetResult(false);
            }
            // The timeout ends only this wait; cancelling the loop token also cancels it, and the
            // while condition then exits.
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
            try
            {
                wait.CancelAfter(TimeSpan.FromSeconds(15));
                pending = await signals.ReadAsync(wait.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
        }
        // A shutting_down report still in flight or queued when the loop ends counts as not sent,
        // so no caller waits on it for ever.
        pending.Attempt?.TrySetResult(false);
        while (signals.TryRead(out var queued)) queued.Attempt?.TrySetResult(false);
    }

    /// <summary>
    /// The caller owns and must dispose the returned response.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        string path, Credentials credentials, object data, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(data),
        };
        request.Headers.Authorization = new("Bearer", credentials.Token);
        return await _cloud.SendAsync(request, token).ConfigureAwait(false);
    }

    public void Dispose()
    {
        _signals = null;
        // Cancels any report loop through its linked token and makes later changes throw.
        _lifetime.Cancel();
        _cloud.Dispose();
        _hotspot.Dispose();
    }

    /// <summary>
    /// Must match the value used when the file was written, or Unprotect fails and loading reports
    /// a storage error.
    /// </summary>
    private static readonly byte[] Entropy = "EvreNix PC pairing v1"u8.ToArray();
    /// <summary>
    /// \A and \z anchor the whole string, so a trailing newline fails; ids start alphanumeric and
    /// are 1 to 64 characters long.
    /// </summary>
    private static readonly Regex DeviceIdPattern = new(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,63}\z");
    /// <summary>
    /// Exactly ten ASCII digits.
    /// </summary>
    private static readonly Regex CodePattern = new(@"\A[0-9]{10}\z");
    private static readonly Regex HostIdPattern = new(@"\A[0-9a-f]{32}\z");
    private static readonly Regex TokenPattern = new(@"\A[0-9a-f]{64}\z");

    private sealed record Credentials(
        string DeviceId, string HostId, string Token, bool Confirmed, bool Enabled);

    private sealed record PowerReport(
        string State, DateTimeOffset? ValidUntil = null, TaskCompletionSource<bool>? Attempt = null);
}
