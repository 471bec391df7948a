/*
 * Acts as the HttpMessageHandler behind the agent's real cloud classes and routes by host.
 * token.test answers with a fresh JWT unless TokenAnswer overrides it, and cloud.test goes to
 * Answer. Any other host is the doorbell database: a plain GET gets PollBody, and an event-stream
 * GET gets a new Feed or one refused status. Each request is logged in Requests as "METHOD path
 * body". Background loops run in real time while the agent's clock is the FakeTimeProvider, so
 * tests pair WaitUntil, which waits in real time, with Time.Advance or AdvanceUntil.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Time.Testing;
using Welneza.PrintAgent.Contracts;
using Welneza.PrintAgent.Core;
using Welneza.PrintAgent.Core.Cloud;

namespace Welneza.PrintAgent.Tests;

/// <summary>
/// The cloud side as the start joins it, over a fake HTTP cloud: token endpoint, doorbell stream
/// and poll, API. Every stream request opens a <see cref="Feed"/> the test writes events into.
/// </summary>
internal sealed class CloudRig : HttpMessageHandler, ISyncTrigger
{
    /// <summary>
    /// Starts at the real current time and moves only when a test advances it.
    /// </summary>
    public readonly FakeTimeProvider Time = new(DateTimeOffset.UtcNow);
    /// <summary>
    /// Filled by the handler the constructor attaches to Notifier.Published.
    /// </summary>
    public readonly ConcurrentQueue<(string Method, object? Payload)> Published = new();
    public readonly ConcurrentQueue<string> Requests = new();
    /// <summary>
    /// Written under lock(Streams) in SendAsync; WaitUntil callers read Count without the lock.
    /// </summary>
    public readonly List<Feed> Streams = [];
    public readonly CloudStatus Status;
    public readonly AgentCloudContext Context;
    public readonly FirebaseTokenManager Tokens;
    public readonly CloudApiClient Api;
    public readonly HttpClient Http;
    public readonly AgentNotifier Notifier = new();
    /// <summary>
    /// Incremented with Interlocked because the handler and the agent's loops run on other threads
    /// than the test.
    /// </summary>
    public int TokenRequests;
    public int Signals;
    /// <summary>The next stream request gets this status, once.</summary>
    public HttpStatusCode NextStreamStatus = HttpStatusCode.OK;
    /// <summary>
    /// When set, replaces the default token reply and gets the request's cancellation token, so it
    /// can hang or fail on demand.
    /// </summary>
    public Func<CancellationToken, Task<HttpResponseMessage>>? TokenAnswer;
    public Func<HttpRequestMessage, HttpResponseMessage> Answer = _ => new HttpResponseMessage(HttpStatusCode.OK);
    /// <summary>
    /// The body of every non-stream GET to the database host; the JSON text "null" stands for an
    /// empty node.
    /// </summary>
    public string PollBody = "null";

    public CloudRig(bool session = true)
    {
        // FileSecretStore reads the refresh token and API key from this file; the context and the
        // token manager each open their own store on it.
        var secrets = Path.GetTempFileName();
        File.WriteAllText(secrets, """{"InstallationRefreshToken":"rt","FirebaseApiKey":"key"}""");
        Notifier.Published += (method, payload) => Published.Enqueue((method, payload));
        Status = new CloudStatus(Notifier);
        Context = new AgentCloudContext(new FileSecretStore(secrets), new CloudConfig("http://cloud.test", "http://db.test"),
            session ? new CloudSession("shop1", "agent1") : null);
        Http = new HttpClient(this);
        Tokens = new FirebaseTokenManager(Context, new FileSecretStore(secrets), Status, Http, Time, endpoint: "http://token.test/v1/token");
        Api = new CloudApiClient(Context, Tokens, Http);
    }

    /// <summary>
    /// Only counts calls; the reason is ignored.
    /// </summary>
    public void Signal(string reason) => Interlocked.Increment(ref Signals);

    public IEnumerable<T> Payloads<T>() => Published.Select(item => item.Payload).OfType<T>();

    /// <summary>An ID token issued now by the fake token endpoint's clock.</summary>
    public string Jwt(string shopId = "shop1", long lifeSeconds = 3600)
    {
        var iat = Time.GetUtcNow().ToUnixTimeSeconds();
        // In a $$ raw string, {{…}} interpolates and single braces stay JSON; for example, iat
        // 1000 with lifeSeconds 3600 gives exp 4600.
        var payload = Base64Url.EncodeToString(Encoding.UTF8.GetBytes($$"""{"shopId":"{{shopId}}","iat":{{iat}},"exp":{{iat + lifeSeconds}}}"""));
        // The header and signature parts are fixed text; only the payload carries meaning.
        return "e30." + payload + ".sig";
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var uri = request.RequestUri!;
        // The body is read before logging, so a request without content logs with an empty body.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Enqueue($"{request.Method} {uri.AbsolutePath} {body}");
        if (uri.Host == "token.test")
        {
            Interlocked.Increment(ref TokenRequests);
            return TokenAnswer is null ? Json(HttpStatusCode.OK, $$"""{"id_token":"{{Jwt()}}","expires_in":"3600"}""") : await TokenAnswer(cancellationToken);
        }

        if (uri.Host == "cloud.test")
            return Answer(request);
        if (!request.Headers.Accept.ToString().Contains("text/event-stream"))
            return Json(HttpStatusCode.OK, PollBody);
        // The pattern captures the status and then resets it to OK, so only one stream request is
        // refused.
        if (NextStreamStatus is var status and not HttpStatusCode.OK)
        {
            NextStreamStatus = HttpStatusCode.OK;
            return Json(status, """{"error":"refused"}""");
        }

        var feed = new Feed();
        lock (Streams)
            Streams.Add(feed);
        // The client then reads as stream data exactly what the test sends into this Feed.
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(feed) };
    }

    public async Task<Feed> Stream(int index)
    {
        await WaitUntil(() => Streams.Count > index);
        lock (Streams)
            return Streams[index];
    }

    /// <summary>Waits in real time for the loops to get somewhere.</summary>
    public static async Task WaitUntil(Func<bool> condition)
    {
        // The deadline is measured in real time; when it passes, the Assert fails the test instead
        // of waiting forever.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting");
            await Task.Delay(10);
        }
    }

    /// <summary>Moves the fake clock a second at a time until the condition holds; returns the seconds moved.</summary>
    public async Task<int> AdvanceUntil(Func<bool> condition, int most = 600)
    {
        // Before each clock step, the loops get about 50 ms of real time (10 × 5 ms) to react.
        // With a condition that never holds and most 40, it advances 40 times and returns 40.
        for (var seconds = 0; ; seconds++)
        {
            for (var i = 0; i < 10 && !condition(); i++)
                await Task.Delay(5);
            if (condition() || seconds == most)
                return seconds;
            Time.Advance(TimeSpan.FromSeconds(1));
        }
    }

    /// <summary>A server-sent event stream that the test writes into.</summary>
    internal sealed class Feed : Stream
    {
        /// <summary>
        /// Each Send is one array item, so one whole event text becomes readable at a time.
        /// </summary>
        private readonly Channel<byte[]> _events = Channel.CreateUnbounded<byte[]>();
        /// <summary>
        /// Holds the unread tail of the current event when the caller's buffer was smaller than the
        /// event.
        /// </summary>
        private byte[] _rest = [];

        public void Send(string kind, string data) => _events.Writer.TryWrite(Encoding.UTF8.GetBytes($"event: {kind}\ndata: {data}\n\n"));

        /// <summary>
        /// Completing the writer makes reads return 0 once queued events are drained, which the
        /// client sees as the server closing the stream.
        /// </summary>
        public void End() => _events.Writer.TryComplete();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (_rest.Length == 0)
            {
                if (!await _events.Reader.WaitToReadAsync(cancellationToken))
                    return 0;
                _rest = await _events.Reader.ReadAsync(cancellationToken);
            }

            // For example, a 30-byte event read into a 16-byte buffer returns 16 bytes and leaves
            // 14 in _rest for the next read.
            var count = Math.Min(buffer.Length, _rest.Length);
            _rest.AsMemory(0, count).CopyTo(buffer);
            _rest = _rest[count..];
            return count;
        }

        /// <summary>
        /// Blocks on the async read.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().Result;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
