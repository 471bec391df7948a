using Welneza.PrintAgent.Contracts;

namespace Welneza.PrintAgent.Core;

/// <summary>
/// How long a finished staged document lingers before <see cref="Sweep"/> deletes it: long enough for
/// a retried print and for someone to inspect what printed.
/// </summary>
public static class StagedDocument
{
    /// <summary>24h after the agent and the cloud finished, the staged document is disposable.</summary>
    public static readonly TimeSpan PrintedKeep = TimeSpan.FromHours(24);

    /// <summary>True for a job whose staged document can go.</summary>
    public static bool IsSpent(JobDto job, DateTimeOffset now) => job.State switch
    {
        "completed" => job.CloudJobId is null || job.CompletedAt is not { } at
            || now.ToUnixTimeMilliseconds() - at >= (long) PrintedKeep.TotalMilliseconds,
        // Failed and cancelled documents are kept no longer once the cloud knows the job.
        "failed" or "canceled" => job.CloudJobId is not null,
        _ => false,
    };

    /// <summary>Deletes the staged file and its now empty per-job folder.</summary>
    public static void TryDelete(JobDto job)
        => TryDelete(job, DateTimeOffset.UtcNow);

    /// <summary>
    /// Callable on any job update: a job with no document path, or one not yet spent, keeps its
    /// file and folders.
    /// </summary>
    public static void TryDelete(JobDto job, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(job.DocumentPath) || !IsSpent(job, now))
        {
            return;
        }

        try
        {
            // File.Delete does not throw for a file that is already gone, so a repeated call still
            // reaches the folder cleanup.
            File.Delete(job.DocumentPath);
            var directory = Path.GetDirectoryName(job.DocumentPath);
            if (!TryRemoveEmpty(directory))
            {
                return;
            }

            // The parent is removed only when the layout is <CloudJobId>/<LeaseId>/file, so a
            // document staged elsewhere never takes an unrelated parent folder with it.
            var parent = Path.GetDirectoryName(directory);
            if (job.CloudJobId is not null
                && string.Equals(Path.GetFileName(directory), job.LeaseId, StringComparison.Ordinal)
                && string.Equals(Path.GetFileName(parent), job.CloudJobId, StringComparison.Ordinal))
            {
                TryRemoveEmpty(parent);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The state must not hang on a file that refuses to go.
        }
    }

    /// <summary>Startup sweep: the agent may have died before deleting, so staging is re-derived.</summary>
    public static void Sweep(IJobStore jobs)
        => Sweep(jobs, DateTimeOffset.UtcNow);

    public static void Sweep(IJobStore jobs, DateTimeOffset now)
    {
        foreach (var job in jobs.List())
        {
            // Only jobs the cloud knows are swept; File.Exists skips jobs already cleaned, and
            // TryDelete rechecks IsSpent itself.
            if (job.CloudJobId is not null
                && !string.IsNullOrWhiteSpace(job.DocumentPath)
                && IsSpent(job, now)
                && File.Exists(job.DocumentPath))
            {
                TryDelete(job, now);
            }
        }
    }

    /// <summary>
    /// True only when this call removed the folder; a folder still holding another attempt's file
    /// stays.
    /// </summary>
    private static bool TryRemoveEmpty(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory)
            || !Directory.Exists(directory)
            || Directory.EnumerateFileSystemEntries(directory).Any())
        {
            return false;
        }

        Directory.Delete(directory);
        return true;
    }
}
