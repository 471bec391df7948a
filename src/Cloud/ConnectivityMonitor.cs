using System.Net.NetworkInformation;

namespace Welneza.PrintAgent.Core.Cloud;

/// <summary>
/// Wakes the doorbell and the presence beacon on a resume from suspend — found by a 5 s tick
/// comparing the wall clock with the monotonic one — and on the network-change events.
/// </summary>
public sealed class ConnectivityMonitor
{
    public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(5);

    private readonly DoorbellClient _doorbell;
    private readonly TimeProvider _time;
    private readonly Action<string>? _log;
    private readonly PresenceBeacon? _presence;

    public ConnectivityMonitor(DoorbellClient doorbell, TimeProvider? time = null, Action<string>? log = null,
        PresenceBeacon? presence = null)
    {
        _doorbell = doorbell;
        _time = time ?? TimeProvider.System;
        _log = log;
        _presence = presence;
    }

    public async Task RunAsync(CancellationToken stop)
    {
        NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnAddressChanged;

        try
        {
            // Both clocks are sampled together so that each tick compares two spans measured over
            // the same interval.
            var wall = _time.GetUtcNow();
            var mono = _time.GetTimestamp();

            while (!stop.IsCancellationRequested)
            {
                // On stop, Delay throws OperationCanceledException, which the filtered catch below
                // swallows; a cancellation from any other source still propagates.
                await Task.Delay(TickInterval, _time, stop).ConfigureAwait(false);

                var wallNow = _time.GetUtcNow();
                var monoNow = _time.GetTimestamp();
                var wallElapsed = wallNow - wall;
                var monoElapsed = _time.GetElapsedTime(mono, monoNow);

                // After a 40 s suspend the wall span is about 45 s and the monotonic span about 5
                // s, a 40 s gap, which is over the 10 s limit.
                if (IsResume(wallElapsed, monoElapsed, TickInterval))
                {
                    _log?.Invoke($"resume detected wallGapMs={(long)wallElapsed.TotalMilliseconds} " +
                        $"monoGapMs={(long)monoElapsed.TotalMilliseconds}");
                    // Only resume passes true; network events pass false.
                    _doorbell.Wake("resume", true);
                    _presence?.Wake();
                }

                // The baselines move every tick, so a single suspend is reported once, not on
                // every tick after it.
                wall = wallNow;
                mono = monoNow;
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        finally
        {
            // NetworkChange events are static, so without unsubscribing here the handlers would
            // keep this monitor alive and keep firing after it stops.
            NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
            NetworkChange.NetworkAddressChanged -= OnAddressChanged;
        }
    }

    /// <summary>
    /// A real gap: the wall clock leapt ahead of the monotonic one by more than 10 s (suspend),
    /// or the tick ran more than 30 s long on its own. Steady 5 s ticks produce neither delta.
    /// </summary>
    internal static bool IsResume(TimeSpan wallElapsed, TimeSpan monoElapsed, TimeSpan interval)
    {
        // The second test catches a stall where both clocks advanced alike: with the 5 s interval,
        // a monotonic span over 35 s counts as a resume.
        return wallElapsed - monoElapsed > TimeSpan.FromSeconds(10)
            || monoElapsed > interval + TimeSpan.FromSeconds(30);
    }

    private void OnAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // Losing the network wakes nothing; only its return does.
        if (e.IsAvailable)
        {
            _doorbell.Wake("network available", false);
            _presence?.Wake();
        }
    }

    private void OnAddressChanged(object? sender, EventArgs e)
    {
        _doorbell.Wake("network address changed", false);
        _presence?.Wake();
    }
}
