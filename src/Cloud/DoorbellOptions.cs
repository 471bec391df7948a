namespace Welneza.PrintAgent.Core.Cloud;

/// <summary>
/// The doorbell's clocks and knobs as values, so tests drive them with a fake TimeProvider and
/// millisecond timeouts instead of minute-long waits.
/// </summary>
public sealed class DoorbellOptions
{
    /// <summary>How long a silent notify is allowed before we time the connection out.</summary>
    public TimeSpan Watchdog { get; init; } = TimeSpan.FromSeconds(65);

    /// <summary>
    /// Alive at least this long counts as HEALTHY: a later close is a NEW failure streak with
    /// the backoff reset to its initial 1 s. Anything closing sooner counts toward the "broken"
    /// streak — so a server that accepts and closes never resets the backoff and never floods.
    /// </summary>
    public TimeSpan HealthyAfter { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Backoff starts here and doubles on each broken-streak failure.</summary>
    public TimeSpan InitialBackoff { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Backoff ceiling for the broken-streak growth.</summary>
    public TimeSpan MaxBackoff { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Consecutive broken failures (no healthy life between them) before falling to poll mode.</summary>
    public int BrokenBeforeFallback { get; init; } = 3;

    /// <summary>Poll-mode backstop between checks.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>How long poll mode lasts before the doorbell tries to reconnect.</summary>
    public TimeSpan PollingPeriod { get; init; } = TimeSpan.FromMinutes(30);

    /// <summary>Per-poll timeout — well under the watchdog so a hung poll cannot starve it either.</summary>
    public TimeSpan PollTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// On <c>auth_revoked</c>, a cached token with less life left than this is refreshed before the
    /// next attempt.
    /// </summary>
    public TimeSpan RevokedRefreshBelow { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>On the first evaluation after a start, an announcement at most this old is still published.</summary>
    public TimeSpan FreshAttention { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>Dedupe memory across doorbell/poll/resume triggers.</summary>
    public int AttentionMemory { get; init; } = 50;

    /// <summary>Multiplier on the reconnect backoff, 0.8–1.2 by default. Injected so tests pin 1.0.</summary>
    public Func<double> Jitter { get; init; } = static () => 0.8 + Random.Shared.NextDouble() * 0.4;
}
