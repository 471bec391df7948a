using System;
using System.IO;
using System.Net.Http;

namespace Welneza.PrintAgent.Core.Cloud;

public sealed partial class DoorbellClient {
  private async Task WatchAsync(Connection connection) {
    try {
      while (true) {
        // Recomputed every pass, since each event moves LastEventAt and extends the deadline.
        TimeSpan remaining = _options.Watchdog - _time.GetElapsedTime(connection.LastEventAt);

        if (remaining <= TimeSpan.Zero) {
          _log?.Invoke($"doorbell watchdog fired conn={connection.Seq} silentSec={_options.Watchdog.TotalSeconds:0}");
          connection.Close("watchdog");
          return;
        }

        // The delay uses the connection's token, so the watchdog never outlives its attempt.
        await Task.Delay(remaining, _time, connection.Token).ConfigureAwait(false);
      }
    } catch (OperationCanceledException) {
      // The attempt ended: the watchdog stops with it.
    }
  }

  internal static Uri DoorbellUri(DoorbellTarget target, string idToken) {
    UriBuilder builder = new(target.DatabaseUrl);
    // The shop id is escaped as one segment, so a slash in it cannot reach another path.
    builder.Path = builder.Path.TrimEnd('/') + "/doorbell/" + Uri.EscapeDataString(target.ShopId) + ".json";
    string auth = "auth=" + Uri.EscapeDataString(idToken);
    string query = builder.Query.TrimStart('?');
    // Keeps any query already on the database URL and appends auth after it.
    builder.Query = query.Length == 0 ? auth : query + "&" + auth;
    return builder.Uri;
  }

  private static async Task<string> ReadSnippetAsync(HttpResponseMessage response, CancellationToken cancellationToken) {
    try {
      string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
      // Only the first 200 characters are kept, which bounds what a large error body adds to logs.
      return body.Length > 200 ? body.Substring(0, 200) : body;
    } catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException) {
      return "(unreadable)";
    }
  }
}
