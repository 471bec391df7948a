/*
 * Tests the token provider and the cloud API client against CloudRig's token endpoint and request
 * handler. Concurrent callers share one refresh, and a fresh token needs none. A refused refresh
 * token marks the state invalid; a server error or timeout makes it unavailable, and RunAsync
 * retries with a growing delay. A Seed or Clear during a refresh overrides the refresh's result.
 * The API needs a config, retries once after a 401, and marks the device offline without throwing
 * on failure.
 */
using System.Net;
using Welneza.PrintAgent.Core.Cloud;

namespace Welneza.PrintAgent.Tests;

public class TokenAndApiTests
{
    private readonly CloudRig _rig = new();

    /// <summary>
    /// The token state as published through CloudStatus, such as "refreshing", "valid" or
    /// "invalid".
    /// </summary>
    private string TokenState => _rig.Status.Current.Token;

    [Fact]
    public async Task ConcurrentCallsShareOneRefreshAndAFreshTokenNeedsNone()
    {
        var release = new TaskCompletionSource();
        _rig.TokenAnswer = async _ =>
        {
            // Holding release keeps the refresh open, so all three calls start before it answers
            // and the state reads "refreshing".
            await release.Task;
            return CloudRig.Json(HttpStatusCode.OK, $$"""{"id_token":"{{_rig.Jwt()}}","expires_in":3600}""");
        };
        var calls = Enumerable.Range(0, 3).Select(_ => _rig.Tokens.GetAsync(false, CancellationToken.None)).ToArray();
        Assert.Equal("refreshing", TokenState);
        release.SetResult();
        var tokens = await Task.WhenAll(calls);

        // One distinct token and one endpoint request: the three calls shared a refresh, and the
        // fourth call gets the same object because a 3600-second token needs no refresh.
        Assert.Single(tokens.Select(token => token.IdToken).Distinct());
        Assert.Equal("shop1", tokens[0].Claims.ShopId);
        Assert.Same(tokens[0], await _rig.Tokens.GetAsync(false, CancellationToken.None));
        Assert.Equal(1, _rig.TokenRequests);
        Assert.Equal("valid", TokenState);
    }

    [Theory]
    [InlineData(HttpStatusCode.BadRequest, "INVALID_REFRESH_TOKEN")]
    [InlineData(HttpStatusCode.Forbidden, "USER_DISABLED : gone")]
    public async Task ARefusedRefreshTokenIsInvalidAndNothingIsHandedOut(HttpStatusCode status, string error)
    {
        // A seeded token with only 30 seconds left forces a refresh; both 400 and 403 answers mark
        // it invalid, clear Current, and keep later calls throwing.
        _rig.Tokens.Seed(_rig.Jwt(lifeSeconds: 30), null);
        _rig.TokenAnswer = _ => Task.FromResult(CloudRig.Json(status, $$$"""{"error":{"message":"{{{error}}}"}}"""));

        await Assert.ThrowsAsync<TokenInvalidException>(() => _rig.Tokens.GetAsync(false, CancellationToken.None));
        Assert.Equal("invalid", TokenState);
        Assert.Null(_rig.Tokens.Current);
        await Assert.ThrowsAsync<TokenInvalidException>(() => _rig.Tokens.GetAsync(false, CancellationToken.None));
    }

    [Fact]
    public async Task AServerErrorIsUnavailableAndRunAsyncRetriesWithAGrowingBackoff()
    {
        // A 503 is unavailable rather than invalid, so the state stays "refreshing".
        _rig.TokenAnswer = _ => Task.FromResult(CloudRig.Json(HttpStatusCode.ServiceUnavailable, "{}"));
        await Assert.ThrowsAsync<TokenUnavailableException>(() => _rig.Tokens.GetAsync(false, CancellationToken.None));
        Assert.Equal("refreshing", TokenState);

        // A token inside the refresh lead sends RunAsync to refresh at once.
        _rig.Tokens.Seed(_rig.Jwt(lifeSeconds: 120), null);
        using var stop = new CancellationTokenSource();
        // Traced backoff: request 2 comes at once, request 3 after 1 second, and request 4 only
        // after 2 more seconds, since no request comes at the first of them.
        var run = _rig.Tokens.RunAsync(stop.Token);
        await CloudRig.WaitUntil(() => _rig.TokenRequests == 2);
        _rig.Time.Advance(TimeSpan.FromSeconds(1));
        await CloudRig.WaitUntil(() => _rig.TokenRequests == 3);
        _rig.Time.Advance(TimeSpan.FromSeconds(1));
        await Task.Delay(100);
        Assert.Equal(3, _rig.TokenRequests);
        _rig.Time.Advance(TimeSpan.FromSeconds(1));
        await CloudRig.WaitUntil(() => _rig.TokenRequests == 4);
        stop.Cancel();
        await run;
    }

