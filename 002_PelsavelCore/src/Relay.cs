namespace Pelsavel.Core;

public sealed record ConnectRequest(string SessionId);

public sealed record ConnectFailure(string Code);

/// <summary>
/// Only Queue is optional; it defaults to null.
/// </summary>
public sealed record RelayTicket(
    string PairId,
    string Ticket,
    string TechnicianName,
    string SessionId,
    QueueContext? Queue = null);
