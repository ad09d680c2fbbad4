using System.Text.Json.Serialization;

namespace Pelsavel.Core;

public sealed record ConnectRequest(string SessionId);

public sealed record ConnectFailure(string Code);

public sealed record ErrorResponse(string? Error);

/// <summary>
/// Queue and ParentPairId are optional; the hub sets ParentPairId for joins.
/// </summary>
public sealed record RelayTicket(
    string PairId,
    string Ticket,
    string TechnicianName,
    string SessionId,
    QueueContext? Queue = null,
    string? ParentPairId = null)
{
    [JsonIgnore]
    public bool IsJoin => Queue?.IsJoin == true;
}
