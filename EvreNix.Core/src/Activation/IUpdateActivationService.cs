namespace EvreNix.Core.Activation;

public interface IUpdateActivationService
{
    UpdateActivationStatus Status { get; }
    void GenerateChallenge();
    Task RefreshAsync();
    Task ActivateAsync(string code);
    /// <summary>Throws when updating is not allowed.</summary>
    Task EnsureCanUpdateAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Fallback when update activation cannot be set up: updating is never allowed.
/// </summary>
public sealed class UnavailableUpdateActivationService : IUpdateActivationService
{
    public UpdateActivationStatus Status { get; } = new(false, "ActivationUnavailable", DateTimeOffset.UtcNow, DateTimeOffset.MinValue, "LocalClock", "", null, "");
    public void GenerateChallenge() => throw new InvalidOperationException("ActivationUnavailable");
    public Task RefreshAsync() => Task.FromException(new InvalidOperationException("ActivationUnavailable"));
    public Task ActivateAsync(string code) => Task.FromException(new InvalidOperationException("ActivationUnavailable"));
    public Task EnsureCanUpdateAsync(CancellationToken cancellationToken) => Task.FromException(new InvalidOperationException("ActivationUnavailable"));
}
