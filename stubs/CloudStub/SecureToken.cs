// Stand-in for Google's secure token endpoint: trades the one refresh token of the settings for an
// ID token, a JWT carrying shopId, shopUserId, role, iat and exp. Its signature is random bytes:
// the stand-in knows its tokens by keeping them, not by checking signatures.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CloudStub;

public sealed record StubSettings(
    string ApiKey, string RefreshToken, string ShopId, string ShopUserId, string Role, string AgentId, int TokenLifetimeSeconds);

public sealed record IssuedToken(string IdToken, string ShopId, DateTimeOffset ExpiresAt);

/// <summary>The ID tokens this stand-in issued; only those, unexpired, are accepted.</summary>
public sealed class TokenIssuer(StubSettings settings, TimeProvider time)
{
    private readonly ConcurrentDictionary<string, IssuedToken> _issued = new(StringComparer.Ordinal);

    public IssuedToken Issue()
    {
        var now = time.GetUtcNow();
        var expiresAt = now.AddSeconds(settings.TokenLifetimeSeconds);
        var payload = JsonSerializer.Serialize(new
        {
            shopId = settings.ShopId,
            shopUserId = settings.ShopUserId,
            role = settings.Role,
            iat = now.ToUnixTimeSeconds(),
            exp = expiresAt.ToUnixTimeSeconds(),
        });
        var jwt = Base64Url.EncodeToString(Encoding.UTF8.GetBytes("""{"alg":"none","typ":"JWT"}""")) + "."
            + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload)) + "." + Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
        var token = new IssuedToken(jwt, settings.ShopId, expiresAt);
        _issued[jwt] = token;
        return token;
    }

    /// <summary>The token if this stand-in issued it and it has not expired; else null.</summary>
    public IssuedToken? Check(string? idToken) =>
        idToken is not null && _issued.TryGetValue(idToken, out var token) && token.ExpiresAt > time.GetUtcNow() ? token : null;
}

public static class SecureTokenEndpoint
{
    public static void MapSecureToken(this WebApplication app, StubSettings settings, TokenIssuer tokens, ILogger log)
    {
        app.MapPost("/v1/token", async (HttpRequest request, string? key) =>
        {
            var form = await request.ReadFormAsync();
            string? error = key != settings.ApiKey ? "API_KEY_INVALID"
                : form["grant_type"] != "refresh_token" ? "INVALID_GRANT_TYPE"
                : form["refresh_token"] != settings.RefreshToken ? "INVALID_REFRESH_TOKEN"
                : null;
            if (error is not null)
            {
                log.LogWarning("token refused error={Error}", error);
                return Results.Json(new { error = new { code = 400, message = error } }, statusCode: 400);
            }

            var token = tokens.Issue();
            log.LogInformation("token issued shopId={ShopId} expiresAt={ExpiresAt:O}", token.ShopId, token.ExpiresAt);
            return Results.Json(new Dictionary<string, string>
            {
                ["id_token"] = token.IdToken,
                ["refresh_token"] = settings.RefreshToken,
                ["expires_in"] = settings.TokenLifetimeSeconds.ToString(),
            });
        });
    }
}
