// Stand-in for the technician's program, for development and tests: a console technician that asks
// the hub stand-in for a host (by ID and password, or from the support queue), opens the secure
// channel over the relay, prints what the host sends and reads commands from standard input.
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pelsavel.Core;

namespace Pelsavel.Technician;

sealed class Program
{
    const string Usage = """
        usage: Pelsavel.Technician --server https://127.0.0.1:PORT --pin PIN --name NAME
                 (--id SESSIONID --password PASSWORD | --queue [--join])
                 [--managed-reboot] [--tiles] [--out DIR]
        commands on standard input, one per line:
          move X Y | click [0|1|2] | key VK | wheel DELTA | settings QUALITY WIDTH MONITOR true|false
          copy FILE... | copytext TEXT... | paste | pause | release | reboot | transfer PAIRID
          remove PAIRID | join accept|reject PAIRID | direct | sleep MS | stop
        """;
    static readonly TextWriter Out = TextWriter.Synchronized(
        new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
    static void Print(string line) => Out.WriteLine(line);

    static async Task<int> Main(string[] args)
    {
        Dictionary<string, string> o = [];
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a is "--help" or "-h") { Console.WriteLine(Usage); return 0; }
                if (a is "--queue" or "--join" or "--managed-reboot" or "--tiles") o[a] = "";
                else if (a is "--server" or "--pin" or "--name" or "--id" or "--password" or "--out")
                    o[a] = i + 1 < args.Length ? args[++i] : throw new ArgumentException(a + " needs a value");
                else throw new ArgumentException("unknown argument " + a);
            }
            if (o.ContainsKey("--join")) o["--queue"] = "";
            foreach (var required in new[] { "--server", "--pin", "--name" })
                if (!o.ContainsKey(required)) throw new ArgumentException(required + " is required");
            if (o.ContainsKey("--queue") == (o.ContainsKey("--id") || o.ContainsKey("--password")))
                throw new ArgumentException("give either --queue or --id with --password");
            if (!o.ContainsKey("--queue"))
            {
                if (!o.ContainsKey("--id") || !o.ContainsKey("--password")) throw new ArgumentException("--id and --password go together");
                o["--password"] = Secrets.ValidateSessionPassword(o["--password"]);
            }
            new EndpointConfig(o["--server"], o["--pin"]).Validate();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Console.Error.WriteLine("error: " + ex.Message);
            Console.Error.WriteLine(Usage);
            return 1;
        }
        return await new Program(o).Run();
    }

    readonly Dictionary<string, string> options;
    readonly EndpointConfig config;
    readonly string dir;
    readonly bool queue;
    readonly FolderClipboard clipboard;
    readonly CancellationTokenSource life = new();
    readonly TaskCompletionSource<string> closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly TaskCompletionSource readerEnded = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly TaskCompletionSource readyTask = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly List<Packet> early = [];
    RelayTicket ticket = null!;
    SecureChannel channel = null!;
    volatile string? grant;
    volatile FileClipboardPeer? files;
    volatile bool ready, stopping;
    int frames, updates;

    Program(Dictionary<string, string> options)
    {
        this.options = options;
        config = new EndpointConfig(options["--server"], options["--pin"]);
        queue = options.ContainsKey("--queue");
        dir = Path.GetFullPath(options.GetValueOrDefault("--out") ?? Path.Combine("output", options["--name"]));
        Directory.CreateDirectory(Path.Combine(dir, "cache"));
        clipboard = new FolderClipboard(Path.Combine(dir, "clipboard"), Print);
    }

    string[] Capabilities() => [.. (options.ContainsKey("--tiles") ? new[] { "screen-tiles-v1" } : []),
        "file-clipboard-v1", "text-clipboard-v1", "cursor-display-v1", "queue-grant-v1",
        "local-mouse-pause-v1", "managed-reboot-v1", "direct-udp-v1"];

    async Task<int> Run()
    {
        var ct = life.Token;
        using var key = queue ? new QueueKeyAgreement() : null;
        using var hub = new ClientWebSocket();
        object request;
        try
        {
            if (queue)
            {
                using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, c, _, _) => config.AcceptCertificate(c) };
                using var http = new HttpClient(handler) { BaseAddress = new Uri(config.ServerUrl) };
                var snapshot = await http.GetFromJsonAsync("/api/support/queue", Wire.Type<SupportQueueSnapshot>(), ct)
                    ?? throw new InvalidDataException("empty queue snapshot");
                string wanted = options.ContainsKey("--join") ? "active" : "waiting";
                var pick = snapshot.Requests.FirstOrDefault(r => r.State == wanted);
                if (pick is null) { Print($"failure no-{wanted}-request"); return 2; }
                Print($"request requestId={pick.RequestId} sessionId={pick.SessionId} state={pick.State}");
                request = new QueueConnectRequest(pick.RequestId, key!.PublicKey);
            }
            else request = new ConnectRequest(options["--id"]);
            hub.Options.RemoteCertificateValidationCallback = (_, c, _, _) => config.AcceptCertificate(c);
            var uri = new UriBuilder(config.ServerUrl)
            {
                Scheme = "wss", Path = "/ws/technician",
                Query = "name=" + Uri.EscapeDataString(options["--name"]) + (options.ContainsKey("--managed-reboot") ? "&managedReboot=true" : "")
            };
            await hub.ConnectAsync(uri.Uri, ct);
            await Wire.SendJson(hub, request, ct);
            string reply = await ReadText(hub, ct) ?? throw new IOException("the hub closed the technician socket");
            using var document = JsonDocument.Parse(reply);
            if (document.RootElement.TryGetProperty("code", out _))
            {
                Print("failure " + JsonSerializer.Deserialize(reply, Wire.Type<ConnectFailure>())!.Code);
                return 2;
            }
            ticket = JsonSerializer.Deserialize(reply, Wire.Type<RelayTicket>()) ?? throw new InvalidDataException("no ticket");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Print("failure hub: " + ex.Message);
            return 4;
        }
        Print($"ticket pairId={ticket.PairId} queue={ticket.Queue?.RequestId ?? "none"} join={ticket.IsJoin}");
        _ = Task.Run(async () =>
        {
            // The hub forwards the host's notices about this session (join-ready, control-owner...).
            try { for (string? text; (text = await ReadText(hub, ct)) is not null;) Print("notice " + text); Print("hub closed"); }
            catch (Exception ex) when (!ct.IsCancellationRequested) { Print("hub closed: " + ex.Message); }
            catch (Exception) { }
        });

        using var relay = new RelayConnection(config);
        ClientWebSocket socket;
        try { socket = await relay.Relay(ticket, ct); }
        catch (Exception ex) { life.Cancel(); Print("failure relay: " + ex.Message); return 4; }
        try
        {
            channel = await Task.Run(() =>
            {
                if (!queue) return SecureChannel.Open(socket, false, options["--password"], ticket, ct);
                byte[] secret = key!.Derive(ticket);
                try { return SecureChannel.OpenQueue(socket, false, secret, ticket, ct); }
                finally { CryptographicOperations.ZeroMemory(secret); }
            });
        }
        catch (Exception ex)
        {
            life.Cancel();
            Print("failure handshake: " + ex.Message);
            socket.Dispose();
            return 3;
        }
        Print("channel open");
        // The hub runs on loopback, so its reflected address and the host's candidates are loopback ones.
        channel.ConfigureDirect(config, false, route => Print("route " + route), allowLoopbackForTests: true);
        // A queue technician can send nothing before its first grant (in hello or participants).
        if (!queue) Ready();
        else _ = Task.Delay(15_000, ct).ContinueWith(_ => { if (!ready && !ct.IsCancellationRequested) Print("warning no grant after 15 s: settings not sent yet"); readyTask.TrySetResult(); }, TaskScheduler.Default);
        new Thread(ReadLoop) { IsBackground = true, Name = "channel reader" }.Start();
        new Thread(CommandLoop) { IsBackground = true, Name = "commands" }.Start();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; closed.TrySetResult("interrupted"); };

        string reason = await closed.Task;
        Print("closed: " + reason);
        life.Cancel();
        files?.Dispose();
        channel.Dispose();
        hub.Abort();
        return 0;
    }

    /// <summary>Settings and the file clipboard, once packets can be sent (at once, or at the first grant).</summary>
    void Ready()
    {
        ready = true;
        try
        {
            SendSettings(60, 1280, 0, true);
            files = new FileClipboardPeer(clipboard, (kind, data) =>
            {
                if (queue && grant is null) { Print($"clipboard-status dropped {kind}: no grant"); return; }
                Send(kind, data);
            }, () => true, s => Print("clipboard-status " + s), life.Token, Path.Combine(dir, "cache"));
            foreach (var packet in early) files.Handle(packet);
            early.Clear();
        }
        catch (Exception ex) { Print("error settings: " + ex.Message); }
        finally { readyTask.TrySetResult(); }
    }

    void ReadLoop()
    {
        try
        {
            for (;;)
            {
                var packet = channel.Read();
                try { Dispatch(packet); }
                catch (Exception ex) { Print($"error {packet.Kind}: {ex.Message}"); }
            }
        }
        catch (Exception ex)
        {
            readerEnded.TrySetResult();
            // After `stop` the command thread reports the end, once it has printed its `> ok`.
            if (!stopping) closed.TrySetResult(ex.Message);
        }
    }

    void Dispatch(Packet packet)
    {
        switch (packet.Kind)
        {
            case PacketKind.Message:
                var message = packet.As<SessionMessage>();
                Print($"message {message.Type} {Encoding.UTF8.GetString(packet.Data)}");
                if (message.Type is "hello" or "participants") NewGrant(message.Grant);
                break;
            case PacketKind.Frame:
                int n = ++frames;
                string path = Path.Combine(dir, $"frame-{n:D4}.jpg");
                File.WriteAllBytes(path, packet.Data);
                Print($"frame {n} {packet.Data.Length} {path}");
                break;
            case PacketKind.ScreenUpdate:
                var update = ParseUpdate(packet.Data);
                int u = ++updates;
                if (update.Reset) File.WriteAllBytes(Path.Combine(dir, $"update-{u:D4}.jpg"), update.Tiles[0].Jpeg);
                Print($"update {u} reset={update.Reset} tiles={update.Tiles.Length} bytes={packet.Data.Length}");
                break;
            case PacketKind.Clipboard or PacketKind.FileChunk:
                if (files is { } peer) peer.Handle(packet);
                else early.Add(packet);
                break;
            case PacketKind.Authorized:
                // The host wraps file packets with the grant they were sent under: the packet carries it.
                if (packet.Data.Length < 33) throw new InvalidDataException("short authorized packet");
                var inner = QueueAuthorization.Unwrap(Convert.ToHexString(packet.Data, 0, 32), packet)
                    ?? throw new InvalidDataException("authorized packet not unwrapped");
                Dispatch(inner);
                break;
            default:
                Print($"packet {packet.Kind} {packet.Data.Length}");
                break;
        }
    }

    /// <summary>Keeps the latest grant. A queue technician gets ready at its first grant and, when the
    /// grant changes (the host then rebuilds its file clipboard), says `enable` again.</summary>
    void NewGrant(string? value)
    {
        string? previous = grant;
        grant = value;
        if (!queue || value is null) return;
        if (!ready) Ready();
        else if (value != previous)
            Send(PacketKind.Clipboard, Wire.Serialize(new FileClipboardMessage("enable", Text: "text")));
    }

    static ScreenUpdate ParseUpdate(byte[] data)
    {
        int at = 0;
        int Int()
        {
            if (data.Length - at < 4) throw new InvalidDataException("screen update too short");
            int value = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at));
            at += 4;
            return value;
        }
        int width = Int(), height = Int(), reset = Int(), count = Int();
        if (count is < 0 or > 256) throw new InvalidDataException("bad tile count " + count);
        var tiles = new ScreenTile[count];
        for (int i = 0; i < count; i++)
        {
            int x = Int(), y = Int(), w = Int(), h = Int(), length = Int();
            if (length < 0 || length > data.Length - at) throw new InvalidDataException("bad tile length");
            tiles[i] = new ScreenTile(x, y, w, h, data.AsSpan(at, length).ToArray());
            at += length;
        }
        if (at != data.Length) throw new InvalidDataException("trailing bytes in screen update");
        var update = new ScreenUpdate(width, height, reset != 0, tiles);
        update.Validate();
        return update;
    }

    /// <summary>Every packet goes out here: wrapped under the latest grant for a queue ticket.</summary>
    void Send(PacketKind kind, byte[] payload)
    {
        if (ticket.Queue is null) { channel.Send(kind, payload); return; }
        string current = grant ?? throw new InvalidOperationException("no grant yet");
        channel.Send(PacketKind.Authorized, QueueAuthorization.Wrap(current, kind, payload));
    }
    void SendMessage(SessionMessage message) => Send(PacketKind.Message, Wire.Serialize(message));
    void SendInput(RemoteInput input) => Send(PacketKind.Input, Wire.Serialize(input));
    void SendSettings(int quality, int width, int monitor, bool cursor) => SendMessage(new SessionMessage("settings",
        Monitor: monitor, Quality: quality, MaxWidth: width, Capabilities: Capabilities(), ShowRemoteCursor: cursor));

    void CommandLoop()
    {
        // Commands wait until packets can be sent (a queue technician's first grant), at most 15 s.
        readyTask.Task.Wait();
        try
        {
            for (string? line; (line = Console.In.ReadLine()) is not null;)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                try
                {
                    bool stop = Command(line).GetAwaiter().GetResult();
                    Print("> ok");
                    if (stop) { Stop(); return; }
                }
                catch (Exception ex) { Print("> error: " + ex.Message); }
            }
        }
        catch (Exception ex) { Print("stdin: " + ex.Message); }
        // End of standard input: keep running until the channel closes.
    }

    void Stop()
    {
        // Gives the host a moment to end the pair itself, then closes.
        readerEnded.Task.Wait(TimeSpan.FromSeconds(3));
        closed.TrySetResult("stopped");
    }

    /// <summary>Runs one command; true for `stop`.</summary>
    async Task<bool> Command(string line)
    {
        string[] a = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        a[0] = a[0].ToLowerInvariant();
        var inv = CultureInfo.InvariantCulture;
        void Args(int min, int max = -1)
        {
            if (a.Length - 1 < min || (max >= 0 && a.Length - 1 > max)) throw new ArgumentException("wrong arguments for " + a[0]);
        }
        static int Number(string s) => s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? int.Parse(s.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
        switch (a[0])
        {
            case "move":
                Args(2, 2);
                SendInput(new RemoteInput("move", double.Parse(a[1], inv), double.Parse(a[2], inv)));
                break;
            case "click":
                Args(0, 1);
                int button = a.Length > 1 ? Number(a[1]) : 0;
                if (button is < 0 or > 2) throw new ArgumentException("button is 0, 1 or 2");
                SendInput(new RemoteInput("button", Code: button, Down: true));
                SendInput(new RemoteInput("button", Code: button, Down: false));
                break;
            case "key":
                Args(1, 1);
                int vk = Number(a[1]);
                SendInput(new RemoteInput("key", Code: vk, Down: true));
                SendInput(new RemoteInput("key", Code: vk, Down: false));
                break;
            case "wheel":
                Args(1, 1);
                SendInput(new RemoteInput("wheel", Code: Number(a[1])));
                break;
            case "settings":
                Args(4, 4);
                SendSettings(Number(a[1]), Number(a[2]), Number(a[3]), bool.Parse(a[4]));
                break;
            case "copy":
                Args(1);
                clipboard.CopyFiles(a[1..]);
                break;
            case "copytext":
                clipboard.CopyText(line[a[0].Length..].TrimStart());
                break;
            case "paste":
                Args(0, 0);
                await (files ?? throw new InvalidOperationException("clipboard not ready")).Paste(life.Token);
                break;
            case "pause" or "release":
                Args(0, 0);
                SendMessage(new SessionMessage("local-mouse-pause", a[0] == "pause" ? "request" : "release"));
                break;
            case "reboot":
                Args(0, 0);
                SendMessage(new SessionMessage("reboot-execute"));
                break;
            case "transfer" or "remove":
                Args(1, 1);
                SendMessage(new SessionMessage(a[0] == "transfer" ? "control-transfer" : "participant-remove", TargetPairId: a[1]));
                break;
            case "join":
                Args(2, 2);
                if (a[1] is not ("accept" or "reject")) throw new ArgumentException("join accept|reject PAIRID");
                SendMessage(new SessionMessage("join-decision", a[1], TargetPairId: a[2]));
                break;
            case "direct":
                Args(0, 0);
                _ = Task.Run(async () =>
                {
                    try { await channel.OfferDirect(); }
                    catch (Exception ex) { Print("direct failed: " + ex.Message); }
                });
                break;
            case "sleep":
                Args(1, 1);
                await Task.Delay(Number(a[1]), life.Token);
                break;
            case "stop":
                Args(0, 0);
                stopping = true;
                try { SendMessage(new SessionMessage("stop")); }
                catch (Exception) { stopping = false; throw; }
                return true;
            default:
                throw new ArgumentException($"unknown command '{a[0]}'");
        }
        return false;
    }

    static async Task<string?> ReadText(ClientWebSocket socket, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        byte[] chunk = new byte[4096];
        ValueWebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(chunk.AsMemory(), ct);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            if (buffer.Length + result.Count > 64 * 1024) throw new InvalidDataException("message too large");
            buffer.Write(chunk, 0, result.Count);
        } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(buffer.ToArray());
    }
}
