/*
 * Shapes for the connect handshake: a versioned request that names a role and a pair, and a
 * failure reply whose Kind defaults to "failure".
 */
namespace Pelsavel.Core.Services.Authentication;

internal sealed class ConnectRequest
{
    public int Version { get; init; } = RelayAuthority.ProtocolVersion;
    public string Role { get; init; } = "";
    public string PairId { get; init; } = "";
}

internal enum FailureReason
{
    Unknown, InvalidCode, SessionUnavailable, HostOffline, ReconnectExpired, AccountPending
}

internal sealed class ConnectFailure
{
    public string Kind { get; init; } = "failure";
    /// <summary>
    /// Left unset, Code is Unknown, because Unknown is the enum's zero value.
    /// </summary>
    public FailureReason Code { get; init; }
    public string Message { get; init; } = "";
}
