/*
 * Performs single network attempts. StreamOnceAsync registers a Connection under _gate so Wake can
 * close it, runs WatchAsync alongside to end silent streams, and feeds SSE events to HandleEvent
 * until one ends it. It then unregisters the connection and classifies it. PollOnceAsync is the
 * fallback: one plain GET whose body replaces the mirror. Both build the request with DoorbellUri,
 * which carries the token in the auth query parameter. Both also set _forceRefreshNext on a 401 or
 * 403 response.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.ServerSentEvents;
using System.Text.Json.Nodes;

namespace Welneza.PrintAgent.Core.Cloud;

public sealed partial class DoorbellClient {
  /// <summary>
  /// One stream attempt: token, GET with headers read first, then each event through
  /// <see cref="HandleEvent"/> until a reason, the server or a forced close ends it.
  /// </summary>
  private async Task<DoorbellOutcome> StreamOnceAsync(DoorbellTarget target, CancellationToken cancellationToken) {
    (DoorbellOutcome tokenOutcome, IdTokenSnapshot? token) = await GetTokenAsync(cancellationToken).ConfigureAwait(false);
    // Without a token no request is made, and GetTokenAsync's outcome (Fatal or Unreachable) is
    // returned as is.
    if (token is null) {
      return tokenOutcome;
    }

    // The linked source lets both outer cancellation and a forced Close from the watchdog or Wake
    // abort this attempt's request and reads.
    CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    Connection connection;
    lock (_gate) {
      // Publishing the connection under _gate is what lets Wake find and close the current
      // attempt.
      connection = new Connection(++_connectionSeq, cts, _time.GetTimestamp());
      _connection = connection;
    }

    long? connectedAt = null;
    // The watchdog starts before the request. LastEventAt begins at creation, so a connect or
    // header read that hangs also times out.
    Task watch = WatchAsync(connection);
    try {
      using HttpRequestMessage request = new(HttpMethod.Get, DoorbellUri(target, token.IdToken));
      request.Headers.Accept.ParseAdd("text/event-stream");
      using HttpResponseMessage response = await _http
        .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, connection.Token).ConfigureAwait(false);
      int status = (int)response.StatusCode;
      // A failed status ends with "http N". GotData is still false here, so Classify reports it as
      // Unreachable.
      if (!response.IsSuccessStatusCode) {
        // A refused token is not retried as it is.
        _forceRefreshNext |= status is 401 or 403;
        _log?.Invoke($"doorbell http status={status} conn={connection.Seq} body={await ReadSnippetAsync(response, connection.Token).ConfigureAwait(false)}");
        connection.End("http " + status);
      } else {
        connectedAt = _time.GetTimestamp();
        _log?.Invoke($"doorbell stream open conn={connection.Seq} shopId={target.ShopId}");
        using Stream stream = await response.Content.ReadAsStreamAsync(connection.Token).ConfigureAwait(false);
        // Every item, keep-alives included, refreshes LastEventAt and so pushes the watchdog
        // deadline back.
        await foreach (SseItem<string> item in SseParser.Create(stream).EnumerateAsync(connection.Token).ConfigureAwait(false)) {
          connection.Touch(_time.GetTimestamp());
          string? reason = HandleEvent(new SseEvent(item.EventType, item.Data), connection);
          EventHandled?.Invoke(item.EventType);
          // End keeps only the first reason, so a forced close that came earlier still decides the
          // classification.
          if (reason is not null) {
            connection.End(reason);
            break;
          }
        }

        // If enumeration finishes without a reason, the server closed the stream; after an earlier
        // reason this call changes nothing.
        connection.End("server closed");
      }
    } catch (Exception ex) when (!cancellationToken.IsCancellationRequested) {
      // A forced close (wake, watchdog) already holds its reason; anything else is a network end.
      connection.End("network");
      // When the outer token is cancelled, the exception is not caught here and propagates up to
      // RunAsync.
      _log?.Invoke($"doorbell stream failed conn={connection.Seq} reason={connection.EndReason} error={ex.GetType().Name}: {ex.Message}");
    } finally {
      // The connection is cleared only if it is still this attempt.
      lock (_gate) {
        if (_connection == connection) {
          _connection = null;
        }
      }

      // Cancelling stops the watchdog, and awaiting it before Dispose guarantees WatchAsync has
      // exited.
      cts.Cancel();
      await watch.ConfigureAwait(false);
      cts.Dispose();
    }

    return Classify(connection, connectedAt);
  }

  /// <summary>
  /// One plain read of the doorbell in polling mode, applied as a put at the root and evaluated.
  /// </summary>
  private async Task<DoorbellOutcome> PollOnceAsync(DoorbellTarget target, CancellationToken cancellationToken) {
    (DoorbellOutcome tokenOutcome, IdTokenSnapshot? token) = await GetTokenAsync(cancellationToken).ConfigureAwait(false);
    if (token is null) {
      return tokenOutcome;
    }

    using CancellationTokenSource timeout = new(_options.PollTimeout, _time);
    using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
    try {
      using HttpResponseMessage response = await _http.GetAsync(DoorbellUri(target, token.IdToken), cts.Token).ConfigureAwait(false);
      int status = (int)response.StatusCode;
      if (!response.IsSuccessStatusCode) {
        _forceRefreshNext |= status is 401 or 403;
        _log?.Invoke($"doorbell poll http status={status} body={await ReadSnippetAsync(response, cts.Token).ConfigureAwait(false)}");
        return DoorbellOutcome.Unreachable;
      }

      // The whole body replaces the mirror as a put at the root, so the same Evaluate rules apply
      // as for stream events.
      Apply("put", "/", JsonNode.Parse(await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false)));
      Evaluate();
      return DoorbellOutcome.Healthy;
    } catch (Exception ex) when (!cancellationToken.IsCancellationRequested) {
      // A timeout, network error or parse error all yield Unreachable. In polling mode this only
      // leads to waiting for the next poll.
      _log?.Invoke($"doorbell poll failed error={ex.GetType().Name}: {ex.Message}");
      return DoorbellOutcome.Unreachable;
    }
  }

  private async Task WatchAsync(Connection connection) {
    try {
      while (true) {
        // Say Watchdog is 60s and the last event was 45s ago: it sleeps 15s and then recomputes,
        // so events arriving meanwhile extend the deadline.
        TimeSpan remaining = _options.Watchdog - _time.GetElapsedTime(connection.LastEventAt);

        if (remaining <= TimeSpan.Zero) {
          _log?.Invoke($"doorbell watchdog fired conn={connection.Seq} silentSec={_options.Watchdog.TotalSeconds:0}");
          connection.Close("watchdog");
          return;
        }

        await Task.Delay(remaining, _time, connection.Token).ConfigureAwait(false);
      }
    } catch (OperationCanceledException) {
      // The attempt ended: the watchdog stops with it.
    }
  }

  internal static Uri DoorbellUri(DoorbellTarget target, string idToken) {
    UriBuilder builder = new(target.DatabaseUrl);
    // Any trailing slash on the root path is dropped before "/doorbell/{escaped shop}.json" is
    // appended.
    builder.Path = builder.Path.TrimEnd('/') + "/doorbell/" + Uri.EscapeDataString(target.ShopId) + ".json";
    string auth = "auth=" + Uri.EscapeDataString(idToken);
    string query = builder.Query.TrimStart('?');
    // An existing query such as "ns=x" is kept, giving "ns=x&auth=…".
    builder.Query = query.Length == 0 ? auth : query + "&" + auth;
    return builder.Uri;
  }

  private static async Task<string> ReadSnippetAsync(HttpResponseMessage response, CancellationToken cancellationToken) {
    try {
      string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
      // Bodies are cut to their first 200 characters for the log, and read failures log
      // "(unreadable)" instead.
      return body.Length > 200 ? body.Substring(0, 200) : body;
    } catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException) {
      return "(unreadable)";
    }
  }
}
