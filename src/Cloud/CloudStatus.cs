/*
 * Holds the latest cloud state snapshot and publishes it as "cloud.state" through the notifier.
 * Each change builds a new value from the current one under a lock, and it is published only if it
 * differs from the current one. Republish sends the current snapshot again.
 */
using Welneza.PrintAgent.Contracts;

namespace Welneza.PrintAgent.Core.Cloud;

public sealed class CloudStatus
{
    private readonly AgentNotifier _notifier;
    private readonly object _gate = new();
    /// <summary>
    /// Starting snapshot; it is not published until a change or a Republish.
    /// </summary>
    private CloudStateNotification _current = new("offline", "none", 0, null, null);

    public CloudStatus(AgentNotifier notifier)
    {
        _notifier = notifier;
    }

    public CloudStateNotification Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    public void SetDoorbell(string doorbell) => Update(state => state with { Doorbell = doorbell });

    public void SetToken(string token) => Update(state => state with { Token = token });

    public void SetLastError(string? error) => Update(state => state with { LastError = error });

    public void Update(Func<CloudStateNotification, CloudStateNotification> change)
    {
        lock (_gate)
        {
            var next = change(_current);
            // CloudStateNotification supports with, so == compares by value and an update that
            // changes nothing sends no notification.
            if (next == _current)
                return;

            _current = next;
            // Publishing inside the lock keeps notifications in the same order as the updates.
            _notifier.Publish("cloud.state", next);
        }
    }

    public void Republish()
    {
        lock (_gate)
        {
            _notifier.Publish("cloud.state", _current);
        }
    }
}
