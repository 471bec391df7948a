// Stand-in for the Firebase Realtime Database's /doorbell/{shopId} node: a plain GET reads it, a GET
// with Accept text/event-stream streams it (a put of the value, then a put or patch per write, a
// keep-alive every 30 s, auth_revoked when the stream's token expires), PUT and PATCH write it.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace CloudStub;

/// <summary>One shop's doorbell value and the streams listening to it.</summary>
public sealed class Doorbell
{
    private readonly object _gate = new();
    private readonly List<ChannelWriter<string>> _listeners = [];
    private JsonNode? _value;

    public string Read()
    {
        lock (_gate)
            return _value?.ToJsonString() ?? "null";
    }

    /// <summary>The current value as the stream's first put, and the writes after it.</summary>
    public (string First, Channel<string> Next) Listen()
    {
        var channel = Channel.CreateUnbounded<string>();
        lock (_gate)
        {
            _listeners.Add(channel.Writer);
            return (Event("put", _value), channel);
        }
    }

    public void Leave(Channel<string> listener)
    {
        lock (_gate)
            _listeners.Remove(listener.Writer);
    }

    /// <summary>A put replaces the value; a patch sets each child of its data (null deletes it).</summary>
    public void Write(string kind, JsonNode? data)
    {
        lock (_gate)
        {
            if (kind == "put")
            {
                _value = data?.DeepClone();
            }
            else if (data is JsonObject children)
            {
                var root = _value as JsonObject ?? [];
                // Each patch key is set here as one literal child of the root, unlike the Firebase
                // Realtime Database, whose PATCH reads a key holding slashes as a path to a deeper
                // child.
                foreach (var (key, child) in children)
                {
                    if (child is null)
                        root.Remove(key);
                    else
                        root[key] = child.DeepClone();
                }

                _value = root;
            }

            var message = Event(kind, data);
            _listeners.RemoveAll(writer => !writer.TryWrite(message));
        }
    }

    public static string Event(string kind, JsonNode? data) =>
        $"event: {kind}\ndata: {new JsonObject { ["path"] = "/", ["data"] = data?.DeepClone() }.ToJsonString()}\n\n";
}

public sealed class Doorbells
{
    private readonly ConcurrentDictionary<string, Doorbell> _shops = new(StringComparer.Ordinal);

    public Doorbell For(string shopId) => _shops.GetOrAdd(shopId, _ => new Doorbell());
}

public static class DoorbellEndpoints
{
    private static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(30);

    public static void MapDoorbell(this WebApplication app, TokenIssuer tokens, Doorbells doorbells, ILogger log)
    {
        app.MapGet("/doorbell/{shop}.json", async (HttpContext http, string shop, string? auth) =>
        {
            if (tokens.Check(auth) is not { } token || token.ShopId != shop)
                return Results.Json(new { error = "Unauthorized request." }, statusCode: 401);
            var doorbell = doorbells.For(shop);
            if (!http.Request.Headers.Accept.ToString().Contains("text/event-stream"))
                return Results.Text(doorbell.Read(), "application/json");

            http.Response.ContentType = "text/event-stream";
            http.Response.Headers.CacheControl = "no-cache";
            var (first, next) = doorbell.Listen();
            var aborted = http.RequestAborted;
            log.LogInformation("doorbell stream open shopId={ShopId}", shop);
            try
            {
                await Send(http, first);
                while (true)
                {
                    var left = token.ExpiresAt - DateTimeOffset.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        await Send(http, "event: auth_revoked\ndata: \"credential is no longer valid\"\n\n");
                        log.LogInformation("doorbell stream auth_revoked shopId={ShopId}", shop);
                        break;
                    }

                    using var tick = CancellationTokenSource.CreateLinkedTokenSource(aborted);
                    tick.CancelAfter(left < KeepAlive ? left : KeepAlive);
                    try
                    {
                        await Send(http, await next.Reader.ReadAsync(tick.Token));
                    }
                    catch (OperationCanceledException) when (!aborted.IsCancellationRequested)
                    {
                        if (token.ExpiresAt > DateTimeOffset.UtcNow)
                            await Send(http, "event: keep-alive\ndata: null\n\n");
                    }
                }
            }
            catch (OperationCanceledException) when (aborted.IsCancellationRequested)
            {
            }
            finally
            {
                doorbell.Leave(next);
                log.LogInformation("doorbell stream closed shopId={ShopId}", shop);
            }

            return Results.Empty;
        });

        app.MapMethods("/doorbell/{shop}.json", ["PUT", "PATCH"], async (HttpRequest request, string shop) =>
        {
            var data = await JsonNode.ParseAsync(request.Body);
            doorbells.For(shop).Write(request.Method == "PUT" ? "put" : "patch", data);
            log.LogInformation("doorbell {Method} shopId={ShopId} data={Data}", request.Method, shop, data?.ToJsonString());
            return Results.Text(data?.ToJsonString() ?? "null", "application/json");
        });
    }

    private static async Task Send(HttpContext http, string message)
    {
        await http.Response.WriteAsync(message, http.RequestAborted);
        await http.Response.Body.FlushAsync(http.RequestAborted);
    }
}
