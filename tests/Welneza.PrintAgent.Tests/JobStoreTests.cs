/*
 * Tests InMemoryJobStore's rules: the order in which ClaimNext hands out jobs, what Complete,
 * Fail, Retry and Cancel do to each kind of job, Revoke, report scheduling, and staging failures.
 * Cloud() enqueues a job for shop s and agent a with PagesTotal 10; Local() enqueues one without
 * cloud fields. Both sleep first so that CreatedAt, which is kept in milliseconds, orders jobs by
 * enqueue order. xUnit creates a new instance for each test, so every test starts with an empty
 * store.
 */
using Welneza.PrintAgent.Contracts;
using Welneza.PrintAgent.Core;

namespace Welneza.PrintAgent.Tests;

public class JobStoreTests
{
    private readonly InMemoryJobStore _store = new();

    /// <summary>A cloud job of shop s / agent a; CreatedAt is in ms, so each enqueue waits one.</summary>
    private JobDto Cloud(string jobId, string? orderId = "o1", int? index = null)
    {
        Thread.Sleep(2);
        return _store.Enqueue(new EnqueueJobRequest("p1", "/tmp/" + jobId, CloudJobId: jobId, LeaseId: "l1",
            CloudOrderId: orderId, CloudShopId: "s", CloudAgentId: "a", DocumentIndex: index, PagesTotal: 10));
    }

    private JobDto Local()
    {
        Thread.Sleep(2);
        return _store.Enqueue(new EnqueueJobRequest("p1", "/tmp/local.pdf"));
    }

    [Fact]
    public void ClaimsAnOrdersDocumentsByIndexAndLocalJobsByAge()
    {
        var two = Cloud("c2", index: 2);
        var none = Cloud("cn");
        var zero = Cloud("c0", index: 0);
        var older = Local();
        var newer = Local();

        // A null shop and agent claim only local jobs, oldest first.
        Assert.Equal(older.Id, _store.ClaimNext(null, null)!.Id);
        // A printing local job is not handed out again, and the queue goes on past it.
        Assert.Equal(newer.Id, _store.ClaimNext(null, null)!.Id);
        // Both local jobs are printing now and no queued local job is left, so this returns null.
        Assert.Null(_store.ClaimNext(null, null));
        _store.Complete(older.Id);
        _store.Complete(newer.Id);
        Assert.Null(_store.ClaimNext(null, null));

        // Index 0 is claimed first although it was enqueued after the others; while it prints, the
        // next claim gets nothing even with two jobs still queued.
        Assert.Equal(zero.Id, _store.ClaimNext("s", "a")!.Id);
        Assert.Null(_store.ClaimNext("s", "a"));
        _store.Complete(zero.Id);
        Assert.Equal(two.Id, _store.ClaimNext("s", "a")!.Id);
        _store.Fail(two.Id, "jam");
        // Once two has failed, the job without an index comes last.
        Assert.Equal(none.Id, _store.ClaimNext("s", "a")!.Id);
    }

    [Fact]
    public void CompleteFailRetryAndCancelFollowTheirRules()
    {
        var cloud = Cloud("c1");
        _store.ClaimNext("s", "a");
        _store.RecordProgress(cloud.Id, 7);
        var done = _store.Complete(cloud.Id, 12)!;
        // PagesPrinted is expected to equal PagesTotal (10) rather than the recorded 7, and the
        // spooler id 12 is kept.
        Assert.Equal(("completed", 10, 12, "pending"), (done.State, done.PagesPrinted, done.SpoolerJobId, done.ReportState));

        var local = Local();
        var failed = _store.Fail(local.Id, "jam")!;
        // A local failure has report state "none", since it has nothing to report to the cloud.
        Assert.Equal(("failed", "AGENT_EXECUTION_FAILED", "none"), (failed.State, failed.ErrorCode, failed.ReportState));
        var retried = _store.Retry(local.Id)!;
        // Retry requeues a local job, counts the retry and clears the error code.
        Assert.Equal(("queued", 1, null), (retried.State, retried.RetryCount, retried.ErrorCode));

        var cloudFailed = _store.Fail(Cloud("c2").Id, "jam")!;
        // Retry leaves a failed cloud job failed.
        Assert.Equal("failed", _store.Retry(cloudFailed.Id)!.State);

        Assert.Equal("canceled", _store.Cancel(local.Id)!.State);
        Cloud("c3");
        var printing = _store.ClaimNext("s", "a")!;
        // Cancel does not stop a printing job; it stays "printing".
        Assert.Equal("printing", _store.Cancel(printing.Id)!.State);
        Assert.Null(_store.Cancel("job_unknown"));
    }

