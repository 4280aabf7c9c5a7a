using EvreNix.Activation;
using EvreNix.Core.Activation;
using EvreNix.Core.Workspace;
using Microsoft.Win32;

namespace EvreNix.Windows.Activation;

/// <summary>
/// The update licence check over the offline challenge/grant protocol. The PC shows a challenge
/// bound to this machine; the vendor answers with a grant signed by its private key, which only
/// the vendor's public key verifies. That public key is not part of this project, so every code
/// is refused and updating is never allowed, in every mode.
/// </summary>
public sealed class WindowsUpdateActivationService : IUpdateActivationService
{
    private readonly string _challengePath;
    private readonly string _machineHash;

    private WindowsUpdateActivationService(string directory, string machineHash)
    {
        Directory.CreateDirectory(directory);
        _challengePath = Path.Combine(directory, "challenge.txt");
        _machineHash = machineHash;
    }

    /// <summary>
    /// Outside live mode the state, and a machine identity of its own, live in testDirectory, so a
    /// test run never binds a challenge to the real machine. Live mode keeps the state under the
    /// Talrafen Ai root and binds it to the Windows machine id.
    /// </summary>
    public static IUpdateActivationService Create(string? talrafenRoot, string? testDirectory)
    {
        if (testDirectory is not null)
        {
            Directory.CreateDirectory(testDirectory);
            var identity = Path.Combine(testDirectory, "machine-id.txt");
            if (!File.Exists(identity)) TalrafenWorkspace.AtomicWrite(identity, Guid.NewGuid().ToString("N"), false);
            return new WindowsUpdateActivationService(testDirectory, MachineHash(File.ReadAllText(identity).Trim()));
        }
        if (talrafenRoot is null) throw new InvalidOperationException("ActivationUnavailable");
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machine = key?.GetValue("MachineGuid") as string ?? throw new InvalidOperationException("ActivationUnavailable");
        return new WindowsUpdateActivationService(new TalrafenWorkspace(talrafenRoot).PathFor("data", "EvreNix", "activation"), MachineHash(machine));
    }

    private static string MachineHash(string machineId) => ActivationProtocol.Hash(ActivationProtocol.Purpose + "|" + machineId.ToLowerInvariant());

    public UpdateActivationStatus Status
    {
        get
        {
            var now = DateTimeOffset.UtcNow;
            var challenge = Current(now);
            return new UpdateActivationStatus(false, "ActivationRequired", now, DateTimeOffset.MinValue, "LocalClock",
                challenge ?? "", challenge is null ? null : ActivationProtocol.ReadChallenge(challenge).GeneratedAtUtc + ActivationProtocol.ChallengeLifetime, "");
        }
    }

    /// <summary>The kept challenge while it is valid for this machine and not expired, else null.</summary>
    private string? Current(DateTimeOffset now)
    {
        if (!File.Exists(_challengePath)) return null;
        var code = File.ReadAllText(_challengePath).Trim();
        try
        {
            var challenge = ActivationProtocol.ReadChallenge(code);
            ActivationProtocol.ValidateChallengeTime(challenge, now);
            return challenge.MachineHash == _machineHash ? code : null;
        }
        catch (Exception error) when (error is InvalidDataException or FormatException or System.Text.Json.JsonException) { return null; }
    }

    public void GenerateChallenge()
    {
        var now = DateTimeOffset.Now;
        TalrafenWorkspace.AtomicWrite(_challengePath, ActivationProtocol.CreateChallenge(_machineHash, now, (int)now.Offset.TotalMinutes), true);
    }

    public Task RefreshAsync() => Task.CompletedTask;

    public Task ActivateAsync(string code)
    {
        if (Current(DateTimeOffset.UtcNow) is null) return Task.FromException(new InvalidOperationException("ActivationChallengeRequired"));
        // A grant is accepted only with a signature the vendor's public key verifies; that key is
        // not in this project, so no code is accepted.
        return Task.FromException(new InvalidDataException("ActivationCodeRejected"));
    }

    /// <summary>Updating needs a verified grant, and none can be verified here: always refuses.</summary>
    public Task EnsureCanUpdateAsync(CancellationToken cancellationToken) => cancellationToken.IsCancellationRequested
        ? Task.FromCanceled(cancellationToken)
        : Task.FromException(new InvalidOperationException("ActivationRequired"));
}
