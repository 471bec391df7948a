using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Welneza.PrintAgent.Contracts;

namespace Welneza.PrintAgent.Core.Cloud;

/// <summary>
/// A Firebase ID token, with its expiry and the claims decoded from it. The JWT signature is not
/// checked here.
/// </summary>
public sealed record IdTokenSnapshot(string IdToken, DateTimeOffset ExpiresAt, IdTokenClaims Claims);

/// <summary>
/// The one owner of the Firebase ID token.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>
/// Single-flight: however many calls ask at once, exactly one refresh is on its way to
/// <c>securetoken.googleapis.com</c>, and the rest wait for that one result.
/// </description></item>
/// <item><description>
/// Retry with backoff: a failed or timed-out refresh is retried after a delay that grows and resets
/// on success.
/// </description></item>
/// <item><description>
/// Trigger: refresh on demand when the token is missing or close to expiry, and in the background
/// shortly before it expires.
/// </description></item>
/// </list>
/// <para>
/// A rejected refresh token marks the token invalid; the background loop then waits until a new
/// token is seeded.
/// </para>
/// </remarks>
public sealed class FirebaseTokenManager : IIdTokenSource
{
    /// <summary>The Google token endpoint; the constructor accepts another one.</summary>
    public const string SecureTokenEndpoint = "https://securetoken.googleapis.com/v1/token";

    /// <summary>A token with less life than this is never handed out.</summary>
    public static readonly TimeSpan MinimumLife = TimeSpan.FromSeconds(60);

    /// <summary>Refresh this long before expiry.</summary>
    public static readonly TimeSpan RefreshLead = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Delay before the first retry of a failed refresh. Each further failure doubles it up to
    /// MaxBackoff: 1s, 2s, 4s … 32s, then 60s from there on.
    /// </summary>
    public static readonly TimeSpan InitialBackoff = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Covers both sending the request and reading the response body, because both use the same
    /// cancellation source.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    private readonly AgentCloudContext _context;
    private readonly ISecretStore _secrets;
    private readonly CloudStatus _status;
    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    private readonly Action<string>? _log;
    private readonly string _endpoint;

    private readonly AsyncSignal _changed = new();
    private readonly object _gate = new();
    private IdTokenSnapshot? _current;
    private TaskCompletionSource<IdTokenSnapshot>? _inflight;
    /// <summary>
    /// Bumped by Seed and Clear. A refresh that started under an older generation must not
    /// overwrite the token that replaced it.
    /// </summary>
    private long _generation;
    private bool _invalid;
    /// <summary>
    /// Keeps the published state at "refreshing" rather than "none" after a failed attempt, while
    /// the loop waits out its backoff.
    /// </summary>
    private bool _lastRefreshFailed;

    /// <summary>The refresh token the server last rejected.</summary>
    private string? _rejectedRefreshToken;

    public FirebaseTokenManager(
        AgentCloudContext context,
        ISecretStore secrets,
        CloudStatus status,
        HttpClient http,
        TimeProvider? time = null,
        Action<string>? log = null,
        string endpoint = SecureTokenEndpoint)
    {
        _context = context;
        _secrets = secrets;
        _status = status;
        _http = http;
        _time = time ?? TimeProvider.System;
        _log = log;
        _endpoint = endpoint;
    }

    public IdTokenSnapshot? Current
    {
        // Reading under the lock pairs this read with the writers that swap the snapshot while
        // holding the lock.
        get { lock (_gate) return _current; }
    }

