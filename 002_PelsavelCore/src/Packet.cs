/*
 * Pairs a kind tag with JSON bytes that are decoded only when requested.
 */
using System.Text.Json;

namespace Pelsavel.Core;

public sealed record Packet(PacketKind Kind, byte[] Data)
{
    public PacketKind Kind { get; } = Kind;

    public byte[] Data { get; } = Data;

    public T As<T>()
    {
        // A JSON null payload raises InvalidDataException rather than returning null.
        return JsonSerializer.Deserialize<T>(Data, Wire.Type<T>())
            ?? throw new InvalidDataException();
    }
}
