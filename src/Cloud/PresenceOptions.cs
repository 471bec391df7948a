/*
 * Holds three timing settings for a heartbeat loop; each is a TimeSpan that can only be set at
 * initialization and otherwise keeps its default.
 */
using System;
using Welneza.PrintAgent.Contracts;

namespace Welneza.PrintAgent.Core.Cloud;

/// <summary>Tunables for the heartbeat loop.</summary>
public sealed class PresenceOptions
{
    public TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan RetryAfterFailure { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(15);
}
