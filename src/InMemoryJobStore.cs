/*
 * Keeps print jobs in memory, keyed by a generated id, and for cloud jobs also tracks a report
 * state plus a separate next-retry time for that report. Jobs enter through Enqueue or
 * RecordStagingFailure. ClaimNext hands them out and marks them printing. They end through
 * Complete, Fail, Cancel or Revoke. Those ending steps (other than Revoke) pass through Pending,
 * which marks a cloud job as having a report to send and resets its backoff; DueReports,
 * DeferReport and SetReportState then drive that report. Most changes go through Update, which
 * stamps UpdatedAt, while Cancel and ClaimNext write the record directly without it, and no job is
 * ever removed.
 */
using System.Collections.Concurrent;
using Welneza.PrintAgent.Contracts;

namespace Welneza.PrintAgent.Core;

public sealed class InMemoryJobStore : IJobStore
{
    /// <summary>
    /// Records are never changed in place; each change stores a new record built with a
    /// with-expression under the same id.
    /// </summary>
    private readonly ConcurrentDictionary<string, JobDto> _jobs = new(StringComparer.Ordinal);

    // The next moment (ms) at which each job's report is to be (re)tried. Memory
    // only: restarting the agent clears it, and the backoff then starts over from
    // zero.
    private readonly ConcurrentDictionary<string, long> _reportNextAt = new(StringComparer.Ordinal);

    public JobDto Enqueue(EnqueueJobRequest request)
    {
        // A count of zero or below becomes one, e.g. Copies = -3 gives 1.
        var copies = request.Copies <= 0 ? 1 : request.Copies;
        // The id is "job_" plus the Guid's 32 hex digits; a blank DocumentName falls back to the
        // file name of DocumentPath.
        var job = new JobDto(
            Id: $"job_{Guid.NewGuid():N}",
            State: JobRunState.Queued.ToString().ToLowerInvariant(),
            PrinterId: request.PrinterId,
            DocumentName: string.IsNullOrWhiteSpace(request.DocumentName) ? Path.GetFileName(request.DocumentPath) : request.DocumentName,
            Copies: copies,
            CreatedAt: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Error: null,
            CloudJobId: request.CloudJobId,
            PagesTotal: request.PagesTotal,
            DocumentPath: request.DocumentPath,
            CloudOrderId: request.CloudOrderId,
            CloudDocumentId: request.CloudDocumentId,
            LeaseId: request.LeaseId,
            CloudShopId: request.CloudShopId,
            CloudAgentId: request.CloudAgentId,
            OrderNumber: request.OrderNumber,
            OrderPosition: request.OrderPosition,
            DocumentIndex: request.DocumentIndex,
            Separator: request.Separator);
        _jobs[job.Id] = job;
        return job;
    }

    public JobDto RecordStagingFailure(EnqueueJobRequest request, string reason)
    {
        // The record is stored without a document path so ClaimNext never picks it up, then failed
        // at once; the null-forgiving mark holds because the id was just added.
        var job = Enqueue(request with { DocumentPath = null });
        return Update(job.Id, current => Pending(current with
        {
            State = JobRunState.Failed.ToString().ToLowerInvariant(),
            Error = reason,
            ErrorCode = "AGENT_STAGING_FAILED",
            CompletedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        }))!;
    }

    /// <summary>
    /// Several records can share a cloud job id and lease, so the newest one is returned.
    /// </summary>
    public JobDto? FindCloudJob(string cloudJobId, string leaseId)
        => _jobs.Values
            .Where(job => job.CloudJobId == cloudJobId && job.LeaseId == leaseId)
            .OrderByDescending(job => job.CreatedAt)
            .FirstOrDefault();

    /// <summary>
    /// Returns unfinished cloud jobs of this shop and agent that have an order and are not revoked,
    /// oldest first, at most limit of them.
    /// </summary>
    public IReadOnlyList<JobDto> HeldCloudJobs(string shopId, string agentId, int limit)
        => _jobs.Values
            .Where(job => job.State is "created" or "queued" or "printing"
                && job.CloudJobId is not null && job.LeaseId is not null && job.CloudOrderId is not null
                && job.CloudShopId == shopId && job.CloudAgentId == agentId
                && job.ReportState != "revoked")
            .OrderBy(job => job.CreatedAt)
            .Take(limit)
            .ToArray();

