/*
 * Runs the doorbell for one target. RunTargetAsync alternates stream attempts with a timed polling
 * window, and StreamOnceAsync hands each stream event to HandleEvent. Once a connection has ended,
 * Classify turns it into an outcome. HandleEvent communicates with the next attempt through
 * _forceRefreshNext, which forces the next token fetch to refresh. The shared _wake signal can cut
 * any backoff or poll wait short.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Welneza.PrintAgent.Core.Cloud;

public sealed partial class DoorbellClient {
  /// <summary>
  /// Returns only on a Fatal outcome, from either the stream or a poll; outer cancellation throws
  /// instead. Either way, RunAsync then decides whether to wait for a renewed session or restart.
  /// </summary>
  private async Task RunTargetAsync(DoorbellTarget target, CancellationToken cancellationToken) {
    TimeSpan backoff = _options.InitialBackoff;
    int broken = 0;
    long? pollingSince = null;

    while (true) {
      cancellationToken.ThrowIfCancellationRequested();

      // While inside the polling window, it polls once per PollInterval. Once PollingPeriod has
      // elapsed since the window opened, it goes back to trying the stream.
      if (pollingSince is { } since) {
        if (_time.GetElapsedTime(since) < _options.PollingPeriod) {
          _status.SetDoorbell("polling");
          if (await PollOnceAsync(target, cancellationToken).ConfigureAwait(false) == DoorbellOutcome.Fatal) {
            return;
          }

          await _wake.WaitAsync(_options.PollInterval, _time, cancellationToken).ConfigureAwait(false);
          continue;
        }

        pollingSince = null;
        _log?.Invoke("doorbell polling fallback ended; trying the stream");
      }

      _status.SetDoorbell("connecting");
      DoorbellOutcome outcome = await StreamOnceAsync(target, cancellationToken).ConfigureAwait(false);

      // Healthy resets backoff and the broken count and reconnects at once, with no wait.
      // Unreachable neither raises nor clears the broken count.
      switch (outcome) {
        case DoorbellOutcome.Fatal:
          return;
        case DoorbellOutcome.Healthy:
          backoff = _options.InitialBackoff;
          broken = 0;
          continue;
        case DoorbellOutcome.Broken:
          broken++;
          _status.SetDoorbell("connecting");
          break;
        case DoorbellOutcome.Unreachable:
          _status.SetDoorbell("offline");
          break;
      }

      // Reaching BrokenBeforeFallback Broken outcomes since the last Healthy one opens the polling
      // window instead of waiting out a backoff.
      if (broken >= _options.BrokenBeforeFallback) {
        broken = 0;
        pollingSince = _time.GetTimestamp();
        _log?.Invoke($"doorbell polling fallback start minutes={_options.PollingPeriod.TotalMinutes:0}");
        _status.SetLastError("The doorbell stream isn't getting through on this network; polling every minute.");
      } else {
        // The wait uses the current backoff scaled by Jitter, and the backoff doubles afterwards
        // up to MaxBackoff. With InitialBackoff 1s and MaxBackoff 30s, the unjittered waits run 1,
        // 2, 4, 8, 16, 30, 30 seconds.
        TimeSpan wait = TimeSpan.FromTicks((long)(backoff.Ticks * _options.Jitter()));
        _log?.Invoke($"doorbell reconnect waitMs={(long)wait.TotalMilliseconds} after={outcome} broken={broken}");
        await _wake.WaitAsync(wait, _time, cancellationToken).ConfigureAwait(false);
        backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, _options.MaxBackoff.Ticks));
      }
    }
  }

  /// <summary>What one ended connection amounted to, from why it ended and how long it had data.</summary>
  private DoorbellOutcome Classify(Connection connection, long? connectedAt) {
    // If the response never succeeded, connectedAt is null and the connection counts as having
    // lasted zero time.
    TimeSpan connected = connectedAt is { } at ? _time.GetElapsedTime(at) : TimeSpan.Zero;
    string reason = connection.EndReason ?? "unknown";

    // A forced auth_revoked or wake end reconnects immediately. Watchdog silence and a server
    // cancel count toward the polling fallback. Any other end ("server closed", "network", "http
    // N") is Healthy only if data arrived and the stream lasted at least HealthyAfter.
    DoorbellOutcome outcome = reason switch {
      "auth_revoked" or "wake" => DoorbellOutcome.Healthy,
      "watchdog" or "cancel" => DoorbellOutcome.Broken,
      _ => connection.GotData && connected >= _options.HealthyAfter
        ? DoorbellOutcome.Healthy
        : DoorbellOutcome.Unreachable,
    };

    _log?.Invoke($"doorbell stream end conn={connection.Seq} reason={reason} connectedMs={(long)connected.TotalMilliseconds} outcome={outcome}");
    return outcome;
  }

  /// <summary>Handles one stream event; returns the reason the stream must end, or null.</summary>
  private string? HandleEvent(SseEvent sse, Connection connection) {
    switch (sse.Event) {
      case "keep-alive":
        return null;

      case "put":
      case "patch":
        try {
          // A message without a path applies at the root. Unparseable JSON is logged and skipped
          // without ending the stream.
          JsonObject? message = JsonNode.Parse(sse.Data) as JsonObject;
          Apply(sse.Event, ReadText(message?["path"]) ?? "/", message?["data"]);
        } catch (Exception ex) when (ex is JsonException or InvalidOperationException) {
          _log?.Invoke($"doorbell bad {sse.Event} conn={connection.Seq}: {ex.Message}");
          return null;
        }

        // The first put or patch marks the attempt as healthy, clears any pending wake and clears
        // the last error.
        if (!connection.GotData) {
          connection.GotData = true;
          _wake.Reset();
          _status.Update(state => state with { Doorbell = "connected", LastError = null });
        }

        // Evaluation runs against the whole mirror after each applied change, not only against the
        // changed field.
        Evaluate();
        return null;

      case "cancel":
        _log?.Invoke($"doorbell cancel conn={connection.Seq} data={sse.Data}");
        // A server cancel ends this stream, and the next token fetch is forced to refresh.
        _forceRefreshNext = true;
        _status.SetDoorbell("offline");
        return "cancel";

      case "auth_revoked": {
        IdTokenSnapshot? cached = _tokens.Current;
        TimeSpan left = cached is null ? TimeSpan.Zero : cached.ExpiresAt - _time.GetUtcNow();
        // A refresh is forced when the cached token has less than RevokedRefreshBelow left (a
        // missing token counts as zero left) or when this connection never received data.
        _forceRefreshNext = left < _options.RevokedRefreshBelow || !connection.GotData;
        _log?.Invoke($"doorbell auth_revoked conn={connection.Seq} cachedTokenLeftSec={(long)left.TotalSeconds} refresh={_forceRefreshNext}");
        return "auth_revoked";
      }

      default:
        _log?.Invoke($"doorbell unknown event={sse.Event} conn={connection.Seq}");
        return null;
    }
  }
}
