using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Welneza.PrintAgent.Core.Cloud;

/// <summary>
/// A token read failed: the refresh chain is gone ("please sign in again") or the PC
/// cannot read the sign-in at all.
/// </summary>
public sealed class TokenInvalidException : Exception {
  public TokenInvalidException(string message) : base(message) { }
}

public sealed class TokenUnavailableException : Exception {
  public TokenUnavailableException(string message, Exception? inner = null)
    : base(message, inner) { }
}

public sealed partial class DoorbellClient {
  /// <summary>
  /// Where the doorbell stream points: the database root URL plus the shop.
  /// null unless both are set.
  /// </summary>
  internal sealed record DoorbellTarget(string DatabaseUrl, string ShopId) {
    public static DoorbellTarget? From(AgentCloudContext context) {
      string? rootUrl = context.Config?.DatabaseUrl;
      string? shopId = context.Session?.ShopId;
      // Whitespace-only values count as unset, so the stream never targets a blank shop or URL.
      return string.IsNullOrWhiteSpace(rootUrl) || string.IsNullOrWhiteSpace(shopId)
        ? null
        : new DoorbellTarget(rootUrl, shopId);
    }
  }

  private async Task<(DoorbellOutcome Outcome, IdTokenSnapshot? Token)> GetTokenAsync(CancellationToken cancellationToken) {
    try {
      IdTokenSnapshot? token = await _tokens.GetAsync(_forceRefreshNext, cancellationToken).ConfigureAwait(false);
      // Cleared only after a successful call; a throw leaves the forced refresh pending for the
      // next attempt.
      _forceRefreshNext = false;
      if (token is null) {
        _log?.Invoke("doorbell: nobody is signed in on this PC");
        // Fatal ends this target's run until a renewed session or target change.
        return (DoorbellOutcome.Fatal, null);
      }

      return (DoorbellOutcome.Healthy, token);
    } catch (TokenInvalidException ex) {
      _log?.Invoke("doorbell: token invalid (" + ex.Message + ")");
      return (DoorbellOutcome.Fatal, null);
    } catch (TokenUnavailableException ex) {
      _log?.Invoke("doorbell: no token yet (" + ex.Message + ")");
      // Unreachable is retried with backoff and never counts toward the polling fallback.
      return (DoorbellOutcome.Unreachable, null);
    }
  }
}
