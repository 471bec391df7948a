/*
 * Runs PrinterStatusWatcher over a static catalog and an in-memory job store, collecting each
 * published notification in a list. The first poll only records a status. Later polls notify when
 * the status moves to another bucket, and each notification carries the printer's failed jobs.
 */
using Welneza.PrintAgent.Contracts;
using Welneza.PrintAgent.Core;

namespace Welneza.PrintAgent.Tests;

public class PrinterStatusWatcherTests
{
    private readonly StaticPrinterCatalog _printers = new();
    private readonly InMemoryJobStore _jobs = new();
    private readonly List<(string Method, object? Payload)> _published = [];
    private readonly PrinterStatusWatcher _watcher;

    public PrinterStatusWatcherTests()
    {
        _watcher = new PrinterStatusWatcher(_printers, _jobs, (method, payload) => _published.Add((method, payload)));
    }

    private IReadOnlyList<PrinterStatusNotification> PollWith(string? status)
    {
        // Each poll replaces the catalog with the single printer p1, system name FrontSys, reason
        // "reason".
        _printers.Replace([new PrinterDto("p1", "Front", "FrontSys", status, "reason")]);
        return _watcher.Poll();
    }

    [Fact]
    public void FirstRoundRecordsAndABucketChangeNotifiesWithFailedJobs()
    {
        Assert.Empty(PollWith("ERROR"));
        Assert.Empty(PollWith("ERROR"));

        JobDto Failed(string? cloudJobId, string printerId = "FrontSys")
        {
            Thread.Sleep(2);
            var job = _jobs.Enqueue(new EnqueueJobRequest(printerId, "/tmp/d.pdf", CloudJobId: cloudJobId, LeaseId: "l1"));
            return _jobs.Fail(job.Id, "jam")!;
        }

        var local = Failed(null);
        Failed("c1");
        var retried = Failed("c1");
        // Expected FailedJobs are the local job and the later c1 job only: the earlier c1 job, the
        // revoked c2 job and the job on "elsewhere" are left out.
        _jobs.Revoke(Failed("c2").CloudJobId!, "l1", "moved");
        Failed(null, "elsewhere");

        var change = Assert.Single(PollWith("OFFLINE"));
        Assert.Equal(("ERROR", "OFFLINE", "reason"), (change.PreviousStatus, change.Status, change.StatusReason));
        Assert.Equal([local.Id, retried.Id], change.FailedJobs.Select(job => job.JobId));
        Assert.Equal(("printer.status", (object?)change), Assert.Single(_published));
    }

    [Fact]
    public void UnknownIsNoBucketAndPrintingCountsAsOnline()
    {
        // PRINTING, "unknown", null and " online " after ONLINE all stay silent; ERROR then
        // notifies, and a later PRINTING is reported as "ONLINE".
        PollWith("ONLINE");
        Assert.Empty(PollWith("PRINTING"));
        Assert.Empty(PollWith("unknown"));
        Assert.Empty(PollWith(null));
        Assert.Empty(PollWith(" online "));
        Assert.Equal("ERROR", Assert.Single(PollWith("ERROR")).Status);
        Assert.Equal("ONLINE", Assert.Single(PollWith("PRINTING")).Status);
    }
}
