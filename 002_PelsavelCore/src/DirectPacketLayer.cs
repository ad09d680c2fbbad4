using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;

namespace Pelsavel.Core;

internal sealed partial class DirectPacketLayer
{
    public override void ProcessInboundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int length)
    {
        // The reflector's answer to our own probe carries the address it saw: family at 42, 16
        // address bytes from 43 (IPv4 mapped), big-endian port at 59. It is handed on and dropped.
        if (endPoint.Equals(reflector) && DirectProbe.IsProbe(data.AsSpan(0, length), true) &&
            data.AsSpan(9, 32).SequenceEqual(ProbeNonce))
        {
            var address = new IPAddress(data.AsSpan(43, 16));
            if (data[42] == 4 || address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            reflected(new IPEndPoint(address, BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(59))));
            length = 0;
            return;
        }
        if (DropInboundForTests || length <= 28) { length = 0; return; }
        lock (receiveGate)
        {
            // Only the peer's direction tag is accepted, and each counter once: a counter 64 or
            // more below the highest seen is too old, one already in its slot is a replay.
            ulong sequence = BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(4));
            if (BinaryPrimitives.ReadUInt32BigEndian(data) != inbound || sequence == 0 ||
                (highest >= 64 && sequence <= highest - 64) || seen[sequence % 64] == sequence)
            { length = 0; return; }
            var plain = new byte[length - 28];
            try { decrypt.Decrypt(data.AsSpan(0, 12), data.AsSpan(12, plain.Length), data.AsSpan(12 + plain.Length, 16), plain); }
            catch (CryptographicException) { length = 0; return; }
            seen[sequence % 64] = sequence;
            if (sequence > highest) highest = sequence;
            plain.CopyTo(data, 0);
            length = plain.Length;
        }
    }
}
