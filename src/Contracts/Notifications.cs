namespace Welneza.PrintAgent.Contracts;

/// <summary>cloud.state: doorbell and token states, reports waiting, the last sync (Unix ms) and error.</summary>
public sealed record CloudStateNotification(
    string Doorbell, string Token, int PendingReports, long? LastSyncAt, string? LastError);

/// <summary>board.changed: the doorbell's boardAt moved.</summary>
public sealed record BoardChangedNotification(long BoardAt);

/// <summary>orders.attention: a new order worth the user's attention.</summary>
public sealed record OrdersAttentionNotification(string Type, string OrderId, string? OrderNumber);

/// <summary>printer.status: a printer's bucket changed, with its failed jobs.</summary>
public sealed record PrinterStatusNotification(
    string PrinterId,
    string PrinterName,
    string Status,
    string PreviousStatus,
    string? StatusReason,
    IReadOnlyList<PrinterFailedJobDto> FailedJobs);