    public JobDto? Revoke(string cloudJobId, string leaseId, string reason)
    {
        // Only the newest match whose report is still "none" or "pending" is taken, so a second
        // revoke of the same job finds nothing and returns null.
        var job = _jobs.Values
            .Where(candidate => candidate.CloudJobId == cloudJobId
                && candidate.LeaseId == leaseId
                && candidate.ReportState is "none" or "pending")
            .OrderByDescending(candidate => candidate.CreatedAt)
            .FirstOrDefault();
        if (job is null) return null;
        // Dropping the retry time keeps a revoked job out of any backoff bookkeeping.
        _reportNextAt.TryRemove(job.Id, out _);
        // A job not yet printing is canceled with LEASE_REVOKED; a printing or finished job keeps
        // its state and only the report is marked revoked, which Pending later leaves untouched.
        return Update(job.Id, current => current.State is "created" or "queued"
            ? current with
            {
                State = JobRunState.Canceled.ToString().ToLowerInvariant(),
                Error = reason,
                ErrorCode = "LEASE_REVOKED",
                CompletedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ReportState = "revoked"
            }
            : current with { ReportState = "revoked" });
    }

    /// <summary>
    /// A job with no stored retry time reads as 0 and so is due at once; reports go out in order of
    /// completion, or of creation where not completed.
    /// </summary>
    public IReadOnlyList<JobDto> DueReports(string shopId, string agentId, long nowMs, int limit)
        => PendingFor(shopId, agentId)
            .Where(job => _reportNextAt.GetValueOrDefault(job.Id) <= nowMs)
            .OrderBy(job => job.CompletedAt ?? job.CreatedAt)
            .Take(limit)
            .ToArray();

    public int CountPendingReports(string shopId, string agentId)
        => PendingFor(shopId, agentId).Count();

    /// <summary>
    /// Gives 0 when any pending job has never been deferred, meaning due now, and null when nothing
    /// is pending.
    /// </summary>
    public long? NextReportAt(string shopId, string agentId)
    {
        var pending = PendingFor(shopId, agentId).ToArray();
        return pending.Length == 0
            ? null
            : pending.Min(job => _reportNextAt.GetValueOrDefault(job.Id));
    }

    public void SetReportState(string id, string state)
    {
        // Clearing the retry time first means a report set back to pending later is due at once.
        _reportNextAt.TryRemove(id, out _);
        Update(id, job => job with { ReportState = state });
    }

    public void DeferReport(string id, long nextAtMs, string error)
    {
        // Unknown jobs and jobs whose report is not pending are ignored, so a late deferral cannot
        // revive a sent or revoked report.
        if (!_jobs.TryGetValue(id, out var current) || current.ReportState != "pending") return;
        _reportNextAt[id] = nextAtMs;
        Update(id, c => c with { ReportAttempts = c.ReportAttempts + 1 });
    }

    private IEnumerable<JobDto> PendingFor(string shopId, string agentId)
        => _jobs.Values.Where(job => job.ReportState == "pending"
            && job.CloudShopId == shopId
            && job.CloudAgentId == agentId);

    /// <summary>
    /// Local jobs and revoked reports come back unchanged; otherwise the report becomes pending
    /// with zero attempts and no retry time, so it is due immediately.
    /// </summary>
    private JobDto Pending(JobDto job)
    {
        if (job.CloudJobId is null || job.ReportState == "revoked") return job;
        _reportNextAt.TryRemove(job.Id, out _);
        return job with { ReportState = "pending", ReportAttempts = 0 };
    }

    public IReadOnlyList<JobDto> List() =>
        _jobs.Values.OrderByDescending(job => job.CreatedAt).ToArray();

    public JobDto? Get(string id) =>
        _jobs.TryGetValue(id, out var job) ? job : null;

