namespace Welneza.PrintAgent.Core.Cloud;

/// <summary>Hands out the Firebase ID token; FirebaseTokenManager is the one source.</summary>
public interface IIdTokenSource
{
    IdTokenSnapshot? Current { get; }

    Task<IdTokenSnapshot?> GetAsync(bool forceRefresh, CancellationToken cancellationToken);
}

/// <summary>The claims the agent reads from an ID token.</summary>
public sealed record IdTokenClaims(string? ShopId, string? ShopUserId, string? Role);

/// <summary>Asks for a job sync; never blocks.</summary>
public interface ISyncTrigger
{
    void Signal(string reason);
}

/// <summary>How one doorbell attempt ended, as the reconnect loop counts it.</summary>
public enum DoorbellOutcome
{
    Healthy,
    Broken,
    Unreachable,
    Fatal,
}

/// <summary>One server-sent event: its type and data.</summary>
public sealed record SseEvent(string Event, string Data);
