namespace Pelsavel.Core;

/// <summary>
/// Only RequestedAt is always present; later timestamps, Reason and ApprovedBy may be null.
/// </summary>
public sealed record SupportHistoryEntry(
    string Id,
    string RequestId,
    string SessionId,
    string Hostname,
    string PublicIp,
    string Technician,
    string TechnicianName,
    DateTimeOffset RequestedAt,
    DateTimeOffset? AcceptedAt,
    DateTimeOffset? ReadyAt,
    DateTimeOffset? EndedAt,
    string Status,
    string? Reason = null,
    string? ApprovedBy = null);