    public JobDto? Cancel(string id)
    {
        // Only created or queued jobs can be canceled; any other job comes back unchanged, and an
        // unknown id gives null.
        if (!_jobs.TryGetValue(id, out var job) || job.State is not ("created" or "queued")) return job;
        var updated = Pending(job with
        {
            State = JobRunState.Canceled.ToString().ToLowerInvariant(),
            CompletedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
        _jobs[id] = updated;
        return updated;
    }

    public JobDto? ClaimNext(string? shopId, string? agentId)
    {
        // Local jobs are always candidates; cloud jobs only when both shopId and agentId are given
        // and match.
        var candidates = _jobs.Values.Where(candidate =>
            candidate.CloudJobId is null || (
                shopId is not null && agentId is not null
                && candidate.CloudShopId == shopId && candidate.CloudAgentId == agentId)).ToArray();
        // A queued job needs a document path to be claimable, which excludes staging failures.
        var queued = candidates
            .Where(candidate => candidate.State == JobRunState.Queued.ToString().ToLowerInvariant() && candidate.DocumentPath is not null)
            .ToArray();
        JobDto? current = candidates
            .Where(candidate => candidate.State == JobRunState.Printing.ToString().ToLowerInvariant() && candidate.CloudOrderId is not null)
            .OrderByDescending(candidate => candidate.StartedAt)
            .FirstOrDefault();
        if (current?.CloudOrderId is not null)
        {
            // The printing job found above itself meets this test, so any printing job that
            // belongs to an order makes this call return null.
            if (candidates.Any(candidate => candidate.CloudOrderId == current.CloudOrderId
                && candidate.State == JobRunState.Printing.ToString().ToLowerInvariant()))
            {
                return null;
            }
            current = queued
                .Where(candidate => candidate.CloudOrderId == current.CloudOrderId)
                .OrderBy(candidate => candidate.DocumentIndex ?? int.MaxValue)
                .ThenBy(candidate => candidate.CreatedAt)
                .FirstOrDefault();
        }

        JobDto? job = current;
        if (job is null)
        {
            // The oldest queued job decides; if it belongs to an order, that order's queued job
            // with the lowest DocumentIndex is taken instead, missing indexes last. E.g. order A
            // with index 2 queued first and index 0 queued later yields index 0.
            var next = queued
                .OrderBy(candidate => candidate.CreatedAt)
                .FirstOrDefault();
            job = next?.CloudOrderId is null
                ? next
                : queued
                    .Where(candidate => candidate.CloudOrderId == next.CloudOrderId)
                    .OrderBy(candidate => candidate.DocumentIndex ?? int.MaxValue)
                    .ThenBy(candidate => candidate.CreatedAt)
                    .First();
        }
        if (job is null) return null;
        // Marking the job printing with a start time makes it the blocker checked above on the
        // next call.
        var updated = job with
        {
            State = JobRunState.Printing.ToString().ToLowerInvariant(),
            StartedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        _jobs[job.Id] = updated;
        return updated;
    }

    /// <summary>Records the number of pages printed of a job that is printing.</summary>
    public JobDto? RecordProgress(string id, int pagesPrinted) =>
        Update(id, job => job.State == JobRunState.Printing.ToString().ToLowerInvariant()
            ? job with { PagesPrinted = Math.Max(job.PagesPrinted, pagesPrinted) }
            : job);

    /// <summary>
    /// Pages printed are raised to at least PagesTotal, and earlier error fields are cleared.
    /// </summary>
    public JobDto? Complete(string id, int? spoolerJobId = null) =>
        Update(id, job => Pending(job with
        {
            State = JobRunState.Completed.ToString().ToLowerInvariant(),
            SpoolerJobId = spoolerJobId,
            PagesPrinted = Math.Max(job.PagesPrinted, job.PagesTotal),
            CompletedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Error = null,
            ErrorCode = null
        }));

    /// <summary>
    /// For a cloud job, Pending makes the failure due for reporting at once.
    /// </summary>
    public JobDto? Fail(string id, string reason) =>
        Update(id, job => Pending(job with
        {
            State = JobRunState.Failed.ToString().ToLowerInvariant(),
            Error = reason,
            ErrorCode = "AGENT_EXECUTION_FAILED",
            CompletedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        }));

    /// <summary>
    /// A retried job is queued again with its RetryCount raised by one and its timestamps and
    /// report fields reset; any other job comes back unchanged.
    /// </summary>
    public JobDto? Retry(string id) =>
        Update(id, job => job.State == JobRunState.Failed.ToString().ToLowerInvariant()
            // Only local jobs (no CloudJobId) that have a document qualify; a job
            // from the cloud is retried on the cloud side (lease), not here.
            && job.DocumentPath is not null
            && job.CloudJobId is null
            ? job with
            {
                State = JobRunState.Queued.ToString().ToLowerInvariant(),
                Error = null,
                RetryCount = job.RetryCount + 1,
                StartedAt = null,
                CompletedAt = null,
                ErrorCode = null,
                ReportState = "none",
                ReportAttempts = 0
            }
            : job);

    /// <summary>
    /// Returns null for an unknown id; UpdatedAt is stamped even when the update function returns
    /// the record unchanged, e.g. RecordProgress on a job that is not printing.
    /// </summary>
    private JobDto? Update(string id, Func<JobDto, JobDto> update)
    {
        if (!_jobs.TryGetValue(id, out var current)) return null;
        var updated = update(current) with { UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        _jobs[id] = updated;
        return updated;
    }
}
