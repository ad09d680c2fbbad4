/*
 * Runs one LiteNetLib UDP socket whose traffic passes through an AES-GCM packet layer, and keeps
 * at most one connected peer for sending and receiving byte messages. Candidates lists usable
 * local addresses plus the public endpoint reported by a reflector probe. Connect dials the other
 * side's list. The event callbacks and Send share the peer slot and the disposed flag under one
 * lock. A background task pumps manager events every 5 ms until Dispose cancels the linked token
 * source and tears down the manager, layer and token source in that order.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using LiteNetLib;
using LiteNetLib.Layers;
using LiteNetLib.Utils;

namespace Pelsavel.Core;

internal sealed class DirectPath : IDisposable
{
    readonly NetManager manager;
    readonly DirectPacketLayer layer;
    readonly CancellationTokenSource lifetime;
    readonly Task poller;
    readonly IPEndPoint reflector;
    readonly Action<byte[]> receive;
    readonly Action connected;
    readonly Action lost;
    readonly TaskCompletionSource<IPEndPoint> reflected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly object gate = new();
    NetPeer? peer;
    bool disposed;
    readonly bool allowLoopback;
    public DirectPath(byte[] key, bool host, IPEndPoint reflector, Action<byte[]> receive, Action connected, Action lost, CancellationToken token, bool allowLoopback = false)
    {
        this.reflector = reflector; this.receive = receive; this.connected = connected; this.lost = lost; this.allowLoopback = allowLoopback;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The layer reports the reflector's answer here; TrySetResult keeps only the first
        // endpoint and ignores later ones.
        layer = new(key, host, reflector, endpoint => reflected.TrySetResult(endpoint));
        var listener = new EventBasedNetListener();
        manager = new NetManager(listener, layer) { IPv6Enabled = true, AutoRecycle = true, UnconnectedMessagesEnabled = true, UpdateTime = 5, PingInterval = 500, DisconnectTimeout = 2500, ReconnectDelay = 250, MaxConnectAttempts = 24, MtuOverride = 1200, MaxFragmentsCount = 32, ChannelsCount = 8 };
        // Only requests carrying the same key string that Connect sends are accepted, and only
        // while fewer than 16 peers are connected.
        listener.ConnectionRequestEvent += request => { if (manager.ConnectedPeersCount < 16) request.AcceptIfKey("direct-udp-v1"); else request.Reject(); };
        // Only the first peer to connect is stored, and none after disposal; connected runs
        // outside the lock.
        listener.PeerConnectedEvent += candidate => { bool accepted; lock (gate) { accepted = peer is null && !disposed; if (accepted) peer = candidate; } if (accepted) connected(); };
        // lost fires only when the stored peer disconnects, not for other peers the manager
        // accepted.
        listener.PeerDisconnectedEvent += (candidate, _) => { bool clear; lock (gate) { clear = ReferenceEquals(peer, candidate); if (clear) peer = null; } if (clear) lost(); };
        // Empty payloads and payloads over 16409 bytes are dropped without notice.
        listener.NetworkReceiveEvent += (_, reader, _, _) => { var length = reader.AvailableBytes; if (length > 0 && length <= 16409) receive(reader.GetRemainingBytes()); };
        listener.NetworkReceiveUnconnectedEvent += (_, _, _) => { };
        if (!manager.Start()) { layer.Dispose(); lifetime.Dispose(); throw new IOException("UDP non disponibile."); }
        // Cancellation from Dispose ends Task.Delay with an exception that is swallowed silently;
        // any other failure while polling reports lost.
        poller = Task.Run(async () => { try { while (!lifetime.IsCancellationRequested) { manager.PollEvents(); await Task.Delay(5, lifetime.Token); } } catch (Exception) { if (!lifetime.IsCancellationRequested) lost(); } });
    }
    public async Task<DirectEndpoint[]> Candidates()
    {
        var result = new List<IPEndPoint>();
        foreach (var network in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up))
            foreach (var candidate in network.GetIPProperties().UnicastAddresses.Select(a => a.Address))
                if (Valid(candidate, allowLoopback)) result.Add(new(candidate, manager.LocalPort));
        // Loopback goes first when allowed; duplicates from the interface scan are removed by
        // Distinct below.
        if (allowLoopback) result.Insert(0, new(IPAddress.Loopback, manager.LocalPort));
        // Up to four probes 200 ms apart, so at most about 800 ms, stopping early once the
        // reflector answers.
        for (var i = 0; i < 4 && !reflected.Task.IsCompleted; i++)
        {
            manager.SendUnconnectedMessage(DirectProbe.Request(layer.ProbeNonce), reflector);
            await Task.Delay(200, lifetime.Token);
        }
        // The public endpoint is placed first; Distinct keeps first occurrences and Take(8)
        // matches the limit Connect enforces.
        if (reflected.Task.IsCompletedSuccessfully) result.Insert(0, reflected.Task.Result);
        return result.Distinct().Take(8).Select(ep => new DirectEndpoint(ep.Address.ToString(), ep.Port)).ToArray();
    }
    public void Connect(DirectEndpoint[] candidates)
    {
        // A list over 8 is rejected whole, while bad entries within the limit are skipped one by
        // one.
        if (candidates.Length > 8) throw new InvalidDataException("Troppi indirizzi diretti.");
        foreach (var candidate in candidates)
        {
            if (candidate.Port is < 1024 or > 65535 || !IPAddress.TryParse(candidate.Address, out var address) || !Valid(address, allowLoopback)) continue;
            var endpoint = new IPEndPoint(address, candidate.Port);
            // This datagram goes through the layer and is encrypted like all other traffic.
            manager.SendUnconnectedMessage([0], endpoint);
            manager.Connect(endpoint, NetDataWriter.FromString("direct-udp-v1"));
        }
    }
    public bool Send(byte[] bytes)
    {
        lock (gate)
        {
            if (disposed || peer is not { ConnectionState: ConnectionState.Connected })
                return false;
            // Type byte 3 always uses channel 7; other messages pick channels 0 to 6 from the
            // big-endian id at bytes 17 to 24, for example id 10 gives channel 3. Messages must be
            // at least 25 bytes long.
            var channel = bytes[16] == 3 ? (byte)7 : (byte)(BinaryPrimitives.ReadUInt64BigEndian(bytes.AsSpan(17)) % 7);
            peer.Send(bytes, channel, DeliveryMethod.ReliableOrdered);
            // Flushes now instead of waiting for the next update tick.
            manager.TriggerUpdate();
            return true;
        }
    }
    internal static bool Valid(IPAddress address, bool loopback)
    {
        if (IPAddress.IsLoopback(address)) return loopback;
        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            // Rejects first octet 0, first octets 224 and above, and 169.254 link-local addresses.
            return b[0] > 0 && b[0] < 224 && !address.Equals(IPAddress.Broadcast) && (b[0] != 169 || b[1] != 254);
        }
        // Addresses of any other family are invalid.
        return address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !address.IsIPv6LinkLocal && !address.IsIPv6Multicast && !address.Equals(IPAddress.IPv6Any) && !address.IsIPv4MappedToIPv6;
    }
    public void Dispose()
    {
        lock (gate) { if (disposed) return; disposed = true; lifetime.Cancel(); }
        // Teardown runs in the background after the poller exits, so Dispose never blocks, and the
        // manager stops before the ciphers are disposed.
        _ = Task.Run(async () => { try { await poller; } catch (Exception) { } manager.Stop(); layer.Dispose(); lifetime.Dispose(); });
    }
}
internal sealed partial class DirectPacketLayer : PacketLayerBase, IDisposable
{
    readonly AesGcm encrypt, decrypt;
    /// <summary>
    /// The host and the other side swap these nonce prefixes, so the shared key never encrypts two
    /// packets under the same nonce.
    /// </summary>
    readonly uint outbound, inbound;
    readonly object sendGate = new(), receiveGate = new();
    readonly IPEndPoint reflector;
    readonly Action<IPEndPoint> reflected;
    readonly ulong[] seen = new ulong[64];
    ulong counter, highest;
    internal volatile bool DropInboundForTests;
    public byte[] ProbeNonce { get; } = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// The 28 extra bytes are a 12-byte nonce header and a 16-byte GCM tag.
    /// </summary>
    public DirectPacketLayer(byte[] key, bool host, IPEndPoint reflector, Action<IPEndPoint> reflected) : base(28)
    {
        if (key.Length != 32) throw new InvalidDataException("Chiave diretta non valida.");
        encrypt = new(key, 16); decrypt = new(key, 16);
        outbound = host ? 0x54524E01u : 0x54524E02u; inbound = host ? 0x54524E02u : 0x54524E01u;
        this.reflector = reflector;
        this.reflected = reflected;
    }
    public override void ProcessOutBoundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int offset, ref int length)
    {
        // This instance's own reflector probe is sent in plaintext so the reflector can read it.
        if (endPoint.Equals(reflector) && DirectProbe.IsProbe(data.AsSpan(offset, length), false) &&
            data.AsSpan(offset + 9, 32).SequenceEqual(ProbeNonce)) return;
        lock (sendGate)
        {
            // Packet layout is a 4-byte direction, an 8-byte counter, the ciphertext and a 16-byte
            // tag. The 12-byte header is both the nonce and the associated data. A 100-byte packet
            // becomes 128 bytes.
            var encrypted = new byte[length + 28];
            BinaryPrimitives.WriteUInt32BigEndian(encrypted, outbound);
            // checked makes counter overflow throw rather than reuse a nonce.
            BinaryPrimitives.WriteUInt64BigEndian(encrypted.AsSpan(4), counter = checked(counter + 1));
            encrypt.Encrypt(encrypted.AsSpan(0,12), data.AsSpan(offset,length), encrypted.AsSpan(12,length), encrypted.AsSpan(12+length,16));
            data = encrypted;
            offset = 0;
            length = encrypted.Length;
        }
    }
    public void Dispose()
    {
        lock (sendGate) encrypt.Dispose();
        lock (receiveGate) decrypt.Dispose();
        CryptographicOperations.ZeroMemory(ProbeNonce);
    }
}
