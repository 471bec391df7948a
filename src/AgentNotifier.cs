namespace Welneza.PrintAgent.Core;

/// <summary>
/// Hands notifications (cloud.state, board.changed, …) to the pipe server's clients. Publish never
/// blocks or throws into its caller: CloudStatus calls it under a lock.
/// </summary>
public sealed class AgentNotifier
{
    /// <summary>Raised for each notification; the pipe server queues it for every client.</summary>
    public event Action<string, object?>? Published;

    public void Publish(string method, object? payload)
    {
        try
        {
            Published?.Invoke(method, payload);
        }
        catch (Exception error)
        {
            AgentTrace.Write($"notification failed method={method} error={error.GetType().Name}: {error.Message}");
        }
    }
}
