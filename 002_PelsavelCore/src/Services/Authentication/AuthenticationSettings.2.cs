using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelsavel.Core.Services.Authentication;

internal sealed class ConnectRequest
{
    public int Version { get; init; } = RelayAuthority.ProtocolVersion;
    public string Role { get; init; } = "";
    public string PairId { get; init; } = "";
}

internal sealed class ConnectFailure
{
    /// <summary>
    /// Any JSON read into this type without "kind" still reports "failure", because the initializer
    /// runs first.
    /// </summary>
    public string Kind { get; init; } = "failure";
    public string Code { get; init; } = "";
    public string Message { get; init; } = "";
}
