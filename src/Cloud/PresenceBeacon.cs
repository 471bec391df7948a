using System.Text.Json;

namespace Welneza.PrintAgent.Core.Cloud;

/// <summary>
/// The heartbeat: posts the session's agentId to the cloud on <see cref="PresenceOptions.Interval"/>,
/// sooner after a failure, at once on <see cref="Wake"/>. Without a session it only waits.
/// </summary>
public sealed class PresenceBeacon
{
    private readonly AgentCloudContext _context;
    private readonly CloudApiClient _api;
    private readonly TimeProvider _time;
    private readonly PresenceOptions _options;
    private readonly Action<string>? _log;
    private readonly AsyncSignal _wake = new();

    public PresenceBeacon(AgentCloudContext context, CloudApiClient api, TimeProvider? time = null,
        PresenceOptions? options = null, Action<string>? log = null)
    {
        _context = context;
        _api = api;
        _time = time ?? TimeProvider.System;
        _options = options ?? new PresenceOptions();
        _log = log;
    }

    /// <summary>Cuts the current wait short, so the next heartbeat goes now. Never blocks.</summary>
    public void Wake() => _wake.Set();

    public async Task RunAsync(CancellationToken stop)
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var wait = await BeatAsync(stop).ConfigureAwait(false);
                await _wake.WaitAsync(wait, _time, stop).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    /// <summary>One heartbeat; returns how long to wait before the next.</summary>
    private async Task<TimeSpan> BeatAsync(CancellationToken stop)
    {
        var session = _context.Session;
        if (session is null)
            return _options.Interval;

        using var timeout = new CancellationTokenSource(_options.RequestTimeout, _time);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop, timeout.Token);
        try
        {
            using var response = await _api.SendAsync(HttpMethod.Post, "/api/v1/devices/heartbeat",
                JsonSerializer.Serialize(new { agentId = session.AgentId }), cts.Token).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
                return _options.Interval;
            _log?.Invoke($"heartbeat failed status={(int)response.StatusCode} agentId={session.AgentId}");
        }
        catch (Exception error) when (!stop.IsCancellationRequested)
        {
            _log?.Invoke($"heartbeat failed error={error.GetType().Name}: {error.Message}");
        }

        return _options.RetryAfterFailure;
    }
}
