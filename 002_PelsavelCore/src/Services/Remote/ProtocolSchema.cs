/*
 * Shapes for the support queue and its history: host hello and connect-action messages, a queue
 * snapshot that starts idle with no request in progress, paged history records, and a failure
 * reply.
 */
namespace Pelsavel.Core.Services.Remote;

internal sealed class QueueHostHello
{
    public string Type { get; init; } = "";
    public string Host { get; init; } = "";
    public bool Busy { get; init; }
}

internal sealed class QueueConnectRequest
{
    public string Action { get; init; } = "";
    /// <summary>
    /// PairId is nullable, so an action can be sent without naming a pair.
    /// </summary>
    public string? PairId { get; init; }
}

internal sealed class SupportQueueSnapshot
{
    public bool RequestInProgress { get; init; }
    public string Status { get; init; } = "idle";
    public string Message { get; init; } = "";
}

/// <summary>
/// Positional record with lower-case parameters, so its property names are lower-case too, and
/// equality compares all fourteen values.
/// </summary>
internal sealed record SupportHistoryEntry(
    string caseId,
    string createdAt,
    string responder,
    string helpRequester,
    string closeReason,
    string summary,
    string notes,
    DateTimeOffset startedAt,
    DateTimeOffset? helpRequesterJoinedAt,
    DateTimeOffset? closedAt,
    DateTimeOffset? reconnectExpiresAt,
    string responderControlRequest,
    string participants,
    string currentMonitor
);

/// <summary>
/// Items is an array, so record equality compares it by reference, not by content.
/// </summary>
internal sealed record SupportHistoryPage(
    SupportHistoryEntry[] items,
    int page,
    int pageSize,
    int total,
    int totalPages
);

internal sealed class SupportFailure
{
    public string Kind { get; init; } = "failure";
    /// <summary>
    /// Code is a string here, unlike the enum Code on ConnectFailure.
    /// </summary>
    public string Code { get; init; } = "";
    public string Message { get; init; } = "";
}