    /// <summary>
    /// Returns a token that is at least <see cref="MinimumLife"/> from expiry. The cached one is handed
    /// out immediately when it is fresh; otherwise the caller joins the one refresh that everybody
    /// waiting on this instant shares.
    /// </summary>
    public async Task<IdTokenSnapshot> GetAsync(bool forceRefresh, CancellationToken cancellationToken)
    {
        TaskCompletionSource<IdTokenSnapshot> flight;
        long generation;
        var leader = false;
        lock (_gate)
        {
            // A forced call skips the cache even when the token is fresh. RunAsync depends on this
            // to renew a token that is still within MinimumLife.
            if (!forceRefresh && IsUsable(_current))
                return _current!;
            if (_inflight is null)
            {
                // RunContinuationsAsynchronously stops waiters from resuming inline on the thread
                // that settles the flight, which may still be inside RefreshAsync.
                _inflight = new TaskCompletionSource<IdTokenSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
                leader = true;
            }
            flight = _inflight;
            // Captured under the same lock as the flight, so RefreshAsync can tell whether a Seed
            // or Clear happened while it was running.
            generation = _generation;
        }
        if (leader)
        {
            PublishState();
            // Deliberately not awaited. The leader waits on the shared task like everyone else, so
            // a cancelled leader never cancels the refresh for the others.
            _ = RefreshAsync(flight, generation, forceRefresh ? "forced" : "expired_or_missing");
        }
        // Cancellation only abandons this caller's wait. The flight still settles for the other
        // waiters.
        return await flight.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Installs a token the server just handed us and wakes the refresher. A token that is not a
    /// decodable JWT is ignored rather than stored.
    /// </summary>
    public void Seed(string idToken, DateTimeOffset? expiresAt)
    {
        JwtInfo info;
        try { info = JwtInfo.Decode(idToken); }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            _log?.Invoke("token seed ignored: not a JWT (" + ex.GetType().Name + ")");
            return;
        }
        var now = _time.GetUtcNow();
        // The expiry is chosen in this order: the caller's value, then the JWT's exp − iat counted
        // from now, then one hour. For example, iat 1000 and exp 4600 give now + 3600s.
        var expiry = expiresAt ?? now + (info.Lifetime ?? TimeSpan.FromHours(1));
        lock (_gate)
        {
            // Bumping the generation makes any refresh already in flight drop its result instead
            // of replacing this token.
            _generation++;
            _current = new IdTokenSnapshot(idToken, expiry, info.Claims);
            _invalid = false;
            _lastRefreshFailed = false;
            _rejectedRefreshToken = null;
        }
        _log?.Invoke($"token seeded expiresInSec={(long)(expiry - now).TotalSeconds} shopIdClaim={info.Claims.ShopId ?? "(none)"}");
        // Wakes RunAsync from a wait on the old expiry or from its invalid/empty wait, so it
        // reschedules around the new token.
        _changed.Set();
        PublishState();
    }

