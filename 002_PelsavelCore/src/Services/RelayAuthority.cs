/*
 * Holds one constant, the relay protocol version, set to 1.
 */
namespace Pelsavel.Core.Services;

internal static class RelayAuthority
{
    public const int ProtocolVersion = 1;
}
