/*
 * Drives an RpcPipeServer end to end over a pipe, using a line-based JSON client. Seven handlers
 * share one AgentRuntime, which is built over a static printer catalog and an in-memory job store.
 * The test checks each method's reply and the JSON-RPC error codes for bad params, an unknown job,
 * an unknown method and unparseable text. It then checks that a notification published on the
 * notifier reaches the client unasked. Last, agent.shutdown must signal the runtime before the
 * server loop is cancelled and awaited.
 */
using System.IO.Pipes;
using System.Text.Json;
using Welneza.PrintAgent.Contracts;
using Welneza.PrintAgent.Core;
using Welneza.PrintAgent.Core.Cloud;
using Welneza.PrintAgent.Core.Handlers;
using Welneza.PrintAgent.Ipc;

namespace Welneza.PrintAgent.Tests;

public class PipeServerTests
{
    [Fact]
    public async Task SevenMethodsAnswerAndNotificationsReachClients()
    {
        // One notifier goes to both CloudStatus and the server, so Publish on it is written to
        // connected pipe clients.
        var notifier = new AgentNotifier();
        var jobs = new InMemoryJobStore();
        var job = jobs.Enqueue(new EnqueueJobRequest("p1", "/tmp/a.pdf"));
        var printers = new StaticPrinterCatalog([new("p1", "Front", "FrontSys", "ONLINE", null), new("p2", "Back", null, "ONLINE", null)]);
        var runtime = new AgentRuntime(printers, jobs, new CloudStatus(notifier));
        // The GUID suffix gives each run its own pipe name, so repeated or parallel runs never
        // meet the same server.
        var name = "test-" + Guid.NewGuid().ToString("N");
        var server = new RpcPipeServer(name,
        [
            new PingHandler(), new StatusHandler(runtime), new ShutdownHandler(runtime), new PrintersListHandler(runtime),
            new PrintersRefreshHandler(runtime), new JobsListHandler(runtime), new JobsGetHandler(runtime),
        ], notifier);
        // The 30-second limit ends the server loop even if a step hangs.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // RunAsync is not awaited here so the client can connect while the server listens; the
        // task is awaited after cancellation.
        var running = server.RunAsync(stop.Token);
        await using var client = new PipeClient(name);

        Assert.True((await client.Call("agent.ping")).GetProperty("result").GetProperty("ok").GetBoolean());
        Assert.Equal(2, (await client.Call("printers.list")).GetProperty("result").GetProperty("printers").GetArrayLength());
        Assert.Equal(2, (await client.Call("agent.status")).GetProperty("result").GetProperty("printerCount").GetInt32());
        // Only p1 has a system name, and it comes back first, so index 0 carries "FrontSys".
        Assert.Equal("FrontSys", (await client.Call("printers.refresh")).GetProperty("result").GetProperty("printers")[0].GetProperty("systemName").GetString());
        Assert.Equal(job.Id, (await client.Call("jobs.list")).GetProperty("result").GetProperty("jobs")[0].GetProperty("id").GetString());
        Assert.Equal("queued", (await client.Call("jobs.get", new { id = job.Id })).GetProperty("result").GetProperty("state").GetString());
        // The JSON-RPC 2.0 codes are -32602 for invalid params (jobs.get with no id), -32601 for
        // an unknown method and -32700 for a parse error.
        Assert.Equal(-32602, ErrorCode(await client.Call("jobs.get")));
        Assert.Equal(RpcException.JobNotFoundCode, ErrorCode(await client.Call("jobs.get", new { id = "job_missing" })));
        Assert.Equal(-32601, ErrorCode(await client.Call("no.such")));
        Assert.Equal(-32700, ErrorCode(await client.Send("not json")));

        // Every request has been answered by now, so the next line on the pipe is this
        // notification, read without the id filter that Send applies.
        notifier.Publish("board.changed", new BoardChangedNotification(42));
        var note = await client.ReadAsync();
        Assert.Equal("board.changed", note.GetProperty("method").GetString());
        Assert.Equal(42, note.GetProperty("params").GetProperty("boardAt").GetInt64());

        Assert.True((await client.Call("agent.shutdown")).GetProperty("result").GetProperty("ok").GetBoolean());
        // The 5-second WaitAsync throws if the shutdown handler never signals the runtime.
        await runtime.ShutdownRequested.WaitAsync(TimeSpan.FromSeconds(5));
        stop.Cancel();
        await running;
    }

    /// <summary>
    /// A reply with no "error" member makes GetProperty throw, which fails the assertion.
    /// </summary>
    private static int ErrorCode(JsonElement reply) => reply.GetProperty("error").GetProperty("code").GetInt32();

    /// <summary>A line-based JSON-RPC client on the agent's pipe.</summary>
    internal sealed class PipeClient : IAsyncDisposable
    {
        private readonly NamedPipeClientStream _pipe;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;
        /// <summary>
        /// Pre-incremented by Call, so the first request carries id 1.
        /// </summary>
        private int _id;

        public PipeClient(string name)
        {
            _pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Blocks for up to 5000 ms waiting for the server's pipe instance, then throws.
            _pipe.Connect(5000);
            _reader = new StreamReader(_pipe);
            // AutoFlush pushes each written line onto the pipe at once; a buffered request would
            // never reach the server, and the reply read would time out.
            _writer = new StreamWriter(_pipe) { AutoFlush = true };
        }

        public Task<JsonElement> Call(string method, object? @params = null) =>
            Send(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = ++_id, method, @params }));

        /// <summary>Sends a line and returns the next reply, passing over notifications.</summary>
        public async Task<JsonElement> Send(string line)
        {
            await _writer.WriteLineAsync(line);
            while (true)
            {
                var message = await ReadAsync();
                // Messages without an "id" member are notifications; they are dropped and reading
                // continues.
                if (message.TryGetProperty("id", out _))
                    return message;
            }
        }

        /// <summary>
        /// The 10-second WaitAsync turns a silent server into a TimeoutException; a closed pipe
        /// yields null, which parses as a JSON null whose property lookups throw.
        /// </summary>
        public async Task<JsonElement> ReadAsync() =>
            JsonDocument.Parse(await _reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)) ?? "null").RootElement;

        public async ValueTask DisposeAsync() => await _pipe.DisposeAsync();
    }
}