    /// <summary>Drops the token and stops the refresher.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _generation++;
            _current = null;
            _invalid = false;
            _lastRefreshFailed = false;
            _rejectedRefreshToken = null;
        }
        _log?.Invoke("token cleared");
        _changed.Set();
        PublishState();
    }

    /// <summary>
    /// Keeps the token fresh. Sleeps until <see cref="RefreshLead"/> before expiry, refreshes with
    /// backoff under failure, and goes quiet once a refresh token is known to be dead — it wakes again
    /// only when a new token arrives.
    /// </summary>
    public async Task RunAsync(CancellationToken stop)
    {
        var backoff = InitialBackoff;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                // Reset happens before state is read. A Seed that lands after the read still
                // leaves the signal set, so the next wait returns at once instead of missing it.
                _changed.Reset();
                IdTokenSnapshot? current;
                bool invalid;
                lock (_gate) { current = _current; invalid = _invalid; }

                if (current is null || invalid)
                {
                    // A fresh token after an invalid or empty period starts the retry sequence
                    // over from one second.
                    backoff = InitialBackoff;
                    await _changed.WaitAsync(stop).ConfigureAwait(false);
                    continue;
                }
                // For example, a token expiring at 12:00 with a 5-minute lead gives a wait until
                // 11:55. A zero or negative value means refresh now.
                var wait = current.ExpiresAt - RefreshLead - _time.GetUtcNow();
                if (wait > TimeSpan.Zero)
                {
                    // Seed or Clear interrupts this sleep, so a replaced token is never refreshed
                    // on the old token's schedule.
                    await _changed.WaitAsync(wait, _time, stop).ConfigureAwait(false);
                    continue;
                }
                try
                {
                    await GetAsync(forceRefresh: true, stop).ConfigureAwait(false);
                    backoff = InitialBackoff;
                }
                catch (TokenInvalidException) { /* waits for a new token, handled at the loop top */ }
                catch (TokenUnavailableException)
                {
                    _log?.Invoke($"token refresh retry in {backoff.TotalSeconds:0}s");
                    // The backoff wait can also be cut short by a new token.
                    await _changed.WaitAsync(backoff, _time, stop).ConfigureAwait(false);
                    // Doubling is done in ticks and clamped to MaxBackoff, so the delay stays at
                    // 60s.
                    backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxBackoff.Ticks));
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    /// <summary>
    /// Settles the flight. When the token was seeded or cleared mid-flight, the result is dropped and
    /// the waiters get the current token if it is still usable.
    /// </summary>
    private async Task RefreshAsync(TaskCompletionSource<IdTokenSnapshot> flight, long generation, string reason)
    {
        IdTokenSnapshot? result = null;
        Exception? error = null;
        try
        {
            result = await RequestAsync(generation, reason).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Every other failure is wrapped as TokenUnavailableException. RunAsync then retries
            // it with backoff instead of the exception ending the loop.
            error = ex is TokenInvalidException or TokenUnavailableException ? ex : new TokenUnavailableException("Token refresh failed: " + ex.Message, ex);
        }
        lock (_gate)
        {
            // The flight is released before it is settled, so a caller arriving after this point
            // starts a new refresh instead of joining a finished one.
            if (ReferenceEquals(_inflight, flight)) _inflight = null;
            // A Seed or Clear happened mid-flight, so the result belongs to a replaced token.
            // Waiters get the current token, or the refresh's error if it is not usable.
            if (generation != _generation)
            {
                result = IsUsable(_current) ? _current : null;
                error = result is null ? error ?? new TokenUnavailableException("Token replaced during refresh.") : null;
            }
            else if (error is TokenInvalidException)
            {
                _invalid = true;
                // The token is dropped so nothing keeps handing it out after its refresh token was
                // refused.
                _current = null;
            }
            else if (error is not null)
            {
                _lastRefreshFailed = true;
            }
            else
            {
                _current = result;
                _invalid = false;
                _lastRefreshFailed = false;
            }
        }
        // Status is published before the flight settles, so awakened waiters already see the
        // updated state.
        if (error is not null) _status.SetLastError(error.Message);
        PublishState();
        if (error is not null) flight.TrySetException(error);
        else flight.TrySetResult(result!);
    }

    private async Task<IdTokenSnapshot> RequestAsync(long generation, string reason)
    {
        var refreshToken = _context.NeedSecret(SecretKind.InstallationRefreshToken);
        var apiKey = _context.NeedSecret(SecretKind.FirebaseApiKey);
        var started = _time.GetTimestamp();
        // Owning this source lets the catch below distinguish the 15s timeout from other
        // cancellations.
        using var cts = new CancellationTokenSource(RequestTimeout);
        HttpResponseMessage response;
        try
        {
            var body = "grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(refreshToken);
            var request = new HttpRequestMessage(HttpMethod.Post, _endpoint + "?key=" + Uri.EscapeDataString(apiKey))
            {
                Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded")
            };
            response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            _log?.Invoke($"token refresh connect-failed reason={reason} kind={ex.GetType().Name}");
            throw new TokenUnavailableException("Google token endpoint unavailable: " + ex.Message, ex);
        }
        catch (OperationCanceledException) when (cts.Token.IsCancellationRequested)
        {
            _log?.Invoke($"token refresh connect-timeout reason={reason}");
            throw new TokenUnavailableException("Google token endpoint timed out.");
        }

        var json = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var error = ReadGoogleError(json);
            _log?.Invoke($"token refresh http status={(int)response.StatusCode} google={error} reason={reason}");
            // Any 400, or an error that counts as an invalid credential, means the token is
            // refused. These are not retried. Any other status is retried with backoff.
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest || CloudApiClient.IsInvalidCredential(error))
            {
                lock (_gate) _rejectedRefreshToken = refreshToken;
                _log?.Invoke("refresh token rejected — it belongs to a project that no longer exists; waiting for a new pairing");
                throw new TokenInvalidException("Refresh token rejected by Google Firebase: " + error);
            }
            throw new TokenUnavailableException($"Google token refresh returned HTTP {(int)response.StatusCode}: {error}");
        }

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("id_token", out var tokenElement) || tokenElement.ValueKind != JsonValueKind.String)
            throw new TokenUnavailableException("Google token response had no id_token value.");
        var token = tokenElement.GetString()!;
        var info = JwtInfo.Decode(token);
        // The lifetime is taken from expires_in if present, then from the JWT's exp − iat, then
        // 3600s.
        var reported = root.TryGetProperty("expires_in", out var expires) ? ReadSeconds(expires)
            : info.Lifetime is { } life ? (int)Math.Min(life.TotalSeconds, int.MaxValue) : 3600;
        var now = _time.GetUtcNow();
        // Keep the JWT's own expiry when it is the smaller number.
        var expiry = now.AddSeconds(reported);
        // The shorter of the reported lifetime and the JWT lifetime wins. For example, expires_in
        // 3600 and exp − iat 1800 give now + 1800s.
        if (info.Lifetime is { } natural && natural > TimeSpan.Zero && natural < TimeSpan.FromSeconds(reported))
            expiry = now + natural;
        lock (_gate)
        {
            // This is re-checked under the lock because a Seed or Clear during the HTTP call must
            // win over this response.
            if (generation != _generation)
                return IsUsable(_current) ? _current! : throw new TokenUnavailableException("Token replaced during refresh.");
            _current = new IdTokenSnapshot(token, expiry, info.Claims);
        }
        _log?.Invoke($"token refresh ok http=200 expiresInSec={reported} jwtLifetimeSec={(info.Lifetime is { } jwtLifetime ? (long)jwtLifetime.TotalSeconds : 0)} elapsedMs={ElapsedMs(started)} reason={reason} endpoint={new Uri(_endpoint).Host}");
        return new IdTokenSnapshot(token, expiry, info.Claims);
    }

    private bool IsUsable(IdTokenSnapshot? snapshot)
        => snapshot is not null && snapshot.ExpiresAt - _time.GetUtcNow() > MinimumLife;

    private void PublishState()
    {
        string state;
        lock (_gate)
        {
            // Precedence is invalid, then a usable token, then an in-flight or failed refresh,
            // then none.
            state = _invalid ? "invalid"
                : IsUsable(_current) ? "valid"
                : _inflight is not null || _lastRefreshFailed ? "refreshing"
                : "none";
        }
        _status.SetToken(state);
    }

    private long ElapsedMs(long started) => (long)_time.GetElapsedTime(started).TotalMilliseconds;

    /// <summary>
    /// Reads <c>expires_in</c> as a JSON number; the string form is accepted too.
    /// </summary>
    private static int ReadSeconds(JsonElement value)
        => value.ValueKind == JsonValueKind.Number ? value.GetInt32() : int.Parse(value.GetString() ?? "3600", CultureInfo.InvariantCulture);

    /// <summary>Returns Google's error message, or the first 200 characters of the body when it has none.</summary>
    private static string ReadGoogleError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.GetProperty("error").GetProperty("message").GetString() ?? "unknown";
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return body.Length > 200 ? body[..200] : body;
        }
    }

    /// <summary>Claims read from a Firebase ID token.</summary>
    internal sealed record JwtInfo(IdTokenClaims Claims, TimeSpan? Lifetime)
    {
        /// <summary>Reads the claims out of a JWT <b>without</b> verifying the signature.</summary>
        public static JwtInfo Decode(string jwt)
        {
            var parts = jwt.Split('.');
            if (parts.Length < 2) throw new FormatException("Not a JWT.");
            // Base64Url to padded Base64.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Pads the length to a multiple of 4. For example, length 10 gets 2 '=' and length 12
            // gets none.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var bytes = Convert.FromBase64String(payload);
            using var document = JsonDocument.Parse(Encoding.UTF8.GetString(bytes));
            var root = document.RootElement;
            var claims = new IdTokenClaims(Text(root, "shopId"), Text(root, "shopUserId"), Text(root, "role"));
            // The lifetime stays null unless both claims are numbers and exp is after iat.
            var lifetime = Number(root, "exp") is { } expiry && Number(root, "iat") is { } issued && expiry > issued
                ? TimeSpan.FromSeconds(expiry - issued) : (TimeSpan?)null;
            return new JwtInfo(claims, lifetime);
        }

        private static string? Text(JsonElement root, string name)
            => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        private static long? Number(JsonElement root, string name)
            => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt64() : null;
    }
}
