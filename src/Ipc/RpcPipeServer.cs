/*
 * Serves JSON-RPC over a named pipe. RunAsync accepts connections in a loop and starts ServeAsync
 * for each one. ServeAsync reads lines, dispatches each to the handler registered for its method,
 * and queues any reply. Each client gets its own unbounded outbox, drained by a single WriteAsync
 * task. Broadcast puts each published notification into every outbox listed in _clients, so
 * replies and notifications share one ordered stream per client. On stop, RunAsync stops accepting
 * and waits for every open connection to finish.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Welneza.PrintAgent.Contracts;
using Welneza.PrintAgent.Core;

namespace Welneza.PrintAgent.Ipc;

/// <summary>
/// JSON-RPC 2.0 over a named pipe, one message a line, several clients at once. Every notification
/// the <see cref="AgentNotifier"/> publishes goes to every connected client.
/// </summary>
public sealed class RpcPipeServer
{
    private readonly string _pipeName;
    private readonly Dictionary<string, IRpcHandler> _handlers;
    private readonly Action<string>? _log;
    /// <summary>
    /// Keyed by the RpcContext record, so equality is by connection id, which the Interlocked
    /// counter keeps unique.
    /// </summary>
    private readonly ConcurrentDictionary<RpcContext, ChannelWriter<string>> _clients = new();
    private long _connectionSeq;

    public RpcPipeServer(string pipeName, IEnumerable<IRpcHandler> handlers, AgentNotifier notifier, Action<string>? log = null)
    {
        _pipeName = pipeName;
        // Two handlers with the same Method make ToDictionary throw. Method lookup is
        // case-sensitive.
        _handlers = handlers.ToDictionary(handler => handler.Method, StringComparer.Ordinal);
        _log = log;
        // Subscribed at construction. A notification published while no client is listed reaches
        // nobody and is not kept.
        notifier.Published += Broadcast;
    }

    /// <summary>Raised once a new client can receive notifications.</summary>
    public event Action? ClientConnected;

    public async Task RunAsync(CancellationToken stop)
    {
        var connections = new List<Task>();
        _log?.Invoke($"pipe listening name={_pipeName}");
        try
        {
            while (true)
            {
                // A fresh instance is created for each connection. MaxAllowedServerInstances lets
                // earlier clients stay connected while the next one is awaited.
                var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await pipe.WaitForConnectionAsync(stop).ConfigureAwait(false);
                }
                catch
                {
                    // An instance that never connected is disposed here, then the exception goes
                    // on to the outer catch, which ends the accept loop on stop.
                    await pipe.DisposeAsync().ConfigureAwait(false);
                    throw;
                }

                // Finished connections are pruned, so the list only holds live ones.
                connections.RemoveAll(connection => connection.IsCompleted);
                // Not awaited, so the loop goes straight back to accepting the next client.
                connections.Add(ServeAsync(pipe, stop));
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }

        // Connections end once the stop token cancels their reads. An accept error other than a
        // stop cancellation escapes before this line.
        await Task.WhenAll(connections).ConfigureAwait(false);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stop)
    {
        var context = new RpcContext(Interlocked.Increment(ref _connectionSeq));
        var outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        // Listed before ClientConnected is raised, so a notification published by that event's
        // handlers reaches this client too.
        _clients[context] = outbox.Writer;
        _log?.Invoke($"pipe client connected conn={context.ConnectionId}");
        var writing = WriteAsync(pipe, outbox.Reader);
        ClientConnected?.Invoke();
        try
        {
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
            // ReadLineAsync gives null when the client closes its end, which ends the loop.
            while (await reader.ReadLineAsync(stop).ConfigureAwait(false) is { } line)
            {
                // Replies go through the outbox rather than straight to the pipe, keeping
                // WriteAsync the only writer.
                if (await DispatchAsync(line, context, stop).ConfigureAwait(false) is { } reply)
                    outbox.Writer.TryWrite(reply);
            }
        }
        catch (Exception error) when (error is IOException or OperationCanceledException)
        {
            // The client went away, or the agent is stopping.
        }
        finally
        {
            // The order matters: unlist the client first, then complete the outbox so WriteAsync
            // sends what is queued and ends, and only then dispose the pipe it writes to.
            _clients.TryRemove(context, out _);
            outbox.Writer.TryComplete();
            await writing.ConfigureAwait(false);
            await pipe.DisposeAsync().ConfigureAwait(false);
            _log?.Invoke($"pipe client closed conn={context.ConnectionId}");
        }
    }

    /// <summary>One writer a client, so replies and notifications never interleave on the pipe.</summary>
    private static async Task WriteAsync(Stream pipe, ChannelReader<string> outbox)
    {
        try
        {
            await foreach (var line in outbox.ReadAllAsync().ConfigureAwait(false))
            {
                // A newline marks the end of each message. The options do not indent output, so
                // one message is always one line.
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(line + "\n")).ConfigureAwait(false);
                await pipe.FlushAsync().ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException)
        {
            // The client went away; its reader ends the connection.
        }
    }

    /// <summary>Runs one request line; null for a notification from the client, which gets no reply.</summary>
    private async Task<string?> DispatchAsync(string line, RpcContext context, CancellationToken cancellationToken)
    {
        RpcRequest? request;
        try
        {
            // The line null deserialises to a null request, which gets the method-not-found error
            // with a null id.
            request = JsonSerializer.Deserialize<RpcRequest>(line, AgentJson.Options);
        }
        catch (JsonException error)
        {
            return Reply(null, null, new RpcError(-32700, "parse error: " + error.Message));
        }

        try
        {
            if (request?.Method is not { } method || !_handlers.TryGetValue(method, out var handler))
                throw new RpcException(-32601, "method not found: " + request?.Method);
            var result = await handler.HandleAsync(request.Params, context, cancellationToken).ConfigureAwait(false);
            // A request without an id is still handled but gets no reply. Its errors, however, are
            // still answered, with a null id.
            return request.Id is null ? null : Reply(request.Id, result, null);
        }
        catch (RpcException error)
        {
            return Reply(request?.Id, null, new RpcError(error.Code, error.Message));
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _log?.Invoke($"pipe request failed method={request?.Method} error={error.GetType().Name}: {error.Message}");
            // A cancellation caused by stop escapes and ends the connection in ServeAsync. Any
            // other exception becomes error -32603 carrying its message.
            return Reply(request?.Id, null, new RpcError(-32603, error.Message));
        }
    }

    /// <summary>
    /// Result and Error are left out when null, so a success carries no error member and a failure
    /// no result member, while id is always written.
    /// </summary>
    private static string Reply(JsonElement? id, JsonElement? result, RpcError? error) =>
        JsonSerializer.Serialize(new RpcReply("2.0", id, result, error), AgentJson.Options);

    /// <summary>Queues the notification for every client; never blocks.</summary>
    private void Broadcast(string method, object? payload)
    {
        // Serialised once, and the same line is queued for each client. A write to an already
        // completed outbox is ignored.
        var line = JsonSerializer.Serialize(new RpcNotification("2.0", method, payload), AgentJson.Options);
        foreach (var client in _clients.Values)
            client.TryWrite(line);
    }

    private sealed record RpcRequest(string? Method, JsonElement? Params, JsonElement? Id);

    private sealed record RpcError(int Code, string Message);

    private sealed record RpcReply(
        string Jsonrpc,
        JsonElement? Id,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? Result,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] RpcError? Error);

    private sealed record RpcNotification(string Jsonrpc, string Method, object? Params);
}
