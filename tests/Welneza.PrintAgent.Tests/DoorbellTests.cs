/*
 * Tests DoorbellClient alone against CloudRig, with the rig as its ISyncTrigger so that Signals
 * counts the sync requests the client makes. The constructor starts RunAsync, and Dispose cancels
 * it and expects the doorbell state to end as "offline". SendAndWait pushes one event and waits
 * until EventHandled has fired again, so the assertions after it see that event's effects. The
 * tests cover how put and patch keep the mirror, the silence watchdog, cancel endings and the
 * fallback to polling, auth_revoked, Wake, and 401 replies.
 */
using System.Net;
using Welneza.PrintAgent.Contracts;
using Welneza.PrintAgent.Core.Cloud;

namespace Welneza.PrintAgent.Tests;

public sealed class DoorbellTests : IDisposable
{
    private readonly CloudRig _rig = new();
    private readonly DoorbellClient _doorbell;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _run;
    private int _handled;

    public DoorbellTests()
    {
        _doorbell = new DoorbellClient(_rig.Context, _rig.Tokens, _rig, _rig.Notifier, _rig.Status, _rig.Http, _rig.Time,
            new DoorbellOptions { Jitter = () => 1, BrokenBeforeFallback = 2 });
        _doorbell.EventHandled += _ => Interlocked.Increment(ref _handled);
        _run = _doorbell.RunAsync(_stop.Token);
    }

    private long Now => _rig.Time.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// The count is taken before sending, so only an event handled afterwards ends the wait; the
    /// Task parameter lets callers pass rig.Stream(n) without awaiting it first.
    /// </summary>
    private async Task SendAndWait(Task<CloudRig.Feed> feed, string kind, string data)
    {
        var before = _handled;
        (await feed).Send(kind, data);
        await CloudRig.WaitUntil(() => _handled > before);
    }

    private IEnumerable<string> DoorbellStates() => _rig.Payloads<CloudStateNotification>().Select(state => state.Doorbell);

    [Fact]
    public async Task PutAndPatchKeepTheMirrorAndPublishWorkBoardAndAttention()
    {
        var feed = _rig.Stream(0);
        var boardAt = Now;
        await SendAndWait(feed, "put", $$$$"""{"path":"/","data":{"workAt":1,"boardAt":{{{{boardAt}}}},"last":{"type":"order_paid","orderId":"o1","orderNumber":17}}}""");
        await SendAndWait(feed, "patch", """{"path":"/","data":{"workAt":1}}""");
        await SendAndWait(feed, "put", """{"path":"/workAt","data":2}""");
        await SendAndWait(feed, "patch", """{"path":"/last","data":{"type":"order_submitted","orderId":"o2"}}""");
        await SendAndWait(feed, "put", """{"path":"/last","data":{"type":"order_paid","orderId":"o1"}}""");
        await SendAndWait(feed, "put", """{"path":"/last","data":{"type":"note","orderId":"o3"}}""");

        // Two signals come from the first put (workAt 1) and from the put at /workAt (2); the
        // patch repeating workAt 1 is expected to add none.
        Assert.Equal(2, _rig.Signals);
        Assert.Equal([boardAt], _rig.Payloads<BoardChangedNotification>().Select(board => board.BoardAt));
        // o2 has no orderNumber of its own yet is expected with "17": the patch at /last merges
        // into the stored last. The repeated o1 and the note type are expected to publish nothing.
        Assert.Equal([("o1", "17"), ("o2", "17")], _rig.Payloads<OrdersAttentionNotification>().Select(order => (order.OrderId, order.OrderNumber)));
        Assert.Equal(["connecting", "connected"], DoorbellStates().Distinct());

        // A new shop moves the stream and starts fresh: an old announcement there is skipped.
        _rig.Context.Session = new CloudSession("shop2", "agent1");
        // Changing the session is expected to close the stream and open a second one for shop2.
        var moved = _rig.Stream(1);
        await moved;
        Assert.Contains(_rig.Requests, request => request.StartsWith("GET /doorbell/shop2.json"));
        // boardAt is 600 000 ms (ten minutes) old here; workAt still signals, but no attention is
        // expected for o9.
        await SendAndWait(moved, "put", $$$$"""{"path":"/","data":{"workAt":1,"boardAt":{{{{Now - 600_000}}}},"last":{"type":"order_paid","orderId":"o9"}}}""");
        Assert.Equal(3, _rig.Signals);
        Assert.Equal(2, _rig.Payloads<OrdersAttentionNotification>().Count());
    }

    [Fact]
    public async Task KeepAliveHoldsTheStreamAndSilencePastTheWatchdogReconnects()
    {
        var feed = _rig.Stream(0);
        await SendAndWait(feed, "put", """{"path":"/","data":null}""");
        // A predicate that never holds makes AdvanceUntil move the clock exactly 40 s; the stream
        // is expected to survive that, and then a keep-alive arrives.
        Assert.Equal(40, await _rig.AdvanceUntil(() => false, most: 40));
        await SendAndWait(feed, "keep-alive", "null");

        // 65 s of silence after the keep-alive, then the 1 s backoff of a broken ending.
        Assert.InRange(await _rig.AdvanceUntil(() => _rig.Streams.Count == 2), 65, 67);
    }

    [Fact]
    public async Task CancelForcesARefreshAndBrokenEndingsFallBackToPolling()
    {
        await SendAndWait(_rig.Stream(0), "put", """{"path":"/","data":{"workAt":1}}""");
        await SendAndWait(_rig.Stream(0), "cancel", "null");
        await _rig.AdvanceUntil(() => _rig.Streams.Count == 2);
        // The cancel is expected to force a second token request before the reconnect.
        Assert.Equal(2, _rig.TokenRequests);

        _rig.PollBody = """{"workAt":5}""";
        await SendAndWait(_rig.Stream(1), "cancel", "null");
        await CloudRig.WaitUntil(() => _rig.Signals == 2);
        Assert.Equal("polling", _rig.Status.Current.Doorbell);
        Assert.Contains("offline", DoorbellStates());
        // After the second broken ending the client polls: PollBody's workAt 5 gives the second
        // signal, and no third stream is opened.
        Assert.Equal(2, _rig.Streams.Count);
    }

    [Fact]
    public async Task AuthRevokedAndAWakeReconnectAtOnceAnd401ForcesTheNextToken()
    {
        await SendAndWait(_rig.Stream(0), "put", """{"path":"/","data":{}}""");
        await SendAndWait(_rig.Stream(0), "auth_revoked", "\"credential is no longer valid\"");
        await _rig.Stream(1);
        _doorbell.Wake("test", closeStream: true);
        await _rig.Stream(2);
        // auth_revoked and Wake reconnect without any clock movement and reuse the first token.
        Assert.Equal(1, _rig.TokenRequests);

        _rig.NextStreamStatus = HttpStatusCode.Unauthorized;
        _doorbell.Wake("test", closeStream: true);
        // AdvanceUntil is used here because the reconnect after the 401 is expected to wait on the
        // fake clock.
        await _rig.AdvanceUntil(() => _rig.Streams.Count == 4);
        Assert.Equal(2, _rig.TokenRequests);
        Assert.Contains("offline", DoorbellStates());
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Waits at most 5 s, then checks that the stopped loop left the doorbell state at offline.
        _run.Wait(TimeSpan.FromSeconds(5));
        Assert.Equal("offline", _rig.Status.Current.Doorbell);
    }
}
