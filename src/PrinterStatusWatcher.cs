using Welneza.PrintAgent.Contracts;

namespace Welneza.PrintAgent.Core;

/// <summary>
/// Enumerates the host printers on an interval and turns the moments where a printer's
/// reported state *changes* into lifecycle events for the cloud.
/// </summary>
/// <remarks>
/// Windows spooler states (<c>PrintQueueStatus</c>) are flags, not a state machine: a printer can be
/// printing, offline and paused at once. What the cloud needs is coarser and operational: is this
/// printer able to take the work the cloud keeps pointing at it. So observed raw states are bucketed
/// and only moments where the bucket changes leave the agent. Steady state, and a queue that
/// disappeared, stays off the bus.
/// </remarks>
public sealed class PrinterStatusWatcher
{
    /// <summary>Time between two printer status reads.</summary>
    internal static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);
    private readonly IPrinterCatalog _printers;
    private readonly IJobStore _jobs;
    private readonly Action<string, object?> _publish;
    private readonly TimeProvider _time;
    /// <summary>
    /// False until the first successful read finishes, so the first round only records states and a
    /// printer already in error at startup notifies nothing.
    /// </summary>
    private bool _hasBaseline;
    /// <summary>
    /// Keyed case-insensitively like IsFor. A printer that drops out of the list keeps its last
    /// state here, so if it returns in a different bucket, that is a change.
    /// </summary>
    private readonly Dictionary<string, string> _last = new(StringComparer.OrdinalIgnoreCase);

    public PrinterStatusWatcher(IPrinterCatalog printers, IJobStore jobs, Action<string, object?> publish, TimeProvider? time = null)
    {
        _printers = printers;
        _jobs = jobs;
        _publish = publish;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Long-running poll loop, owned by the host: exceptions out of a poll are contained here.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // Yield once so the caller goes on, then poll on the configured tick.
        await Task.Yield();
        // The TimeProvider lets tests advance time. Because the loop is do-while, the first poll
        // runs before the first tick.
        using var timer = new PeriodicTimer(Interval, _time);
        try
        {
            do
            {
                try
                {
                    // A throwing poll is only traced; the loop ends only on cancellation.
                    Poll();
                }
                catch (Exception error)
                {
                    AgentTrace.Write("printer status poll failed: " + error.GetType().Name + ": " + error.Message);
                }
            }
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Agent shutdown; nothing in flight matters after the last tick.
        }
    }

    /// <summary>One observation round. Internal so the deterministic test drives it without timers.</summary>
    internal IReadOnlyList<PrinterStatusNotification> Poll()
    {
        IReadOnlyList<PrinterDto> printers;
        try
        {
            printers = _printers.List();
        }
        catch (Exception error)
        {
            AgentTrace.Write("printer status read failed: " + error.GetType().Name + ": " + error.Message);
            // A failed read leaves _last and _hasBaseline untouched, so the next good read
            // compares against the last good one.
            return Array.Empty<PrinterStatusNotification>();
        }

        List<PrinterStatusNotification>? changes = null;
        IReadOnlyList<JobDto>? jobs = null;
        foreach (var printer in printers)
        {
            var raw = Normalize(printer.Status);
            // UNKNOWN is not a bucket: it never enters the baseline, so a printer whose reading blips
            // unknown for a tick and comes back as the error it always was notifies nothing. A printer
            // seen for the first time only sets its baseline.
            if (raw is null || string.IsNullOrEmpty(printer.Id))
            {
                continue;
            }

            var seen = _last.TryGetValue(printer.Id, out var previous);
            // Stored before the check, so the baseline follows the latest bucket even when nothing
            // is published.
            _last[printer.Id] = raw;
            // A printer first seen after startup only sets its baseline here; it notifies on its
            // next change.
            if (!_hasBaseline || !seen || previous == raw)
            {
                continue;
            }

            // Jobs are read at most once per round and only when some printer changed. If that
            // read fails, the notification still goes out with no failed jobs.
            jobs ??= ReadJobs();
            (changes ??= []).Add(new PrinterStatusNotification(
                printer.Id, printer.Name, raw, previous!, printer.StatusReason, FailedJobs(jobs, printer)));
        }

        // Set after the loop, so every printer listed in the first round lands in the baseline
        // without notifying.
        _hasBaseline = true;
        if (changes is null)
        {
            return Array.Empty<PrinterStatusNotification>();
        }

        foreach (var change in changes)
        {
            // One printer per line; the trace keeps the count of failed jobs.
            AgentTrace.Write($"printer status printer={change.PrinterId} {change.PreviousStatus}->{change.Status} failedJobs={change.FailedJobs.Count}");
            _publish("printer.status", change);
        }

        return changes;
    }

    private IReadOnlyList<JobDto> ReadJobs()
    {
        try
        {
            return _jobs.List();
        }
        catch (Exception error)
        {
            AgentTrace.Write("printer status failed jobs not read: " + error.GetType().Name + ": " + error.Message);
            return Array.Empty<JobDto>();
        }
    }

    /// <summary>
    /// Bucketing the operational question, not the raw flags. PRINTING counts as ONLINE, so a real
    /// problem arriving on top of it is a change.
    /// </summary>
    internal static string? Normalize(string? status) => status?.Trim().ToUpperInvariant() switch
    {
        null or "" or "UNKNOWN" => null,
        "PRINTING" => "ONLINE",
        var other => other,
    };

    /// <summary>
    /// Failed local jobs for this printer, newest attempt per cloud job only, revoked reports left out,
    /// sorted by creation time.
    /// </summary>
    internal static IReadOnlyList<PrinterFailedJobDto> FailedJobs(IReadOnlyList<JobDto> jobs, PrinterDto printer)
    {
        // Newest CreatedAt per cloud job across all jobs, any printer or state. Example: a failed
        // attempt at 100 and a retry at 200 give 200, so the failed one drops out; two attempts
        // both at 200 are both kept.
        Dictionary<string, long>? latest = null;
        foreach (var job in jobs)
        {
            if (job.CloudJobId is { } cloudJobId)
            {
                (latest ??= new(StringComparer.Ordinal))[cloudJobId] =
                    latest.TryGetValue(cloudJobId, out var at) ? Math.Max(at, job.CreatedAt) : job.CreatedAt;
            }
        }

        return jobs
            .Where(job => job.State == "failed"
                && job.ReportState != "revoked"
                && IsFor(job, printer)
                && (job.CloudJobId is null || latest![job.CloudJobId] <= job.CreatedAt))
            .OrderBy(job => job.CreatedAt).ThenBy(job => job.Id, StringComparer.Ordinal)
            .Select(job => new PrinterFailedJobDto(job.Id, job.CloudJobId, job.CloudOrderId, job.OrderNumber, job.DocumentName))
            .ToArray();
    }

    /// <summary>
    /// A job's PrinterId may hold the printer's id, name or system name, compared ignoring case.
    /// </summary>
    private static bool IsFor(JobDto job, PrinterDto printer) =>
        !string.IsNullOrEmpty(job.PrinterId)
        && (string.Equals(job.PrinterId, printer.Id, StringComparison.OrdinalIgnoreCase)
            || string.Equals(job.PrinterId, printer.Name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(job.PrinterId, printer.SystemName, StringComparison.OrdinalIgnoreCase));
}
