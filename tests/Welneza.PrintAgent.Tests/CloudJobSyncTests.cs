/*
 * Runs CloudJobSync and DoorbellClient together against CloudRig's fake cloud, so a doorbell event
 * carrying workAt is what starts each sync pass. A pass leases jobs, downloads each document into
 * the staging folder and queues it in InMemoryJobStore. It then shows three things: a lease that
 * repeats adds nothing, a failed pass is recorded in the status while the loop keeps going, and
 * Signal starts a pass without the doorbell. Both loops run until the token source is canceled.
 */
using System.Net;
using Welneza.PrintAgent.Core;
using Welneza.PrintAgent.Core.Cloud;

namespace Welneza.PrintAgent.Tests;

public class CloudJobSyncTests
{
    [Fact]
    public async Task DoorbellWorkIsLeasedStagedAndQueuedOnce()
    {
        var rig = new CloudRig();
        var staging = Directory.CreateTempSubdirectory().FullName;
        var jobs = new InMemoryJobStore();
        var sync = new CloudJobSync(rig.Context, rig.Api, jobs, rig.Status, staging, rig.Time);
        // The Answer lambda captures this local, so reassigning it further down changes what the
        // lease endpoint returns on later passes.
        var leaseStatus = HttpStatusCode.OK;
        // Only c1 has a document route; c2's download falls through to 404, which is how its
        // staging failure is produced.
        rig.Answer = request => request.RequestUri!.AbsolutePath switch
        {
            "/api/v1/jobs/lease" => CloudRig.Json(leaseStatus, """
                {"jobs":[{"jobId":"c1","leaseId":"l1","orderId":"o1","documentName":"menu.txt","copies":2,"pagesTotal":1,"printerId":"p1"},
                         {"jobId":"c2","leaseId":"l1","documentName":"gone.pdf","copies":1}]}
                """),
            "/api/v1/jobs/c1/document" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("Soup of the day") },
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        };
        var doorbell = new DoorbellClient(rig.Context, rig.Tokens, sync, rig.Notifier, rig.Status, rig.Http, rig.Time);
        using var stop = new CancellationTokenSource();
        var loops = new[] { sync.RunAsync(stop.Token), doorbell.RunAsync(stop.Token) };
        var feed = await rig.Stream(0);

        feed.Send("put", """{"path":"/","data":{"workAt":1}}""");
        await CloudRig.WaitUntil(() => rig.Status.Current.LastSyncAt is not null);
        Assert.Contains("""POST /api/v1/jobs/lease {"agentId":"agent1"}""", rig.Requests);
        var queued = jobs.FindCloudJob("c1", "l1")!;
        Assert.Equal(("queued", "shop1", "agent1", 2, "o1"), (queued.State, queued.CloudShopId, queued.CloudAgentId, queued.Copies, queued.CloudOrderId));
        Assert.Equal(Path.Combine(staging, "c1", "l1", "menu.txt"), queued.DocumentPath);
        Assert.Equal("Soup of the day", File.ReadAllText(queued.DocumentPath!));
        var failed = jobs.FindCloudJob("c2", "l1")!;
        Assert.Equal(("failed", "AGENT_STAGING_FAILED"), (failed.State, failed.ErrorCode));
        // The one pending report is c2's staging failure, which is waiting to be reported to the
        // cloud.
        Assert.Equal(1, rig.Status.Current.PendingReports);

        // The same lease again adds nothing.
        rig.Time.Advance(TimeSpan.FromSeconds(1));
        feed.Send("patch", """{"path":"/","data":{"workAt":2}}""");
        // The clock was moved a second ahead, so this pass's LastSyncAt differs from the first
        // pass's value and the wait cannot be met by the earlier pass.
        await CloudRig.WaitUntil(() => rig.Status.Current.LastSyncAt == rig.Time.GetUtcNow().ToUnixTimeMilliseconds());
        Assert.Equal(2, jobs.List().Count);
        // c1/l1 is already held, so the second lease pass did not download its document again.
        Assert.Single(rig.Requests, request => request.StartsWith("GET /api/v1/jobs/c1/document"));

        // A failed pass is reported, and the loop goes on.
        leaseStatus = HttpStatusCode.InternalServerError;
        feed.Send("patch", """{"path":"/","data":{"workAt":3}}""");
        await CloudRig.WaitUntil(() => rig.Status.Current.LastError is not null);
        Assert.StartsWith("Job sync failed", rig.Status.Current.LastError);
        leaseStatus = HttpStatusCode.OK;
        rig.Time.Advance(TimeSpan.FromSeconds(1));
        sync.Signal("test");
        await CloudRig.WaitUntil(() => rig.Status.Current.LastSyncAt == rig.Time.GetUtcNow().ToUnixTimeMilliseconds());

        // Awaiting the loops after cancel checks that both end without throwing.
        stop.Cancel();
        await Task.WhenAll(loops);
    }
}
