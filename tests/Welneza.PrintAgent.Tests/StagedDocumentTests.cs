/*
 * Tests StagedDocument, which decides when a job's staged file is spent and deletes it. Completed
 * local jobs and failed cloud jobs are spent. A completed cloud job is spent only when it is old
 * (25 hours yes, 1 hour no). Deletion removes the job and lease folders when they match the job's
 * cloud id and lease id; otherwise it removes just the file.
 */
using Welneza.PrintAgent.Contracts;
using Welneza.PrintAgent.Core;

namespace Welneza.PrintAgent.Tests;

public class StagedDocumentTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// Only state, cloud job id, completion time, document path and lease id vary; every other
    /// JobDto field is fixed.
    /// </summary>
    private static JobDto Job(string state, string? cloudJobId, long? completedAt = null, string? path = null, string? leaseId = "l1") =>
        new("j1", state, "p1", "d.pdf", 1, 0, null, cloudJobId, 1, path, null, null, leaseId, "s", "a", null, null, null, false)
        {
            CompletedAt = completedAt,
        };

    [Fact]
    public void SpentRules()
    {
        // One hour and 25 hours fall on either side of the window in which a completed cloud job
        // is kept.
        var recent = Now.AddHours(-1).ToUnixTimeMilliseconds();
        var old = Now.AddHours(-25).ToUnixTimeMilliseconds();
        Assert.True(StagedDocument.IsSpent(Job("completed", null, recent), Now));
        Assert.False(StagedDocument.IsSpent(Job("completed", "c1", recent), Now));
        Assert.True(StagedDocument.IsSpent(Job("completed", "c1", old), Now));
        Assert.True(StagedDocument.IsSpent(Job("failed", "c1"), Now));
        Assert.False(StagedDocument.IsSpent(Job("failed", null), Now));
        Assert.False(StagedDocument.IsSpent(Job("printing", "c1"), Now));
    }

    [Fact]
    public void TryDeleteRemovesTheJobAndLeaseFoldersButNoUnrelatedParent()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var staged = Stage(root, "c1", "l1");
        // A spent job at root/c1/l1/d.pdf leaves root empty, so both folders go along with the
        // file.
        StagedDocument.TryDelete(Job("failed", "c1", path: staged), Now);
        Assert.Equal([], Directory.EnumerateFileSystemEntries(root));

        var store = new InMemoryJobStore();
        var queued = store.Enqueue(new EnqueueJobRequest("p1", Stage(root, "c3", "l3"), CloudJobId: "c3", LeaseId: "l3"));
        // A cancelled queued cloud job is deleted the same way, through the JobDto that Cancel
        // returns.
        StagedDocument.TryDelete(store.Cancel(queued.Id)!, Now);
        Assert.Equal([], Directory.EnumerateFileSystemEntries(root));

        // The folders inbox/other don't match c1/l1: the file is deleted but the inbox folder
        // stays.
        var elsewhere = Stage(root, "inbox", "other");
        StagedDocument.TryDelete(Job("failed", "c1", path: elsewhere), Now);
        Assert.False(File.Exists(elsewhere));
        Assert.True(Directory.Exists(Path.Combine(root, "inbox")));

        var kept = Stage(root, "c2", "l1");
        // A cloud job completed just now is not spent, so its file survives.
        StagedDocument.TryDelete(Job("completed", "c2", Now.ToUnixTimeMilliseconds(), kept), Now);
        Assert.True(File.Exists(kept));
    }

    [Fact]
    public void SweepDeletesSpentStagedDocumentsOfCloudJobs()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var store = new InMemoryJobStore();
        var failed = store.Enqueue(new EnqueueJobRequest("p1", Stage(root, "c1", "l1"), CloudJobId: "c1", LeaseId: "l1"));
        store.Fail(failed.Id, "jam");
        var queued = store.Enqueue(new EnqueueJobRequest("p1", Stage(root, "c2", "l1"), CloudJobId: "c2", LeaseId: "l1"));

        // Sweep walks the store: the failed c1 job's folder goes and the queued c2 document stays.
        StagedDocument.Sweep(store);

        Assert.False(Directory.Exists(Path.Combine(root, "c1")));
        Assert.True(File.Exists(queued.DocumentPath));
    }

    /// <summary>
    /// Creates root/jobFolder/leaseFolder/d.pdf with a few bytes of content and returns the file
    /// path.
    /// </summary>
    private static string Stage(string root, string jobFolder, string leaseFolder)
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, jobFolder, leaseFolder)).FullName;
        var path = Path.Combine(folder, "d.pdf");
        File.WriteAllText(path, "%PDF");
        return path;
    }
}
