/*
 * Exposes agent operations as named RPC methods. Each handler derives from a generic base that
 * turns the incoming JSON params into a typed request, calls the handler's synchronous Handle, and
 * serializes the result back into a JsonElement. Handlers that need agent state receive the shared
 * AgentRuntime through their constructor and read printers, jobs, status or shutdown from it.
 */
using System.Text.Json;
using Welneza.PrintAgent.Contracts;
using Welneza.PrintAgent.Ipc;

namespace Welneza.PrintAgent.Core.Handlers;

internal abstract class RpcHandler<TParams, TResult> : IRpcHandler
{
    public abstract string Method { get; }

    public Task<JsonElement> HandleAsync(JsonElement? @params, RpcContext context, CancellationToken cancellationToken)
    {
        // When TParams is object, any params are ignored and the request passed on is null, so
        // parameterless handlers must not read it.
        var request = typeof(TParams) == typeof(object) ? default! : AgentJson.FromElement<TParams>(@params);
        // Handle runs synchronously inside a non-async method, so an exception such as an
        // RpcException leaves HandleAsync directly instead of arriving as a faulted task.
        return Task.FromResult(AgentJson.ToElement(Handle(request, context)));
    }

    protected abstract TResult Handle(TParams request, RpcContext context);
}

internal sealed class PingHandler : RpcHandler<object, PingResponse>
{
    public override string Method => "agent.ping";

    protected override PingResponse Handle(object request, RpcContext context)
    {
        // The timestamp is UTC in Unix milliseconds.
        return new PingResponse(true, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }
}

internal sealed class StatusHandler : RpcHandler<object, AgentStatusDto>
{
    private readonly AgentRuntime _runtime;

    public StatusHandler(AgentRuntime runtime)
    {
        _runtime = runtime;
    }

    public override string Method => "agent.status";

    protected override AgentStatusDto Handle(object request, RpcContext context)
    {
        return _runtime.Status();
    }
}

internal sealed class ShutdownHandler : RpcHandler<object, ShutdownResponse>
{
    private readonly AgentRuntime _runtime;

    public ShutdownHandler(AgentRuntime runtime)
    {
        _runtime = runtime;
    }

    public override string Method => "agent.shutdown";

    protected override ShutdownResponse Handle(object request, RpcContext context)
    {
        // Shutdown is only requested here and the acknowledgement is built afterwards.
        _runtime.RequestShutdown();
        return new ShutdownResponse(true);
    }
}

internal sealed class PrintersListHandler : RpcHandler<object, PrinterListResponse>
{
    private readonly AgentRuntime _runtime;

    public PrintersListHandler(AgentRuntime runtime)
    {
        _runtime = runtime;
    }

    public override string Method => "printers.list";

    protected override PrinterListResponse Handle(object request, RpcContext context)
    {
        var printers = _runtime.Printers.List();
        // Both the list and refresh paths store the printer count on the runtime after reading.
        _runtime.RememberPrinterCount(printers.Count);
        return new PrinterListResponse(printers);
    }
}

internal sealed class PrintersRefreshHandler : RpcHandler<object, PrinterListResponse>
{
    private readonly AgentRuntime _runtime;

    public PrintersRefreshHandler(AgentRuntime runtime)
    {
        _runtime = runtime;
    }

    public override string Method => "printers.refresh";

    protected override PrinterListResponse Handle(object request, RpcContext context)
    {
        var printers = _runtime.Printers.Refresh();
        _runtime.RememberPrinterCount(printers.Count);
        AgentTrace.Write($"printers.refresh count={printers.Count}");
        return new PrinterListResponse(printers);
    }
}

internal sealed class JobsListHandler : RpcHandler<object, JobListResponse>
{
    private readonly AgentRuntime _runtime;

    public JobsListHandler(AgentRuntime runtime)
    {
        _runtime = runtime;
    }

    public override string Method => "jobs.list";

    protected override JobListResponse Handle(object request, RpcContext context)
    {
        var jobs = _runtime.Jobs.List();
        AgentTrace.Write($"jobs.list count={jobs.Count}");
        return new JobListResponse(jobs);
    }
}

internal sealed class JobsGetHandler : RpcHandler<JobIdRequest, JobDto?>
{
    private readonly AgentRuntime _runtime;

    public JobsGetHandler(AgentRuntime runtime)
    {
        _runtime = runtime;
    }

    public override string Method => "jobs.get";

    /// <summary>
    /// The request is checked for null because it may arrive missing. A null, empty or whitespace
    /// id fails as invalid params before any lookup.
    /// </summary>
    protected override JobDto? Handle(JobIdRequest? request, RpcContext context)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.Id))
        {
            throw RpcException.InvalidParams("id is required");
        }

        // An unknown id throws JobNotFound instead of returning null, so this path only returns a
        // found job.
        return _runtime.Jobs.Get(request.Id) ?? throw RpcException.JobNotFound(request.Id);
    }
}
