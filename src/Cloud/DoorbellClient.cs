using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mime;
using System.Text.Json;
using System.Text.Json.Nodes;

using Welneza.PrintAgent.Contracts;

namespace Welneza.PrintAgent.Core.Cloud;

/// <summary>
/// The agent's dedicated 24/7 socket: one authenticated SSE stream on
/// <c>/doorbell/{shopId}.json</c>, kept while there is a signed-in shop.
/// Intent only: it says "look, the board may have changed"; the
/// state that matters is read with reads. Reconnect with capped backoff + jitter,
/// fetching a token on every attempt; repeated broken attempts fall back to polling.
/// </summary>
public sealed partial class DoorbellClient {
  private readonly AgentCloudContext _context;
  private readonly IIdTokenSource _tokens;
  private readonly ISyncTrigger _sync;
  private readonly AgentNotifier _notifier;
  private readonly CloudStatus _status;
  private readonly HttpClient _http;
  private readonly TimeProvider _time;
  private readonly DoorbellOptions _options;
  private readonly Action<string>? _log;

  // Read/written only under _gate.
  private DoorbellTarget? _target;
  private CancellationTokenSource? _runCts;

  private readonly object _gate = new();
  private readonly AsyncSignal _wake = new();
  private readonly AsyncSignal _renewed = new();
  private Connection? _connection;
  private int _connectionSeq;
  private JsonNode? _value;
  private bool _evaluatedSinceStart;
  private double _lastWorkAt;
  private double _lastBoardAt;
  private readonly Queue<string> _attentionOrder = new();
  private readonly HashSet<string> _attentionSeen = new(StringComparer.Ordinal);
  private bool _forceRefreshNext;

  public DoorbellClient(
    AgentCloudContext context,
    IIdTokenSource tokens,
    ISyncTrigger sync,
    AgentNotifier notifier,
    CloudStatus status,
    HttpClient http,
    TimeProvider? time = null,
    DoorbellOptions? options = null,
    Action<string>? log = null
  ) {
    _context = context;
    _tokens = tokens;
    _sync = sync;
    _notifier = notifier;
    _status = status;
    _http = http;
    _time = time ?? TimeProvider.System;
    _options = options ?? new DoorbellOptions();
    _log = log;
    _target = DoorbellTarget.From(context);

    // Subscribing in the constructor ties this client's lifetime to the context's; nothing here
    // unsubscribes.
    context.Changed += OnContextChanged;
    context.SessionRenewed += OnSessionRenewed;
  }

  /// <summary>Test seam: fires once per event the loop has handled.</summary>
  internal event Action<string>? EventHandled;

  /// <summary>
  /// Kick the loop awake right now. <paramref name="closeStream"/> also
  /// closes an open stream for a fresh attempt. Never blocks.
  /// </summary>
  public void Wake(string reason, bool closeStream) {
    // Set the signal first so a loop waiting on backoff or polling wakes even when no stream is
    // open.
    _log?.Invoke($"doorbell wake reason={reason} closeStream={closeStream}");
    _wake.Set();
    if (!closeStream) {
      return;
    }

    Connection? connection;
    // Only the reference is read under the lock; Close runs outside it so cancellation callbacks
    // cannot re-enter _gate.
    lock (_gate) {
      connection = _connection;
    }
    connection?.Close("wake");
  }

  /// <summary>Launches the loop; it ends only when <paramref name="stop"/> does.</summary>
  public async Task RunAsync(CancellationToken stop) {
    while (!stop.IsCancellationRequested) {
      CancellationTokenSource run;
      DoorbellTarget? target;
      lock (_gate) {
        target = _target;
        // A fresh linked source per pass lets a target change cancel just this pass while stop
        // still ends the whole loop.
        run = _runCts = CancellationTokenSource.CreateLinkedTokenSource(stop);
      }

      try {
        if (target is null) {
          // Nobody is signed in: idle until the next target change wakes us.
          _status.SetDoorbell("offline");
          // Waits until OnContextChanged cancels the run source; the continue then rereads
          // _target.
          await Task.Delay(Timeout.InfiniteTimeSpan, _time, run.Token).ConfigureAwait(false);
          continue;
        }

        // Reset before the attempt so only a renewal that arrives after this start ends the later
        // wait.
        _renewed.Reset();
        StartFresh();
        _log?.Invoke($"doorbell start shopId={target.ShopId}");
        await RunTargetAsync(target, run.Token).ConfigureAwait(false);
        _status.SetDoorbell("offline");
        _log?.Invoke("doorbell stopped until a new session");
        // Wait for a renewed session (or a target change) before trying again, so a
        // rejected session does not become a tight loop.
        await _renewed.WaitAsync(run.Token).ConfigureAwait(false);
      } catch (Exception) when (run.IsCancellationRequested) {
        // Target change (or Stop): loop around and restart with the new target.
      } catch (Exception ex) {
        _log?.Invoke($"doorbell loop failed: {ex}");
        _status.SetDoorbell("offline");
        try {
          // Waits the full MaxBackoff after an unexpected failure so a repeating fault cannot
          // spin.
          await Task.Delay(_options.MaxBackoff, _time, run.Token).ConfigureAwait(false);
        } catch (OperationCanceledException) {
          // Stopping.
        }
      } finally {
        run.Dispose();
      }
    }

    _status.SetDoorbell("offline");
    _log?.Invoke("doorbell closed");
  }

  private void OnContextChanged() {
    CancellationTokenSource? run;
    DoorbellTarget? target = DoorbellTarget.From(_context);
    lock (_gate) {
      // Record equality compares url and shop, so an unrelated context change keeps the running
      // stream.
      if (target == _target) {
        return;
      }

      _target = target;
      run = _runCts;
    }

    _log?.Invoke(target is null ? "doorbell target cleared" : "doorbell target shopId=" + target.ShopId);
    // Cancel runs registered callbacks synchronously; running it on the pool keeps them off the
    // event raiser's thread.
    Task.Run(() => {
      run?.Cancel();
    });
  }

  private void OnSessionRenewed() {
    // Setting both ends the post-rejection wait and also cuts short any backoff or polling delay.
    _renewed.Set();
    _wake.Set();
  }
}
