using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Welneza.PrintAgent.Core.Cloud;

/// <summary>
/// Signed HTTP to the cloud API. A 401 refreshes the token exactly once and retries — the one
/// retry per request, which bounds the loop at two requests ("retried once only").
/// </summary>
public sealed class CloudApiClient
{
    private readonly AgentCloudContext _context;
    private readonly IIdTokenSource _tokens;
    private readonly HttpClient _http;
    private readonly Action<string>? _log;

    public CloudApiClient(AgentCloudContext context, IIdTokenSource tokens, HttpClient http, Action<string>? log = null)
    {
        _context = context;
        _tokens = tokens;
        _http = http;
        _log = log;
    }

    /// <summary>
    /// One request with the single retry. Bearer from the cached token; on 401 refresh once and
    /// retry once. A second 401 goes back to the caller. The returned response is the caller's
    /// to dispose.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string path, string? jsonBody, CancellationToken cancellationToken)
    {
        // Config is checked before any token work, so an unconfigured agent fails without touching
        // the token source.
        var config = _context.Config
            ?? throw new TokenUnavailableException("The server isn't configured yet (cloud.configure).", null);

        // false asks for the cached token; only the 401 path below forces a refresh with true.
        var token = await _tokens.GetAsync(false, cancellationToken).ConfigureAwait(false)
            ?? throw new TokenInvalidException("Nobody is signed in on this PC.");

        var response = await SendOnceAsync(config, method, path, jsonBody, token.IdToken, cancellationToken)
            .ConfigureAwait(false);

        // Any non-401 status, errors included, goes back untouched; only 401 earns the retry.
        if (response.StatusCode != HttpStatusCode.Unauthorized)
            return response;

        // The one retry: refresh, try again, and return whatever that gives.
        response.Dispose();
        _log?.Invoke($"cloud api 401 path={path}; refreshing the token and retrying once");

        // Refreshing can still yield null, for example after a sign-out, so the retry reports the
        // same "nobody signed in" error as the first attempt.
        token = await _tokens.GetAsync(true, cancellationToken).ConfigureAwait(false)
            ?? throw new TokenInvalidException("Nobody is signed in on this PC.");

        // No status check here: a second 401 is returned as is, which caps every call at two
        // requests.
        return await SendOnceAsync(config, method, path, jsonBody, token.IdToken, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Best effort: POST /devices/offline so the server marks this device offline while the
    /// service still runs. Every status is only logged, and every exception is swallowed: log
    /// and move on.
    /// </summary>
    public async Task MarkDeviceOfflineAsync(TimeSpan timeout)
    {
        var session = _context.Session;
        if (session is null || _context.Config is null)
        {
            _log?.Invoke("device offline skipped: no session");
            return;
        }

        // The timeout covers the whole exchange, token fetch and refresh included, not only the
        // HTTP send.
        using var cts = new CancellationTokenSource(timeout);

        try
        {
            // The using disposes the response, since SendAsync leaves that to its caller.
            using var response = await SendAsync(HttpMethod.Post, "/api/v1/devices/offline",
                JsonSerializer.Serialize(new { agentId = session.AgentId }), cts.Token).ConfigureAwait(false);

            _log?.Invoke($"device offline status={(int)response.StatusCode} agentId={session.AgentId}");
        }
        catch (Exception e)
        {
            _log?.Invoke($"device offline failed: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// Google's refresh errors that mean the sign-in is gone; the message may carry a detail after
    /// the code ("INVALID_REFRESH_TOKEN : …").
    /// </summary>
    private static readonly string[] InvalidCredentialErrors =
    [
        "TOKEN_EXPIRED", "USER_DISABLED", "USER_NOT_FOUND", "INVALID_REFRESH_TOKEN",
        "PROJECT_NOT_FOUND", "INVALID_GRANT_TYPE", "MISSING_REFRESH_TOKEN",
    ];

    /// <summary>True for a token endpoint error that no retry can mend: sign in again.</summary>
    public static bool IsInvalidCredential(string? error) =>
        error is not null && InvalidCredentialErrors.Any(code => error.StartsWith(code, StringComparison.OrdinalIgnoreCase));

    private Task<HttpResponseMessage> SendOnceAsync(CloudConfig config, HttpMethod method, string path,
        string? jsonBody, string idToken, CancellationToken cancellationToken)
    {
        // Trimming the trailing slash keeps a base URL ending in "/" from doubling it against a
        // path that starts with "/".
        var request = new HttpRequestMessage(method, config.ServerBaseUrl.TrimEnd('/') + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

        if (jsonBody is not null)
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

        return _http.SendAsync(request, cancellationToken);
    }
}