    [Fact]
    public async Task ATimedOutRefreshSaysSo()
    {
        _rig.TokenAnswer = async cancellationToken =>
        {
            // The delay can only end through cancellation, so the provider's own time limit is
            // what produces the "timed out" message.
            await Task.Delay(Timeout.Infinite, cancellationToken);
            throw new InvalidOperationException();
        };
        var error = await Assert.ThrowsAsync<TokenUnavailableException>(() => _rig.Tokens.GetAsync(false, CancellationToken.None));
        Assert.Equal("Google token endpoint timed out.", error.Message);
    }

    [Fact]
    public async Task ASeedOrClearDuringARefreshWinsOverItsResult()
    {
        var release = new TaskCompletionSource();
        _rig.TokenAnswer = async _ =>
        {
            await release.Task;
            return CloudRig.Json(HttpStatusCode.OK, $$"""{"id_token":"{{_rig.Jwt("stale")}}"}""");
        };
        var call = _rig.Tokens.GetAsync(false, CancellationToken.None);
        var seeded = _rig.Jwt("seeded");
        // Seeding while the refresh is held makes the seeded token win; the "stale" result is
        // discarded.
        _rig.Tokens.Seed(seeded, null);
        release.SetResult();

        Assert.Equal(seeded, (await call).IdToken);
        Assert.Equal(seeded, _rig.Tokens.Current!.IdToken);

        // A Clear leaves no usable token: the waiters get an error, never null.
        release = new TaskCompletionSource();
        // A forced refresh followed by Clear leaves nothing to hand out, so the waiter gets
        // TokenUnavailableException.
        call = _rig.Tokens.GetAsync(true, CancellationToken.None);
        _rig.Tokens.Clear();
        release.SetResult();
        await Assert.ThrowsAsync<TokenUnavailableException>(() => call);
    }

    [Fact]
    public async Task ApiNeedsConfigRetriesOnceOn401AndMarksTheDeviceOffline()
    {
        // With no config, SendAsync fails before any token request is made.
        _rig.Context.Config = null;
        await Assert.ThrowsAsync<TokenUnavailableException>(() => _rig.Api.SendAsync(HttpMethod.Get, "/x", null, CancellationToken.None));
        Assert.Equal(0, _rig.TokenRequests);
        _rig.Context.Config = new CloudConfig("http://cloud.test/", "http://db.test");

        // Traced: call one gets 401, refreshes (request 2) and gets OK; call two gets 401,
        // refreshes (request 3), gets 401 again and returns it, so only one retry happens.
        var statuses = new Queue<HttpStatusCode>([HttpStatusCode.Unauthorized, HttpStatusCode.OK, HttpStatusCode.Unauthorized, HttpStatusCode.Unauthorized]);
        _rig.Answer = _ => new HttpResponseMessage(statuses.Dequeue());
        Assert.Equal(HttpStatusCode.OK, (await _rig.Api.SendAsync(HttpMethod.Get, "/x", null, CancellationToken.None)).StatusCode);
        Assert.Equal(2, _rig.TokenRequests);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _rig.Api.SendAsync(HttpMethod.Get, "/x", null, CancellationToken.None)).StatusCode);
        Assert.Equal(3, _rig.TokenRequests);
        Assert.Empty(statuses);

        _rig.Answer = _ => new HttpResponseMessage(HttpStatusCode.OK);
        await _rig.Api.MarkDeviceOfflineAsync(TimeSpan.FromSeconds(5));
        Assert.Contains("""POST /api/v1/devices/offline {"agentId":"agent1"}""", _rig.Requests);
        // With the handler throwing, MarkDeviceOfflineAsync must still complete without an
        // exception.
        _rig.Answer = _ => throw new HttpRequestException("down");
        await _rig.Api.MarkDeviceOfflineAsync(TimeSpan.FromSeconds(5));
    }
}
