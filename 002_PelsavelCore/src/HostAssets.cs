/*
 * Two immutable records, each tagged by a Type string; all other members except PairId default to
 * null or false.
 */
namespace Pelsavel.Core;

public sealed record HostEvent(string Type, string? SessionId = null, DateTimeOffset? Expires = null, RelayTicket? Offer = null, string? RequestId = null, string? PairId = null, string? Reason = null, bool ManagedReboot = false);

public sealed record HostNotice(string Type, string PairId, string? Reason = null, string? ApprovedByPairId = null, bool RebootConsent = false);
