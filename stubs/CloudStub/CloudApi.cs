// Stand-in for the shop cloud's HTTP API, behind a bearer ID token that this stand-in issued:
// device presence (heartbeat, offline), new jobs for a shop's agent (each bumps the shop's doorbell
// workAt, as the cloud does on new work), the agent's lease of its jobs, and their documents.
using System.Text.Json.Nodes;

namespace CloudStub;

public sealed record NewJob(
    string? AgentId, string? PrinterId, string? DocumentName, int? Copies, int? PagesTotal, string? OrderId,
    string? OrderNumber, int? OrderPosition, int? DocumentIndex, bool? Separator, string? Text);

public sealed record AgentRequest(string? AgentId);

public sealed record CloudJob(string JobId, string ShopId, string AgentId, NewJob Job)
{
    public string? LeaseId { get; set; }
}

public static class CloudApiEndpoints
{
    public static void MapCloudApi(this WebApplication app, StubSettings settings, TokenIssuer tokens, Doorbells doorbells, ILogger log)
    {
        var jobs = new List<CloudJob>();
        var api = app.MapGroup("/api/v1").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            if (tokens.Check(header.StartsWith("Bearer ") ? header["Bearer ".Length..] : null) is not { } token)
                return Results.Json(new { error = "unauthenticated" }, statusCode: 401);
            context.HttpContext.Items["shopId"] = token.ShopId;
            return await next(context);
        });
        string Shop(HttpContext http) => (string)http.Items["shopId"]!;

        api.MapPost("/devices/heartbeat", (HttpContext http, AgentRequest body) =>
        {
            log.LogInformation("heartbeat shopId={ShopId} agentId={AgentId} at={At:O}", Shop(http), body.AgentId, DateTimeOffset.UtcNow);
            return Results.Ok(new { ok = true });
        });

        api.MapPost("/devices/offline", (HttpContext http, AgentRequest body) =>
        {
            log.LogInformation("device offline shopId={ShopId} agentId={AgentId}", Shop(http), body.AgentId);
            return Results.Ok(new { ok = true });
        });

        api.MapPost("/jobs", (HttpContext http, NewJob body) =>
        {
            CloudJob job;
            lock (jobs)
            {
                job = new CloudJob($"cj_{jobs.Count + 1}", Shop(http), body.AgentId ?? settings.AgentId, body);
                jobs.Add(job);
            }

            var workAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            doorbells.For(job.ShopId).Write("patch", new JsonObject { ["workAt"] = workAt });
            log.LogInformation("job added jobId={JobId} shopId={ShopId} agentId={AgentId} workAt={WorkAt}", job.JobId, job.ShopId, job.AgentId, workAt);
            return Results.Ok(new { jobId = job.JobId });
        });

        api.MapPost("/jobs/lease", (HttpContext http, AgentRequest body) =>
        {
            lock (jobs)
            {
                var leased = jobs.Where(job => job.ShopId == Shop(http) && job.AgentId == body.AgentId).ToArray();
                foreach (var job in leased)
                    job.LeaseId ??= "lease_" + Guid.NewGuid().ToString("N")[..12];
                log.LogInformation("jobs leased shopId={ShopId} agentId={AgentId} count={Count}", Shop(http), body.AgentId, leased.Length);
                return Results.Ok(new
                {
                    jobs = leased.Select(job => new
                    {
                        jobId = job.JobId,
                        leaseId = job.LeaseId,
                        orderId = job.Job.OrderId,
                        documentId = "doc_" + job.JobId,
                        orderNumber = job.Job.OrderNumber,
                        orderPosition = job.Job.OrderPosition,
                        documentIndex = job.Job.DocumentIndex,
                        printerId = job.Job.PrinterId,
                        documentName = job.Job.DocumentName ?? job.JobId + ".txt",
                        copies = job.Job.Copies ?? 1,
                        pagesTotal = job.Job.PagesTotal ?? 1,
                        separator = job.Job.Separator ?? false,
                    }),
                });
            }
        });

        api.MapGet("/jobs/{jobId}/document", (HttpContext http, string jobId) =>
        {
            CloudJob? job;
            lock (jobs)
                job = jobs.FirstOrDefault(candidate => candidate.JobId == jobId && candidate.ShopId == Shop(http));
            return job?.Job.Text is { } text ? Results.Text(text, "text/plain") : Results.NotFound(new { error = "no document" });
        });
    }
}
