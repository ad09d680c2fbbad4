/*
 * Immutable records describing support requests, a timestamped snapshot of several requests, and
 * history entries returned in pages.
 */
namespace Pelsavel.Core;

public sealed record SupportRequest(
    string RequestId,
    string SessionId,
    string Hostname,
    string Platform,
    string ClientVersion,
    string PublicIp,
    string[] LocalAddresses,
    DateTimeOffset CreatedAt,
    DateTimeOffset Expires,
    string State,
    SupportParticipant[] Participants);

/// <summary>
/// Pairs an array of requests with a single ServerTime value carried alongside it.
/// </summary>
public sealed record SupportQueueSnapshot(
    SupportRequest[] Requests,
    DateTimeOffset ServerTime);

/// <summary>
/// AcceptedAt, ReadyAt and EndedAt are nullable and can be left unset; Reason and ApprovedBy
/// default to null, so callers may omit them.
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

public sealed record SupportHistoryPage(
    SupportHistoryEntry[] Entries,
    int Offset,
    bool HasMore);
