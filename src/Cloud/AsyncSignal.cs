/*
 * A resettable awaitable signal. Set completes the shared pending task, and waiters take that task
 * under the lock and wake on it. After a successful wait, Reset swaps in a fresh task so the next
 * wait blocks until Set is called again.
 */
namespace Welneza.PrintAgent.Core.Cloud;

internal sealed class AsyncSignal
{
    /// <summary>
    /// RunContinuationsAsynchronously stops awaiting code from running inline on the thread calling
    /// Set while it still holds _gate.
    /// </summary>
    private static TaskCompletionSource Create() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _gate = new();
    private TaskCompletionSource _pending = Create();
    public void Set()
    {
        lock (_gate)
        {
            _pending.TrySetResult();
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            // Only a completed task is replaced, so a Reset before any Set leaves current waiters
            // on the same task.
            if (_pending.Task.IsCompleted)
                _pending = Create();
        }
    }

    public async Task WaitAsync(CancellationToken cancellationToken)
    {
        Task signal;

        lock (_gate)
        {
            signal = _pending.Task;
        }

        await signal.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Resetting after waking consumes the signal, so the next wait blocks until another Set.
        Reset();
    }

    public async Task<bool> WaitAsync(TimeSpan timeout, TimeProvider time, CancellationToken cancellationToken)
    {
        Task signal;

        lock (_gate)
        {
            signal = _pending.Task;
        }

        if (!signal.IsCompleted)
        {
            using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var delay = Task.Delay(timeout, time, delayCts.Token);

            await Task.WhenAny(signal, delay).ConfigureAwait(false);
            // Cancelling the linked source stops the delay timer when the signal wins the race.
            delayCts.Cancel();
        }

        // Cancellation wins even if the signal also completed.
        cancellationToken.ThrowIfCancellationRequested();

        // On timeout nothing is reset, so a later Set still wakes the next waiter.
        if (!signal.IsCompleted)
            return false;

        Reset();
        return true;
    }
}
