/*
 * Gathers what the pipe handlers need behind one object: the printer catalog and job store as
 * given, a status snapshot built from the start time, the last remembered printer count, the job
 * count and the cloud state, and a one-shot shutdown signal that the main program awaits.
 */
using Welneza.PrintAgent.Contracts;
using Welneza.PrintAgent.Core.Cloud;

namespace Welneza.PrintAgent.Core;

/// <summary>What the pipe handlers reach: printers, jobs, the agent's status and its shutdown.</summary>
public sealed class AgentRuntime
{
    private readonly CloudStatus _cloud;
    private readonly TaskCompletionSource _shutdown = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly long _startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private int _printerCount;

    public AgentRuntime(IPrinterCatalog printers, IJobStore jobs, CloudStatus cloud)
    {
        Printers = printers;
        Jobs = jobs;
        _cloud = cloud;
    }

    public IPrinterCatalog Printers { get; }

    public IJobStore Jobs { get; }

    /// <summary>Completes once agent.shutdown asked the agent to stop.</summary>
    public Task ShutdownRequested => _shutdown.Task;

    public AgentStatusDto Status() =>
        new(_startedAt, Volatile.Read(ref _printerCount), Jobs.List().Count, _cloud.Current);

    public void RememberPrinterCount(int count) => Volatile.Write(ref _printerCount, count);

    public void RequestShutdown()
    {
        AgentTrace.Write("shutdown requested");
        // TrySetResult makes a second shutdown request a no-op, and RunContinuationsAsynchronously
        // keeps the awaiting main program from running inline inside this handler call.
        _shutdown.TrySetResult();
    }
}