    [Fact]
    public void RevokeCancelsQueuedMarksPrintingAndSparesReported()
    {
        // c2 is enqueued first, so it is the one claimed and printing.
        var printing = Cloud("c2", orderId: "o2");
        Cloud("c1", orderId: "o1");
        Assert.Equal(printing.Id, _store.ClaimNext("s", "a")!.Id);

        var canceled = _store.Revoke("c1", "l1", "moved")!;
        Assert.Equal(("canceled", "LEASE_REVOKED", "revoked"), (canceled.State, canceled.ErrorCode, canceled.ReportState));
        var kept = _store.Revoke("c2", "l1", "moved")!;
        Assert.Equal(("printing", "revoked"), (kept.State, kept.ReportState));
        // Neither revoked job is returned as held any more.
        Assert.Empty(_store.HeldCloudJobs("s", "a", 10));
        // Completing the revoked printing job keeps its report state "revoked".
        Assert.Equal("revoked", _store.Complete(printing.Id)!.ReportState);

        var reported = Cloud("c3");
        _store.Fail(reported.Id, "jam");
        _store.SetReportState(reported.Id, "reported");
        // A job whose result is already reported cannot be revoked; Revoke returns null.
        Assert.Null(_store.Revoke("c3", "l1", "moved"));
    }

    [Fact]
    public void ReportsAreDueDeferredAndCounted()
    {
        var first = _store.Fail(Cloud("c1").Id, "jam")!;
        var second = _store.Fail(Cloud("c2").Id, "jam")!;
        Assert.Equal(2, _store.CountPendingReports("s", "a"));
        Assert.Equal(0, _store.CountPendingReports("s", "other"));
        // Pending reports that were never deferred are due at 0; NextReportAt is null when the
        // agent has none.
        Assert.Equal(0, _store.NextReportAt("s", "a"));

        _store.DeferReport(first.Id, 5_000, "offline");
        _store.DeferReport(second.Id, 9_000, "offline");
        Assert.Equal(5_000, _store.NextReportAt("s", "a"));
        // At time 6 000 only first (due at 5 000) is due, because second waits until 9 000; the
        // deferral counted one report attempt.
        Assert.Equal([first.Id], _store.DueReports("s", "a", 6_000, 10).Select(job => job.Id));
        Assert.Equal(1, _store.Get(first.Id)!.ReportAttempts);

        _store.SetReportState(first.Id, "reported");
        _store.DeferReport(first.Id, 7_000, "late");
        // Deferring a report that is already done does not add an attempt.
        Assert.Equal(1, _store.Get(first.Id)!.ReportAttempts);
        _store.SetReportState(second.Id, "pending");
        // Setting second back to pending makes it due even at time 0, although it was deferred
        // until 9 000.
        Assert.Equal([second.Id], _store.DueReports("s", "a", 0, 10).Select(job => job.Id));
        Assert.Null(_store.NextReportAt("s", "other"));
    }

    [Fact]
    public void StagingFailureIsFailedUnclaimableAndReported()
    {
        var failed = _store.RecordStagingFailure(
            new EnqueueJobRequest("p1", "/tmp/x.pdf", "x.pdf", CloudJobId: "c1", LeaseId: "l1", CloudShopId: "s", CloudAgentId: "a"),
            "404");
        // The error text goes to Error, DocumentPath is null although the request had a path, and
        // a report is pending.
        Assert.Equal(("failed", "AGENT_STAGING_FAILED", "404", null, "pending"),
            (failed.State, failed.ErrorCode, failed.Error, failed.DocumentPath, failed.ReportState));
        Assert.Equal(failed.Id, _store.FindCloudJob("c1", "l1")!.Id);
        // A job whose staging failed is never claimable.
        Assert.Null(_store.ClaimNext("s", "a"));
        Assert.Equal(1, _store.CountPendingReports("s", "a"));
    }
}
