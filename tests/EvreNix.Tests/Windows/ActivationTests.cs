/*
 * Tests for the update activation service that keeps its state in a directory. A challenge can be
 * generated and is read back by a new service instance on the same directory. That challenge is
 * tied to the machine identity file. No code the test can build unlocks updates.
 */
using EvreNix.Activation;
using EvreNix.Windows.Activation;
using Xunit;

namespace EvreNix.Tests.Windows;

public sealed class ActivationTests : WindowsKit
{
    [Fact]
    public async Task ChallengeIsCreatedAndKeptAndEveryCodeIsRefused()
    {
        var directory = Path.Combine(Root, "activation-test");
        var activation = WindowsUpdateActivationService.Create(null, directory);
        // Before any challenge exists, activating is refused as an invalid operation and not as
        // bad data.
        await Assert.ThrowsAsync<InvalidOperationException>(() => activation.ActivateAsync("VMA1.e30.AA"));

        activation.GenerateChallenge();
        // A second instance on the same directory reports the challenge, so the challenge was
        // written to disk and not only held in memory.
        var status = WindowsUpdateActivationService.Create(null, directory).Status;
        var challenge = ActivationProtocol.ReadChallenge(status.Challenge);
        Assert.Equal(ActivationProtocol.Purpose, challenge.Purpose);
        // The reported expiry equals the decoded challenge's generation time plus the fixed
        // lifetime.
        Assert.Equal(challenge.GeneratedAtUtc + ActivationProtocol.ChallengeLifetime, status.ChallengeExpiresUtc);
        Assert.False(status.CanUpdate);
        Assert.Equal(DateTimeOffset.MinValue, status.DeadlineUtc);

        // This code has the expected prefix and two encoded 64-byte parts, so it gets past the
        // shape check and is refused as invalid data.
        await Assert.ThrowsAsync<InvalidDataException>(() => activation.ActivateAsync("VMA1." + ActivationProtocol.Encode(new byte[64]) + "." + ActivationProtocol.Encode(new byte[64])));
        await Assert.ThrowsAsync<InvalidOperationException>(() => activation.EnsureCanUpdateAsync(CancellationToken.None));
    }

    [Fact]
    public void ChallengeIsBoundToTheMachineIdentity()
    {
        var directory = Path.Combine(Root, "activation-test");
        var activation = WindowsUpdateActivationService.Create(null, directory);
        activation.GenerateChallenge();
        Assert.NotEmpty(activation.Status.Challenge);
        // Another machine identity: the kept challenge no longer counts.
        File.WriteAllText(Path.Combine(directory, "machine-id.txt"), Guid.NewGuid().ToString("N"));
        Assert.Empty(WindowsUpdateActivationService.Create(null, directory).Status.Challenge);

        // Live mode without a Talrafen Ai root has no place for its state.
        Assert.Throws<InvalidOperationException>(() => WindowsUpdateActivationService.Create(null, null));
    }
}
