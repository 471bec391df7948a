/*
 * Runs PresenceBeacon and ConnectivityMonitor against CloudRig, counting its recorded requests to
 * time heartbeats under a clock the test moves. Heartbeats follow a 60-second interval and retry
 * after 15 seconds following a server error. Wake sends one at once, and nothing is posted without
 * a session. A clock jump that the monitor treats as a resume wakes both the doorbell and the
 * beacon.
 */
using System.Net;
using Welneza.PrintAgent.Core.Cloud;

namespace Welneza.PrintAgent.Tests;

public class PresenceTests
{
    /// <summary>
    /// A recorded request is method, path and JSON body on one line, and Beats counts exact matches
    /// of this text.
    /// </summary>
    private const string Heartbeat = """POST /api/v1/devices/heartbeat {"agentId":"agent1"}""";

    private static int Beats(CloudRig rig) => rig.Requests.Count(request => request == Heartbeat);

    [Fact]
    public async Task HeartbeatsFollowIntervalRetryAndWake()
    {
        var rig = new CloudRig();
        // One status per beat: the 500 on the second beat makes the third come about 15 seconds
        // later instead of 60.
        var statuses = new Queue<HttpStatusCode>([HttpStatusCode.OK, HttpStatusCode.InternalServerError, HttpStatusCode.OK, HttpStatusCode.OK]);
        rig.Answer = _ => new HttpResponseMessage(statuses.Dequeue());
        var beacon = new PresenceBeacon(rig.Context, rig.Api, rig.Time);
        using var stop = new CancellationTokenSource();
        var run = beacon.RunAsync(stop.Token);

        await CloudRig.WaitUntil(() => Beats(rig) == 1);
        // The value AdvanceUntil returns must fall between 60 and 61 for the normal interval, then
        // between 15 and 16 after the failed beat.
        Assert.InRange(await rig.AdvanceUntil(() => Beats(rig) == 2), 60, 61);
        Assert.InRange(await rig.AdvanceUntil(() => Beats(rig) == 3), 15, 16);
        beacon.Wake();
        await CloudRig.WaitUntil(() => Beats(rig) == 4);
        stop.Cancel();
        await run;
    }

    [Fact]
    public async Task NoSessionPostsNothing()
    {
        var rig = new CloudRig(session: false);
        using var stop = new CancellationTokenSource();
        var run = new PresenceBeacon(rig.Context, rig.Api, rig.Time).RunAsync(stop.Token);
        // The condition is never true, so AdvanceUntil runs to its cap of 130, past two normal
        // intervals.
        await rig.AdvanceUntil(() => false, most: 130);
        Assert.Empty(rig.Requests);
        stop.Cancel();
        await run;
    }

    [Fact]
    public async Task AResumeTickWakesTheDoorbellAndTheBeacon()
    {
        // Per these cases, 45 against 5 is a resume but 15 against 5 is not, and with equal
        // arguments 36 is a resume while 35 is not.
        Assert.True(ConnectivityMonitor.IsResume(TimeSpan.FromSeconds(45), TimeSpan.FromSeconds(5), ConnectivityMonitor.TickInterval));
        Assert.False(ConnectivityMonitor.IsResume(TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(5), ConnectivityMonitor.TickInterval));
        Assert.True(ConnectivityMonitor.IsResume(TimeSpan.FromSeconds(36), TimeSpan.FromSeconds(36), ConnectivityMonitor.TickInterval));
        Assert.False(ConnectivityMonitor.IsResume(TimeSpan.FromSeconds(35), TimeSpan.FromSeconds(35), ConnectivityMonitor.TickInterval));

        var rig = new CloudRig();
        var doorbell = new DoorbellClient(rig.Context, rig.Tokens, rig, rig.Notifier, rig.Status, rig.Http, rig.Time);
        var beacon = new PresenceBeacon(rig.Context, rig.Api, rig.Time);
        using var stop = new CancellationTokenSource();
        var loops = new[]
        {
            doorbell.RunAsync(stop.Token), beacon.RunAsync(stop.Token),
            new ConnectivityMonitor(doorbell, rig.Time, presence: beacon).RunAsync(stop.Token),
        };
        await rig.Stream(0);
        await CloudRig.WaitUntil(() => Beats(rig) == 1);
        // Gives the three loops time to settle after the first beat before the clock jumps.
        await Task.Delay(100);

        // A 40-second jump, above the 36 shown to count as a resume, is what brings the second
        // beat.
        rig.Time.Advance(TimeSpan.FromSeconds(40));
        await rig.Stream(1);
        await CloudRig.WaitUntil(() => Beats(rig) == 2);
        stop.Cancel();
        await Task.WhenAll(loops);
    }
}
