namespace Welneza.PrintAgent.Core.Cloud;

public sealed partial class DoorbellClient {
  /// <summary>
  /// One connection attempt. The seq lets a forced close ("auth_revoked", a wake) and
  /// the final classification in <see cref="StreamOnceAsync"/> agree on which one stream
  /// ended: the attempt's own cancellation token carries no reason by itself, and
  /// classifying the newly-current connection instead would miss the revocation.
  /// </summary>
  /// <remarks>
  /// LastEventAt is a <see cref="TimeProvider.GetTimestamp"/> value.
  /// </remarks>
  private sealed class Connection {
    private readonly CancellationTokenSource _cts;
    private long _lastEventAt;
    private string? _endReason;

    /// <summary>
    /// startedAt seeds the silence clock so the watchdog counts from the attempt's start until the
    /// first event.
    /// </summary>
    public Connection(int seq, CancellationTokenSource cts, long startedAt) {
      Seq = seq;
      _cts = cts;
      _lastEventAt = startedAt;
    }

    public int Seq { get; }

    /// <summary>
    /// The first put/patch landed; until then the attempt has shown no health evidence.
    /// </summary>
    public bool GotData { get; set; }

    public CancellationToken Token => _cts.Token;

    /// <summary>
    /// Interlocked because the reader and the watchdog touch this from different threads.
    /// </summary>
    public long LastEventAt => Interlocked.Read(ref _lastEventAt);

    /// <summary>Why this connection ended on its own (forced endings pass their own).</summary>
    public string? EndReason => Volatile.Read(ref _endReason);

    public void Touch(long timestamp) => Interlocked.Exchange(ref _lastEventAt, timestamp);

    /// <summary>First ending wins, and only while nothing else has.</summary>
    public void End(string reason) =>
      Interlocked.CompareExchange(ref _endReason, reason, comparand: null);

    /// <summary>Forces the attempt to end for <paramref name="reason"/>.</summary>
    public void Close(string reason) {
      // The reason is recorded before cancelling so the classification that cancellation triggers
      // already sees it.
      End(reason);
      try {
        _cts.Cancel();
      } catch (ObjectDisposedException) {
        // A forced close racing the connection's own end: its reason is already fixed.
      }
    }
  }
}
