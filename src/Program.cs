/*
 * Builds one object graph on shared pieces. A single notifier and CloudStatus feed the pipe
 * clients. One AgentCloudContext and one HttpClient serve the token manager, the API client, the
 * doorbell and the heartbeat. The in-memory job store is shared by sync, the printer watcher and
 * the pipe handlers. Every loop gets the same stop token, and shutdown first reports the device
 * offline within three seconds before cancelling them all.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Welneza.PrintAgent.Contracts;
using Welneza.PrintAgent.Core;
using Welneza.PrintAgent.Core.Cloud;
using Welneza.PrintAgent.Core.Handlers;
using Welneza.PrintAgent.Ipc;

// The start: reads the settings, connects the agent's parts and runs their loops until
// agent.shutdown, Ctrl+C or SIGTERM.
var settingsPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "agentsettings.json"));
// A file holding only the JSON null literal stops start-up with this exception.
var settings = JsonSerializer.Deserialize<AgentSettings>(File.ReadAllText(settingsPath), AgentJson.Options)
    ?? throw new InvalidDataException("empty settings file: " + settingsPath);
// Rooted paths stay as they are, while others are resolved against the settings file's folder:
// with /opt/agent/agentsettings.json, data becomes /opt/agent/data.
string Resolve(string path) => Path.GetFullPath(path, Path.GetDirectoryName(settingsPath)!);

Action<string> log = AgentTrace.Write;
var notifier = new AgentNotifier();
var status = new CloudStatus(notifier);
var secrets = new FileSecretStore(Resolve(settings.SecretsFile));
// The session comes straight from the settings, so sync and heartbeat have a shop and agent id
// from the start.
var context = new AgentCloudContext(secrets, new CloudConfig(settings.ServerBaseUrl, settings.DatabaseUrl),
    new CloudSession(settings.ShopId, settings.AgentId));
// The doorbell stream is long-lived: every caller bounds its own requests.
using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
var tokens = new FirebaseTokenManager(context, secrets, status, http, log: log, endpoint: settings.TokenEndpoint);
var api = new CloudApiClient(context, tokens, http, log);
var jobs = new InMemoryJobStore();
StagedDocument.Sweep(jobs);
var sync = new CloudJobSync(context, api, jobs, status, Path.Combine(Resolve(settings.DataFolder), "staging"), log: log);
var doorbell = new DoorbellClient(context, tokens, sync, notifier, status, http, log: log);
var presence = new PresenceBeacon(context, api, log: log);
var connectivity = new ConnectivityMonitor(doorbell, log: log, presence: presence);
var printersFile = Resolve(settings.PrintersFile);
var printers = new StaticPrinterCatalog(ReadPrinters(printersFile));
var watcher = new PrinterStatusWatcher(printers, jobs, notifier.Publish);
var runtime = new AgentRuntime(printers, jobs, status);
var server = new RpcPipeServer(settings.PipeName,
[
    new PingHandler(), new StatusHandler(runtime), new ShutdownHandler(runtime), new PrintersListHandler(runtime),
    new PrintersRefreshHandler(runtime), new JobsListHandler(runtime), new JobsGetHandler(runtime),
], notifier, log);
// A new client learns the cloud state at once.
server.ClientConnected += status.Republish;

using var stop = new CancellationTokenSource();
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
void OnSignal(PosixSignalContext signal)
{
    // Setting Cancel suppresses the default termination, so the process goes through the orderly
    // shutdown below instead.
    signal.Cancel = true;
    log($"signal received signal={signal.Signal}");
    stop.Cancel();
}

Task[] loops =
[
    tokens.RunAsync(stop.Token), sync.RunAsync(stop.Token), doorbell.RunAsync(stop.Token),
    presence.RunAsync(stop.Token), connectivity.RunAsync(stop.Token), watcher.RunAsync(stop.Token),
    server.RunAsync(stop.Token), WatchPrintersFileAsync(stop.Token),
];
log($"agent started pipe={settings.PipeName} shopId={settings.ShopId} agentId={settings.AgentId}");
try
{
    // Returns when agent.shutdown completes the runtime's task. A signal cancels stop instead, and
    // that cancellation is swallowed, so both paths reach the same shutdown steps.
    await runtime.ShutdownRequested.WaitAsync(stop.Token);
}
catch (OperationCanceledException)
{
}

// Runs before stop is cancelled, while the HTTP pieces are still in use, and is bounded to three
// seconds.
await api.MarkDeviceOfflineAsync(TimeSpan.FromSeconds(3));
stop.Cancel();
// If any loop faulted rather than ending on cancellation, WhenAll rethrows its exception here and
// agent stopped is never logged.
await Task.WhenAll(loops);
log("agent stopped");
return 0;

// A printers file holding JSON null gives an empty list.
static IReadOnlyList<PrinterDto> ReadPrinters(string path) =>
    JsonSerializer.Deserialize<PrinterDto[]>(File.ReadAllText(path), AgentJson.Options) ?? [];

// The development stand-in for the Windows printer listener: the printers file, re-read when it changes.
async Task WatchPrintersFileAsync(CancellationToken cancellationToken)
{
    // Changes are found by polling the last-write time once a second. Any different time counts as
    // a change.
    var seen = File.GetLastWriteTimeUtc(printersFile);
    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
    try
    {
        while (await timer.WaitForNextTickAsync(cancellationToken))
        {
            var changed = File.GetLastWriteTimeUtc(printersFile);
            if (changed == seen)
                continue;
            // Updated before reading, so an unreadable file is not retried until it changes again,
            // and the old printer list stays in place meanwhile.
            seen = changed;
            try
            {
                printers.Replace(ReadPrinters(printersFile));
                log($"printers file reloaded count={printers.List().Count}");
            }
            catch (Exception error) when (error is IOException or JsonException)
            {
                log($"printers file unreadable error={error.Message}");
            }
        }
    }
    catch (OperationCanceledException)
    {
    }
}

/// <summary>The agent's settings file; relative paths are relative to the file.</summary>
internal sealed record AgentSettings(
    string PipeName,
    string ServerBaseUrl,
    string DatabaseUrl,
    string TokenEndpoint,
    string ShopId,
    string AgentId,
    string SecretsFile,
    string DataFolder,
    string PrintersFile);
