/*
 * Test helpers that launch the hub as a child dotnet process, poll for conditions, and fake the
 * customer's window, clipboard and desktop so the real QueuedAttendedSession runs in-process. Hub
 * waits for endpoint.json to appear in its data folder and reads from it the EndpointConfig that
 * Customer and Technician use. Customer runs the coordinator on a background task against FakeUi
 * and FakeDesktop, and Technician plays the other end over a hub WebSocket and a relayed secure
 * channel. The fakes record calls in concurrent queues that tests poll with Wait.Until.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Pelsavel.Core;

namespace Pelsavel.Tests;

/// <summary>The hub stand-in of stubs/hub, started on a free loopback port with its own data folder.</summary>
public sealed class Hub : IDisposable
{
    public EndpointConfig Endpoint { get; }
    public string Data { get; }
    public int Port { get; }
    /// <summary>
    /// Collects the hub process's standard output and error lines, which tests search for hub
    /// events.
    /// </summary>
    public ConcurrentQueue<string> Log { get; } = new();
    /// <summary>
    /// Replaced by Restart, so Stop and Dispose act on the latest process.
    /// </summary>
    Process process;

    public Hub(int port = 0, string? data = null)
    {
        // Port 0 means pick a free loopback port. Passing an existing data folder lets a hub start
        // on state left by another.
        Port = port == 0 ? FreePort() : port;
        Data = data ?? Directory.CreateTempSubdirectory("pelsavel-hub").FullName;
        process = Start();
        Endpoint = JsonSerializer.Deserialize(File.ReadAllBytes(Path.Combine(Data, "endpoint.json")), Wire.Type<EndpointConfig>())!;
    }

    Process Start()
    {
        // The build configuration is taken from the parent of the output folder; for example
        // bin/Debug/net10.0 gives Debug. The hub dll is then looked up under the same
        // configuration in the hub project's bin folder.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/hub/bin", configuration, "net10.0/Pelsavel.Hub.dll"));
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in new[] { dll, "--port", Port.ToString(), "--data", Data, "--updates", Path.Combine(Data, "updates") }) info.ArgumentList.Add(arg);
        var started = Process.Start(info)!;
        // Output is read asynchronously into Log so the child never stalls on a full pipe.
        started.OutputDataReceived += (_, e) => { if (e.Data is not null) Log.Enqueue(e.Data); };
        started.ErrorDataReceived += (_, e) => { if (e.Data is not null) Log.Enqueue(e.Data); };
        started.BeginOutputReadLine(); started.BeginErrorReadLine();
        // Ready only when the endpoint file exists and the port accepts a TCP connection, waiting
        // up to 30 seconds.
        Wait.Until(() => File.Exists(Path.Combine(Data, "endpoint.json")) && Accepts(Port), TimeSpan.FromSeconds(30));
        return started;
    }

    /// <summary>Stops the hub and starts it again on the same port and data folder.</summary>
    public void Stop() { process.Kill(true); process.WaitForExit(); }
    /// <summary>
    /// Deleting endpoint.json first makes Start wait for the new process to write a fresh file
    /// rather than accepting the old one.
    /// </summary>
    public void Restart() { File.Delete(Path.Combine(Data, "endpoint.json")); process = Start(); }

    static bool Accepts(int port)
    {
        try { using var client = new TcpClient(); client.Connect(IPAddress.Loopback, port); return true; }
        catch (SocketException) { return false; }
    }

    static int FreePort()
    {
        // Binding to port 0 lets the system choose a port, which is read back and released before
        // the hub binds it.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port;
    }

    /// <summary>The waiting and active requests, as a technician reads them.</summary>
    public SupportQueueSnapshot Queue()
    {
        // The hub's certificate is checked by EndpointConfig.AcceptCertificate. The call blocks on
        // Result because Queue is synchronous.
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, c, _, _) => Endpoint.AcceptCertificate(c) });
        return JsonSerializer.Deserialize(http.GetByteArrayAsync(Endpoint.ServerUrl + "/api/support/queue").Result, Wire.Type<SupportQueueSnapshot>())!;
    }

    /// <summary>
    /// Any exception from stopping is ignored, so disposal never throws.
    /// </summary>
    public void Dispose() { try { Stop(); } catch (Exception) { } }
}

public static class Wait
{
    /// <summary>
    /// Checks the condition before the deadline on each pass, sleeping 50 ms between passes. It
    /// throws TimeoutException once the deadline has passed, 20 seconds unless a timeout is given.
    /// </summary>
    public static void Until(Func<bool> condition, TimeSpan? timeout = null)
    {
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(20));
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condizione non raggiunta.");
            Thread.Sleep(50);
        }
    }
}

/// <summary>The customer's window as the coordinator sees it: it records what it is told.</summary>
public sealed class FakeUi : IAssistanceUi
{
    public ConcurrentQueue<string> Statuses { get; } = new();
    public ConcurrentQueue<(string Id, string Password, DateTimeOffset Expires)> Registrations { get; } = new();
    public ConcurrentQueue<string> Connections { get; } = new();
    public ConcurrentQueue<(string Name, bool Resume, bool Managed)> Consents { get; } = new();
    public ConcurrentQueue<string> MouseStates { get; } = new();
    /// <summary>
    /// Replaced as a whole array on each Participants call; volatile so test threads read the
    /// latest roster.
    /// </summary>
    public volatile SupportParticipant[] Roster = [];
    /// <summary>
    /// Decides the ordinary, managed and mouse-pause consents alike, by technician name.
    /// </summary>
    public Func<string, bool> Answer = _ => true;
    /// <summary>
    /// Faults with NotSupportedException unless a test supplies its own restart.
    /// </summary>
    public Func<Task> Restart = () => Task.FromException(new NotSupportedException());
    public IFileClipboard? Files;
    public ILocalMousePause? Pause;

    public void Registered(string id, string password, DateTimeOffset expires) => Registrations.Enqueue((id, password, expires));
    public void Status(string message) => Statuses.Enqueue(message);
    public void Connected(string technician) => Connections.Enqueue(technician);
    /// <summary>
    /// Records the consent with Managed false, while ConsentManaged records Resume false and
    /// Managed true; mouse-pause consents are not recorded.
    /// </summary>
    public Task<bool> Consent(string technician, bool resume, CancellationToken ct) { Consents.Enqueue((technician, resume, false)); return Task.FromResult(Answer(technician)); }
    public Task<bool> ConsentManaged(string technician, CancellationToken ct) { Consents.Enqueue((technician, false, true)); return Task.FromResult(Answer(technician)); }
    public Task<bool> ConsentMousePause(string technician, CancellationToken ct) => Task.FromResult(Answer(technician));
    public IFileClipboard? Clipboard => Files;
    public ILocalMousePause? LocalMousePause => Pause;
    public Task RestartWindows() => Restart();
    public void Participants(SupportParticipant[] participants) => Roster = participants;
    public void MousePauseState(string state) => MouseStates.Enqueue(state);
    public void ClipboardStatus(string message) => Statuses.Enqueue(message);
    /// <summary>
    /// Taken from the latest registration, so it changes after a re-registration; Last throws if
    /// nothing is registered yet, which Customer's constructor rules out.
    /// </summary>
    public (string Id, string Password) Codes => (Registrations.Last().Id, Registrations.Last().Password);
}

/// <summary>An in-memory clipboard: a copy is a new sequence number with its files or text.</summary>
public sealed class FakeClipboard : ITextClipboard
{
    /// <summary>
    /// Starts at sequence 1 with no files; every change builds a new snapshot with the sequence
    /// increased by one.
    /// </summary>
    FileClipboardSnapshot current = new(1, []);
    public ConcurrentQueue<string[]> Pasted { get; } = new();
    public ConcurrentQueue<string> PastedText { get; } = new();
    public uint Sequence => current.Sequence;
    public FileClipboardSnapshot? ReadFiles() => current;
    /// <summary>
    /// A copy sets the snapshot's third argument to false, while TrySetFiles and TrySetText set it
    /// to true and also record what was pasted.
    /// </summary>
    public void Copy(string[] paths, string? text = null) => current = new(current.Sequence + 1, paths, false, text);
    public bool TrySetFiles(string[] paths) { current = new(current.Sequence + 1, paths, true); Pasted.Enqueue(paths); return true; }
    public bool TrySetText(string text) { current = new(current.Sequence + 1, [], true, text); PastedText.Enqueue(text); return true; }
}

/// <summary>A desktop of one 800×600 monitor whose images are small fixed JPEG-like blobs.</summary>
public sealed class FakeDesktop : IDesktopSession, IIncrementalDesktop
{
    public ConcurrentQueue<RemoteInput> Inputs { get; } = new();
    public volatile bool Available = true;
    public int Released;
    public MonitorInfo[] GetMonitors() => [new(0, "DISPLAY1", 800, 600, true)];
    public bool IsAvailable => Available;
    public int Monitor { get; set; }
    /// <summary>
    /// Every capture returns the same nine bytes, whatever width and quality are asked for.
    /// </summary>
    public byte[] Capture(int maxWidth, int quality) => [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9];
    /// <summary>
    /// A refresh holds one 800×600 rectangle covering the screen; otherwise it holds one 64×64
    /// rectangle at the origin.
    /// </summary>
    public byte[] CaptureUpdate(int maxWidth, int quality, bool refresh) =>
        new ScreenUpdate(800, 600, refresh, [refresh ? new(0, 0, 800, 600, Capture(0, 0)) : new(0, 0, 64, 64, Capture(0, 0))]).Encode();
    public void Input(RemoteInput input) => Inputs.Enqueue(input);
    /// <summary>
    /// Counts calls atomically; tests only check that it became positive.
    /// </summary>
    public void ReleaseAll() => Interlocked.Increment(ref Released);
    public void Dispose() { }
}

/// <summary>A customer client: the coordinator running against the hub stand-in.</summary>
public sealed class Customer : IDisposable
{
    public FakeUi Ui { get; } = new();
    public FakeDesktop Desktop { get; } = new();
    readonly CancellationTokenSource stop = new();
    public Task Running { get; }
    public Customer(Hub hub, Action<FakeUi>? setup = null)
    {
        // Setup runs before the coordinator starts, so the fake window's changes are in place for
        // its first call.
        setup?.Invoke(Ui);
        Running = Task.Run(() => new QueuedAttendedSession(hub.Endpoint, () => Desktop, Ui).Run(stop.Token));
        // The constructor returns only after the first registration, so Ui.Codes is usable at
        // once.
        Wait.Until(() => !Ui.Registrations.IsEmpty);
    }
    /// <summary>
    /// Cancels Run and waits up to 10 seconds, ignoring the cancellation or any other failure the
    /// task ends with.
    /// </summary>
    public void Dispose() { stop.Cancel(); try { Running.Wait(TimeSpan.FromSeconds(10)); } catch (Exception) { } }
}

/// <summary>The technician's end of a session: its hub socket, its ticket and its secure channel.</summary>
public sealed class Technician : IDisposable
{
    public ClientWebSocket Hub { get; }
    public RelayTicket? Ticket { get; private set; }
    public string? Failure { get; private set; }
    public SecureChannel? Channel { get; private set; }
    public QueueKeyAgreement Key { get; } = new();
    public ConcurrentQueue<Packet> Packets { get; } = new();
    public ConcurrentQueue<string> Notices { get; } = new();
    /// <summary>
    /// The grant from the latest message that carried one; Send uses it to wrap packets for a queue
    /// ticket.
    /// </summary>
    public volatile string? Grant;
    public FileClipboardPeer? Files;
    readonly EndpointConfig endpoint;

    Technician(EndpointConfig endpoint, ClientWebSocket hub) { this.endpoint = endpoint; Hub = hub; }

    /// <summary>Asks the hub for a session by ID (sessionId) or by queue request (requestId).</summary>
    public static async Task<Technician> Ask(Hub hub, string name, string? sessionId = null, string? requestId = null, bool managedReboot = false)
    {
        var socket = new ClientWebSocket();
        socket.Options.RemoteCertificateValidationCallback = (_, c, _, _) => hub.Endpoint.AcceptCertificate(c);
        await socket.ConnectAsync(new Uri($"wss://127.0.0.1:{hub.Port}/ws/technician?name={name}" + (managedReboot ? "&managedReboot=true" : "")), CancellationToken.None);
        var technician = new Technician(hub.Endpoint, socket);
        // By ID, a ConnectRequest is sent; by queue, a QueueConnectRequest carrying this
        // technician's key-agreement public key.
        await Wire.SendJson(socket, sessionId is not null ? new ConnectRequest(sessionId) : new QueueConnectRequest(requestId!, technician.Key.PublicKey), CancellationToken.None);
        var answer = await Text(socket);
        // A reply containing "ticket" is read as a RelayTicket; any other reply is read as a
        // ConnectFailure, whose Code is kept in Failure.
        if (answer.Contains("\"ticket\"")) technician.Ticket = JsonSerializer.Deserialize(answer, Wire.Type<RelayTicket>());
        else technician.Failure = JsonSerializer.Deserialize(answer, Wire.Type<ConnectFailure>())!.Code;
        // Only with a ticket, every later text from the hub is added to Notices until the socket
        // closes or fails.
        if (technician.Ticket is not null) _ = Task.Run(async () => { try { for (;;) technician.Notices.Enqueue(await Text(socket)); } catch (Exception) { } });
        return technician;
    }

    static async Task<string> Text(ClientWebSocket socket)
    {
        // Joins WebSocket fragments until EndOfMessage and decodes them as UTF-8; a close frame
        // throws EndOfStreamException.
        var buffer = new byte[16384]; using var text = new MemoryStream(); WebSocketReceiveResult result;
        do { result = await socket.ReceiveAsync(buffer, CancellationToken.None); if (result.MessageType == WebSocketMessageType.Close) throw new EndOfStreamException(); text.Write(buffer, 0, result.Count); } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(text.ToArray());
    }

    /// <summary>Opens the relay socket and the secure channel as the client role, then reads every packet.</summary>
    public async Task Open(string? password = null)
    {
        using var relay = new RelayConnection(endpoint);
        var socket = await relay.Relay(Ticket!, CancellationToken.None);
        // A ticket without Queue authenticates with the password; a queue ticket uses the key
        // derived from the ticket. The handshake runs on the thread pool.
        Channel = await Task.Run(() => Ticket!.Queue is null
            ? SecureChannel.Open(socket, false, password!, Ticket, CancellationToken.None)
            : SecureChannel.OpenQueue(socket, false, Key.Derive(Ticket), Ticket, CancellationToken.None));
        // Reads packets until the channel fails, then adds a packet of kind 0, which Closed looks
        // for.
        _ = Task.Run(() =>
        {
            try
            {
                for (;;)
                {
                    var packet = Channel.Read();
                    if (packet.Kind == PacketKind.Message && packet.As<SessionMessage>() is { Grant: { } grant }) Grant = grant;
                    // An Authorized packet is unwrapped using the hex of its first 32 bytes, so
                    // clipboard and file packets inside it also reach Files; Packets still keeps
                    // the packet as received.
                    var inner = packet.Kind == PacketKind.Authorized ? QueueAuthorization.Unwrap(Convert.ToHexString(packet.Data[..32]), packet)! : packet;
                    if (inner.Kind is PacketKind.Clipboard or PacketKind.FileChunk) Files?.Handle(inner);
                    Packets.Enqueue(packet);
                }
            }
            catch (Exception) { Packets.Enqueue(new Packet(0, [])); }
        });
    }

    /// <summary>Sends a packet, wrapped under the latest grant for a queue ticket.</summary>
    public void Send(PacketKind kind, byte[] payload)
    {
        // Without a Queue packets go out as they are; with one, each is wrapped under Grant inside
        // an Authorized packet, so no grant must arrive first.
        if (Ticket!.Queue is null) Channel!.Send(kind, payload);
        else Channel!.Send(PacketKind.Authorized, QueueAuthorization.Wrap(Grant!, kind, payload));
    }
    public void Message(SessionMessage message) => Send(PacketKind.Message, Wire.Serialize(message));
    public void Input(RemoteInput input) => Send(PacketKind.Input, Wire.Serialize(input));

    public IEnumerable<SessionMessage> Messages => Packets.Where(p => p.Kind == PacketKind.Message).Select(p => p.As<SessionMessage>());
    public SessionMessage WaitMessage(string type, Func<SessionMessage, bool>? match = null)
    {
        SessionMessage? found = null;
        // Takes the most recent matching message, so a match received before the call also ends
        // the wait.
        Wait.Until(() => (found = Messages.LastOrDefault(m => m.Type == type && (match?.Invoke(m) ?? true))) is not null);
        return found!;
    }
    public bool Closed => Packets.Any(p => p.Kind == 0);

    /// <summary>
    /// Disposes the channel, the hub socket and the key; Files belongs to the caller.
    /// </summary>
    public void Dispose() { Channel?.Dispose(); Hub.Dispose(); Key.Dispose(); }
}
