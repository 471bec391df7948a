namespace Welneza.PrintAgent.Contracts;

/// <summary>A job in the local queue, with the cloud fields of a leased job.</summary>
public sealed record JobDto(
    string Id,
    string State,
    string? PrinterId,
    string? DocumentName,
    int Copies,
    long CreatedAt,
    string? Error,
    string? CloudJobId,
    int PagesTotal,
    string? DocumentPath,
    string? CloudOrderId,
    string? CloudDocumentId,
    string? LeaseId,
    string? CloudShopId,
    string? CloudAgentId,
    string? OrderNumber,
    int? OrderPosition,
    int? DocumentIndex,
    bool Separator)
{
    public long? UpdatedAt { get; init; }
    public long? StartedAt { get; init; }
    public long? CompletedAt { get; init; }
    public string? ErrorCode { get; init; }

    /// <summary>"none" until a result waits to be reported: a new job can still be revoked.</summary>
    public string ReportState { get; init; } = "none";
    public int ReportAttempts { get; init; }
    public int RetryCount { get; init; }
    public int PagesPrinted { get; init; }
    public int? SpoolerJobId { get; init; }
}

/// <summary>What a new job is made of; the cloud fields stay null for a local job.</summary>
public sealed record EnqueueJobRequest(
    string? PrinterId,
    string? DocumentPath,
    string? DocumentName = null,
    int Copies = 1,
    int PagesTotal = 0,
    string? CloudJobId = null,
    string? LeaseId = null,
    string? CloudOrderId = null,
    string? CloudDocumentId = null,
    string? CloudShopId = null,
    string? CloudAgentId = null,
    string? OrderNumber = null,
    int? OrderPosition = null,
    int? DocumentIndex = null,
    bool Separator = false);

/// <summary>A job's states; each is written as its lower-case name.</summary>
public enum JobRunState
{
    Created,
    Queued,
    Printing,
    Completed,
    Failed,
    Canceled,
}

public interface IJobStore
{
    JobDto Enqueue(EnqueueJobRequest request);

    JobDto RecordStagingFailure(EnqueueJobRequest request, string reason);

    JobDto? FindCloudJob(string cloudJobId, string leaseId);

    int CountPendingReports(string shopId, string agentId);

    IReadOnlyList<JobDto> List();

    JobDto? Get(string id);
}

public sealed record JobListResponse(IReadOnlyList<JobDto> Jobs);

public sealed record JobIdRequest(string? Id);
