/*
 * Turns doorbell signals into local jobs. Signal only sets a wake flag, and RunAsync runs one pass
 * per wake. Each pass asks the API for the session's leased jobs, skips any already stored under
 * the same job and lease ids, downloads each new document into the staging folder and enqueues it
 * in the shared job store. A job whose download fails is stored as a staging failure instead.
 * After the pass, the pending-report count and the sync time go to CloudStatus.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Welneza.PrintAgent.Contracts;

namespace Welneza.PrintAgent.Core.Cloud;

/// <summary>
/// Brings the doorbell's work into the job queue: each signal runs one pass that leases the
/// session's jobs, stages their documents as <c>&lt;jobId&gt;/&lt;leaseId&gt;/&lt;documentName&gt;</c>
/// and enqueues them.
/// </summary>
public sealed class CloudJobSync : ISyncTrigger
{
    private readonly AgentCloudContext _context;
    private readonly CloudApiClient _api;
    private readonly IJobStore _jobs;
    private readonly CloudStatus _status;
    private readonly string _stagingFolder;
    private readonly TimeProvider _time;
    private readonly Action<string>? _log;
    private readonly AsyncSignal _wake = new();

    public CloudJobSync(AgentCloudContext context, CloudApiClient api, IJobStore jobs, CloudStatus status,
        string stagingFolder, TimeProvider? time = null, Action<string>? log = null)
    {
        _context = context;
        _api = api;
        _jobs = jobs;
        _status = status;
        _stagingFolder = stagingFolder;
        _time = time ?? TimeProvider.System;
        _log = log;
    }

    /// <summary>Wakes the loop; a signal during a pass gives one more pass. Never blocks.</summary>
    public void Signal(string reason)
    {
        _log?.Invoke($"sync signal reason={reason}");
        _wake.Set();
    }

    public async Task RunAsync(CancellationToken stop)
    {
        try
        {
            while (true)
            {
                await _wake.WaitAsync(stop).ConfigureAwait(false);
                try
                {
                    await SyncOnceAsync(stop).ConfigureAwait(false);
                }
                catch (Exception error) when (!stop.IsCancellationRequested)
                {
                    // A failed pass only sets the status error, and the loop returns to waiting,
                    // so the next signal retries. Once stop is requested the exception is not
                    // caught here, and a cancellation ends RunAsync quietly in the outer catch.
                    _log?.Invoke($"sync failed error={error.GetType().Name}: {error.Message}");
                    _status.SetLastError("Job sync failed: " + error.Message);
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    private async Task SyncOnceAsync(CancellationToken stop)
    {
        // Without a session nothing is leased and the status keeps its old sync time.
        var session = _context.Session;
        if (session is null)
            return;

        LeaseResponse? lease;
        using (var response = await _api.SendAsync(HttpMethod.Post, "/api/v1/jobs/lease",
            JsonSerializer.Serialize(new { agentId = session.AgentId }), stop).ConfigureAwait(false))
        {
            // A refused lease throws before any job is staged, so the whole pass fails and no
            // counts are updated.
            response.EnsureSuccessStatusCode();
            lease = await response.Content.ReadFromJsonAsync<LeaseResponse>(AgentJson.Options, stop).ConfigureAwait(false);
        }

        // A null reply or a null job list leaves nothing to stage, but the status is still
        // updated.
        foreach (var job in lease?.Jobs ?? [])
        {
            // Matching needs both ids, so a repeated lease of the same job is skipped. The same
            // job under a new lease id is staged again into its own lease folder.
            if (_jobs.FindCloudJob(job.JobId, job.LeaseId) is not null)
                continue;
            // Only the name is kept, so the staged file stays inside its job and lease folders.
            var path = Path.Combine(_stagingFolder, job.JobId, job.LeaseId, Path.GetFileName(job.DocumentName));
            // With staging folder /data/staging, job cj_1, lease lease_ab and name ../a.txt, the
            // file lands at /data/staging/cj_1/lease_ab/a.txt, while the request keeps ../a.txt as
            // its DocumentName.
            var request = new EnqueueJobRequest(job.PrinterId, path, job.DocumentName, job.Copies, job.PagesTotal,
                job.JobId, job.LeaseId, job.OrderId, job.DocumentId, session.ShopId, session.AgentId,
                job.OrderNumber, job.OrderPosition, job.DocumentIndex, job.Separator);
            try
            {
                using var document = await _api.SendAsync(HttpMethod.Get,
                    $"/api/v1/jobs/{Uri.EscapeDataString(job.JobId)}/document", null, stop).ConfigureAwait(false);
                // A non-success status throws HttpRequestException, so the catch below records the
                // job as a staging failure.
                document.EnsureSuccessStatusCode();
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // File.Create overwrites an earlier copy. The file is closed before Enqueue, so
                // the queued job points at a finished file.
                await using (var file = File.Create(path))
                    await document.Content.CopyToAsync(file, stop).ConfigureAwait(false);
                var queued = _jobs.Enqueue(request);
                _log?.Invoke($"sync job queued id={queued.Id} cloudJobId={job.JobId} leaseId={job.LeaseId}");
            }
            catch (Exception error) when (error is HttpRequestException or IOException or UnauthorizedAccessException)
            {
                // Only HTTP, IO and access errors are contained per job, and the loop moves on to
                // the next job. Any other exception, cancellation included, ends the pass.
                var failed = _jobs.RecordStagingFailure(request, error.Message);
                _log?.Invoke($"sync staging failed id={failed.Id} cloudJobId={job.JobId} error={error.Message}");
            }
        }

        // Counted after staging, so the status reflects this pass's new entries.
        var pending = _jobs.CountPendingReports(session.ShopId, session.AgentId);
        _status.Update(state => state with
        {
            LastSyncAt = _time.GetUtcNow().ToUnixTimeMilliseconds(),
            PendingReports = pending,
        });
    }

    /// <summary>
    /// Read with the web JSON options, so the camelCase names from the API bind case-insensitively.
    /// </summary>
    private sealed record LeaseResponse(IReadOnlyList<LeasedJob>? Jobs);

    private sealed record LeasedJob(
        string JobId, string LeaseId, string? OrderId, string? DocumentId, string? OrderNumber, int? OrderPosition,
        int? DocumentIndex, string? PrinterId, string DocumentName, int Copies, int PagesTotal, bool Separator);
}
