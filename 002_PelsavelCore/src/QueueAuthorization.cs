/*
 * Packs and unpacks Authorized packets whose data is a 32-byte grant, one kind byte and the inner
 * payload. Unwrap returns null when the packet is not Authorized, is shorter than 33 bytes, has no
 * current grant or carries a different grant. Once the grant matches, it throws if the inner kind
 * or size is refused.
 */
using System.Security.Cryptography;

namespace Pelsavel.Core;

public static class QueueAuthorization
{
    public static Packet? Unwrap(string? currentGrant, Packet packet)
    {
        if (packet.Kind != PacketKind.Authorized || packet.Data.Length < 33 || currentGrant is null)
        { return null; }
        byte[] grant = Convert.FromHexString(currentGrant);
        // FixedTimeEquals returns false when the lengths differ, so a current grant that does not
        // decode to 32 bytes never matches.
        if (!CryptographicOperations.FixedTimeEquals(grant, packet.Data.AsSpan(0, 32)))
        { return null; }
        PacketKind kind = (PacketKind)packet.Data[32];
        if (kind is not PacketKind.Message and not PacketKind.Clipboard and not PacketKind.Input and not PacketKind.FileChunk)
        { throw new InvalidDataException("Comando non valido."); }
        // The limit applies to the payload after the 33-byte header. For example, Clipboard data
        // of 33 + 131072 bytes passes, and one byte more throws.
        if (packet.Data.Length - 33 > Limit(kind)) { throw new InvalidDataException("Comando troppo grande."); }
        return new Packet(kind, packet.Data.AsSpan(33).ToArray());
    }

    /// <summary>
    /// Builds the Authorized payload that Unwrap reads: the 32 grant bytes, the kind, the payload.
    /// </summary>
    public static byte[] Wrap(string grant, PacketKind kind, byte[] payload)
    {
        byte[] key = Convert.FromHexString(grant);
        if (key.Length != 32) { throw new InvalidDataException("Autorizzazione non valida."); }
        byte[] data = new byte[33 + payload.Length];
        key.CopyTo(data, 0);
        data[32] = (byte)kind;
        payload.CopyTo(data, 33);
        return data;
    }

    private static int Limit(PacketKind kind) => kind switch
    {
        PacketKind.Clipboard => 128 * 1024,
        PacketKind.FileChunk => 32 * 1024 + 28,
        _ => 16 * 1024
    };
}
