/*
 * Presents a WebSocket as a blocking byte Stream and can move its outgoing data onto an attached
 * DirectPath. Until Activate sends a Start frame, Write sends raw binary chunks and ReceiveSocket
 * queues incoming messages for Read. After that, each chunk becomes a sequenced Data frame kept in
 * pending until the peer acknowledges it. The receive side reorders Data frames, hands them to
 * Read in order through the received channel, and records cumulative acks that Maintain sends
 * every 10 ms. Maintain and failed direct sends call FallBack, which replays unacknowledged frames
 * over the socket, and a malformed frame aborts the whole stream.
 */
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Threading.Channels;

namespace Pelsavel.Core;

internal sealed class WebSocketByteStream : Stream
{
    private const int MaximumFrame = 16 * 1024;
    /// <summary>
    /// Largest message accepted: a full 16 KiB payload plus the 25-byte frame header.
    /// </summary>
    private const int MaximumDataFrame = MaximumFrame + 25;
    /// <summary>
    /// Both the send window (slots) and the receive window checked in ReceiveTransport allow at
    /// most 64 frames past the last acknowledged or delivered one.
    /// </summary>
    private const int MaximumInFlight = 64;
    private const byte KindStart = 1;
    private const byte KindData = 2;
    private const byte KindAck = 3;
    private const byte KindFallback = 4;
    private readonly ClientWebSocket socket;
    private readonly CancellationTokenSource lifetime;
    private readonly CancellationTokenRegistration registration;
    /// <summary>
    /// Holds ordered payloads waiting for Read; because it is bounded, ReceiveSocket and Drain
    /// block when Read falls 128 messages behind.
    /// </summary>
    private readonly Channel<byte[]> received = Channel.CreateBounded<byte[]>(128);
    private readonly SemaphoreSlim slots = new(MaximumInFlight, MaximumInFlight);
    private readonly object writeGate = new();
    private readonly object socketGate = new();
    private readonly object stateGate = new();
    private readonly object receiveGate = new();
    /// <summary>
    /// Sent Data frames keyed by sequence and removed by cumulative acks; the key order lets
    /// Maintain read the oldest frame's age with First().
    /// </summary>
    private readonly SortedDictionary<ulong, Pending> pending = [];
    /// <summary>
    /// Received Data payloads that cannot be delivered yet because an earlier sequence is still
    /// missing.
    /// </summary>
    private readonly SortedDictionary<ulong, byte[]> reordered = [];
    private readonly Task receiver;
    private readonly Task maintenance;
    private byte[]? current;
    private int currentOffset;
    private int disposed;
    private ulong sent;
    /// <summary>
    /// Next sequence to hand to Read; Data sequences start at 1 because Start and Fallback frames
    /// carry 0.
    /// </summary>
    private ulong next = 1;
    /// <summary>
    /// ackWanted is the highest sequence delivered in order; ackSent is the last value Maintain
    /// acknowledged, and resetting it to 0 forces a resend.
    /// </summary>
    private ulong ackWanted;
    private ulong ackSent;
    private bool upgraded;
    private bool receiveStarted;
    private bool direct;
    private bool fellBack;
    private DirectPath? path;
    private long relayBytesSent;
    private long directBytesSent;

