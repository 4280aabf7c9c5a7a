/*
 * Immutable record reporting whether an update may proceed, with its state, effective and deadline
 * times, time source and a challenge with optional expiry.
 */
namespace EvreNix.Core.Activation;

public sealed record UpdateActivationStatus(
    bool CanUpdate,
    string State,
    DateTimeOffset EffectiveUtc,
    DateTimeOffset DeadlineUtc,
    string TimeSource,
    string Challenge,
    DateTimeOffset? ChallengeExpiresUtc,
    string NextActivationDate);