    public Action<string>? RouteChanged { get; set; }
    public bool IsDirect { get { lock (stateGate) return direct && !fellBack; } }
    public WebSocketByteStream(ClientWebSocket socket, CancellationToken token)
    {
        this.socket = socket;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Cancelling lifetime, whether from the caller's token or from Abort, aborts the socket,
        // which ends any pending receive or send.
        registration = lifetime.Token.Register(socket.Abort);
        receiver = Task.Run(ReceiveSocket);
        maintenance = Task.Run(Maintain);
    }
    public void Attach(DirectPath value)
    {
        lock (stateGate)
        {
            if (disposed != 0) { value.Dispose(); return; }
            if (path is not null) throw new InvalidOperationException();
            path = value;
        }
    }
    /// <summary>
    /// Start is sent under writeGate so no raw Write chunk can follow it, and only then does the
    /// stream switch to sequenced direct mode; a failed send falls back to relay.
    /// </summary>
    public void Activate() => Task.Run(() =>
    {
        try
        {
            lock (writeGate)
            {
                lock (stateGate)
                {
                    if (upgraded || fellBack || disposed != 0) return;
                }
                SendSocket(Control(KindStart));
                lock (stateGate)
                {
                    upgraded = true;
                    direct = true;
                }
            }
            RouteChanged?.Invoke("Diretto cifrato · traffico tra cliente e tecnico");
        }
        catch (Exception) { FallBack(); }
    });
    /// <summary>
    /// Runs once: it switches to relay and resends every unacknowledged frame over the socket,
    /// sending Fallback first only if this side had started. The receiver drops duplicate copies
    /// through its sequence check, and clearing ackSent makes Maintain repeat the last ack.
    /// </summary>
    public void FallBack()
    {
        Pending[] retry;
        lock (stateGate)
        {
            if (fellBack || disposed != 0) return;
            fellBack = true;
            direct = false;
            retry = [.. pending.Values];
        }
        RouteChanged?.Invoke("Relay cifrato · collegamento diretto non disponibile");
        Task.Run(() =>
        {
            try
            {
                if (upgraded) SendSocket(Control(KindFallback));
                foreach (Pending item in retry) SendSocket(item.Bytes);
                lock (receiveGate) ackSent = 0;
            }
            catch { Abort(); }
        });
    }
    /// <summary>
    /// Reassembles each WebSocket message up to MaximumDataFrame. Control frames go to
    /// ReceiveTransport, and raw data is queued only before the peer's Start. When the loop ends
    /// for any reason, the channel is completed with the error so Read stops.
    /// </summary>
    private async Task ReceiveSocket()
    {
        Exception? error = null;
        try
        {
            var chunk = new byte[MaximumDataFrame];
            while (!lifetime.IsCancellationRequested)
            {
                using var message = new MemoryStream();
                ValueWebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(chunk.AsMemory(), lifetime.Token);
                    if (result.MessageType == WebSocketMessageType.Close) throw new EndOfStreamException();
                    if (result.MessageType != WebSocketMessageType.Binary || message.Length + result.Count > MaximumDataFrame) throw new InvalidDataException("Traffico relay non valido.");
                    message.Write(chunk, 0, result.Count);
                } while (!result.EndOfMessage);
                byte[] bytes = message.ToArray();
                if (IsControl(bytes)) { ReceiveTransport(bytes); continue; }
                lock (receiveGate) { if (receiveStarted) throw new InvalidDataException("Sequenza relay non valida."); received.Writer.WriteAsync(bytes, lifetime.Token).AsTask().GetAwaiter().GetResult(); }
            }
        }
        catch (Exception exception) { error = exception; }
        finally { received.Writer.TryComplete(error); Abort(); }
    }
    /// <summary>
    /// Checks and applies one control frame; frames are accepted only after a DirectPath is
    /// attached, and any malformed frame aborts the stream.
    /// </summary>
    public void ReceiveTransport(byte[] bytes)
    {
        if (disposed != 0) return;
        try
        {
            if (!IsControl(bytes) || bytes.Length > MaximumDataFrame) throw new InvalidDataException("Traffico diretto non valido.");
            lock (stateGate) { if (path is null) throw new InvalidDataException("Collegamento diretto non negoziato."); }
            ulong sequence = BinaryPrimitives.ReadUInt64BigEndian(bytes.AsSpan(17));
            switch (bytes[16])
            {
                case KindStart:
                    if (bytes.Length != 25 || sequence != 0) throw new InvalidDataException();
                    // The peer's Start is allowed once; draining here delivers Data frames that
                    // arrived before it.
                    lock (receiveGate) { if (receiveStarted) throw new InvalidDataException(); receiveStarted = true; Drain(); }
                    break;
                case KindData:
                    if (bytes.Length <= 25 || sequence == 0) throw new InvalidDataException();
                    lock (receiveGate)
                    {
                        // Example: with next = 10, sequences 10 to 73 are accepted and 74 aborts
                        // the stream.
                        if (sequence >= next + MaximumInFlight) throw new InvalidDataException("Finestra diretta superata.");
                        if (sequence >= next) reordered.TryAdd(sequence, bytes.AsSpan(25).ToArray());
                        if (receiveStarted) Drain();
                        // A sequence already delivered means the peer sent it again, so ackSent is
                        // cleared and Maintain acks once more.
                        if (sequence < next) ackSent = 0;
                    }
                    break;
                case KindAck:
                    if (bytes.Length != 25) throw new InvalidDataException();
                    lock (stateGate)
                    {
                        // Acks are cumulative: every pending frame up to the sequence is released
                        // along with its send slot, and an ack beyond the last sent sequence is an
                        // error.
                        if (sequence > sent) throw new InvalidDataException();
                        foreach (ulong acknowledged in pending.Keys.TakeWhile(n => n <= sequence).ToArray())
                        {
                            pending.Remove(acknowledged);
                            slots.Release();
                        }
                    }
                    break;
                case KindFallback:
                    if (bytes.Length != 25 || sequence != 0) throw new InvalidDataException();
                    FallBack();
                    break;
                default:
                    throw new InvalidDataException();
            }
        }
        catch (Exception) { Abort(); }
    }
    /// <summary>
    /// Called under receiveGate; hands contiguous payloads to Read in order. Example: with next = 5
    /// and 5, 6 and 8 buffered, it delivers 5 and 6, keeps 8, and sets ackWanted to 6.
    /// </summary>
    private void Drain()
    {
        while (reordered.Remove(next, out byte[]? bytes))
        {
            received.Writer.WriteAsync(bytes, lifetime.Token).AsTask().GetAwaiter().GetResult();
            next++;
        }
        ackWanted = next - 1;
    }
    private async Task Maintain()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                await Task.Delay(10, lifetime.Token);
                ulong acknowledgement;
                // An ack is taken only when delivery has moved past the last ack sent.
                lock (receiveGate) { acknowledgement = ackWanted > ackSent ? ackWanted : 0; if (acknowledgement > 0) ackSent = acknowledgement; }
                if (acknowledgement > 0)
                {
                    byte[] frame = Control(KindAck, acknowledgement);
                    // The ack goes over the direct path when possible and otherwise over the
                    // socket.
                    if (!IsDirect || path?.Send(frame) != true) SendSocket(frame);
                }
                long age; bool watching;
                lock (stateGate) { age = pending.Count == 0 ? 0 : Environment.TickCount64 - pending.First().Value.Created; watching = direct && !fellBack; }
                // An unacknowledged frame older than 1.5 s while direct triggers fallback; one
                // older than 20 s ends the stream even on relay.
                if (age > 1500 && watching) FallBack();
                if (age > 20000) throw new IOException("Collegamento interrotto.");
            }
        }
        catch (Exception) { Abort(); }
    }
    /// <summary>
    /// Control writes the 17-byte marker and then puts the kind over its last byte, so only the
    /// first 16 bytes are compared.
    /// </summary>
    private static bool IsControl(byte[] bytes) => bytes.Length >= 25 && bytes.AsSpan(0, 16).SequenceEqual("PELSAVEL-MUX-V001"u8[..16]);
    /// <summary>
    /// Layout: 16-byte marker, kind at byte 16, big-endian sequence in bytes 17 to 24, payload from
    /// byte 25.
    /// </summary>
    private static byte[] Control(byte kind, ulong sequence = 0, ReadOnlySpan<byte> payload = default)
    {
        var bytes = new byte[25 + payload.Length];
        "PELSAVEL-MUX-V001"u8.CopyTo(bytes);
        bytes[16] = kind;
        BinaryPrimitives.WriteUInt64BigEndian(bytes.AsSpan(17), sequence);
        payload.CopyTo(bytes.AsSpan(25));
        return bytes;
    }
    /// <summary>
    /// socketGate allows only one socket send at a time, and each send is capped at 20 s;
    /// relayBytesSent counts every socket send, including control frames.
    /// </summary>
    private void SendSocket(byte[] bytes)
    {
        lock (socketGate)
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            socket.SendAsync(bytes.AsMemory(), WebSocketMessageType.Binary, true, timeout.Token).GetAwaiter().GetResult();
            Interlocked.Add(ref relayBytesSent, bytes.Length);
        }
    }
    /// <summary>
    /// Returns at most the rest of the current message, so a read can be shorter than count; it
    /// blocks until a message arrives and throws once the channel is completed.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        if (count == 0) return 0;
        while (current is null || currentOffset == current.Length)
        {
            current = received.Reader.ReadAsync(lifetime.Token).AsTask().GetAwaiter().GetResult();
            currentOffset = 0;
        }
        int taken = Math.Min(count, current.Length - currentOffset);
        current.AsSpan(currentOffset, taken).CopyTo(buffer.AsSpan(offset, taken));
        currentOffset += taken;
        return taken;
    }
    /// <summary>
    /// writeGate keeps chunks from concurrent writers and Activate's Start in order. Example: 40000
    /// bytes go out as chunks of 16384, 16384 and 7232.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count)
    {
        lock (writeGate)
        {
            int chunk;
            for (; count > 0; offset += chunk, count -= chunk)
            {
                chunk = Math.Min(count, MaximumFrame);
                bool upgradedNow;
                lock (stateGate) upgradedNow = upgraded;
                if (!upgradedNow)
                {
                    SendSocket([.. buffer.AsSpan(offset, chunk)]);
                    continue;
                }
                // Blocks while 64 frames are waiting for acks.
                slots.Wait(lifetime.Token);
                byte[] frame;
                bool useDirect;
                lock (stateGate)
                {
                    // The sequence is assigned and the frame recorded before sending, so an ack or
                    // a fallback replay always finds it.
                    frame = Control(KindData, ++sent, buffer.AsSpan(offset, chunk));
                    pending.Add(sent, new(frame, Environment.TickCount64));
                    useDirect = direct && !fellBack;
                }
                if (useDirect && path?.Send(frame) == true)
                {
                    Interlocked.Add(ref directBytesSent, frame.Length);
                    continue;
                }
                // Because the frame is already pending, FallBack's replay may send it again; the
                // receiver ignores the second copy.
                if (useDirect) FallBack();
                SendSocket(frame);
            }
        }
    }
    /// <summary>
    /// Can run on several threads; cancelling aborts the socket through the registration.
    /// </summary>
    private void Abort()
    {
        try { lifetime.Cancel(); } catch (ObjectDisposedException) { }
        received.Writer.TryComplete();
        path?.Dispose();
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing && Interlocked.Exchange(ref disposed, 1) == 0)
        {
            Abort();
            socket.Dispose();
            // Observes the background tasks without waiting for them.
            Task.WhenAll(receiver, maintenance).ContinueWith(static _ => { }, TaskScheduler.Default);
        }
        base.Dispose(disposing);
    }
    public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException(); public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { } public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException(); public override void SetLength(long value) => throw new NotSupportedException();
    private sealed record Pending(byte[] Bytes, long Created);
}
