// A stand-in for the Pelsavel hub server, for development and tests: the registry of hosts, the
// host control socket, the technician socket and the relay that pairs them (see PROTOCOL.md).
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Pelsavel.Core;

namespace Pelsavel.Hub;

/// <summary>One WebSocket; every write goes through one lock, so there is one writer at a time.</summary>
sealed class Peer(WebSocket socket)
{
    readonly SemaphoreSlim writer = new(1, 1);
    public WebSocket Socket { get; } = socket;

    public async Task Send(ReadOnlyMemory<byte> data, WebSocketMessageType type, bool end)
    {
        await writer.WaitAsync();
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await Socket.SendAsync(data, type, end, timeout.Token);
        }
        finally { writer.Release(); }
    }

    public async Task SendJson(object value)
    {
        await writer.WaitAsync();
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await Wire.SendJson(Socket, value, timeout.Token);
        }
        finally { writer.Release(); }
    }

    /// <summary>Sends (or answers) the close frame; a peer that never answers is aborted after 5 s.</summary>
    public async Task Close(string reason)
    {
        await writer.WaitAsync();
        try
        {
            if (Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, timeout.Token);
            }
        }
        catch (Exception) { Socket.Abort(); }
        finally { writer.Release(); }
        _ = Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(_ => Socket.Abort());
    }
}

sealed class Host(Peer control, QueueHostHello hello, string sessionId, string requestId)
{
    public Peer Control { get; } = control;
    public QueueHostHello Hello { get; } = hello;
    public string SessionId { get; } = sessionId;
    public string RequestId { get; } = requestId;
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset Expires { get; } = DateTimeOffset.UtcNow.AddMinutes(10);
    // The fields below are guarded by Hub.Gate.
    public string? RootPairId, OwnerPairId, PendingQuery;
    public TaskCompletionSource<HostNotice?>? Answer;
    public bool Closed;
    public readonly List<Peer> Technicians = [];
    public readonly List<Pair> Pairs = [];
}

sealed class Pair(Host host, RelayTicket hostTicket, RelayTicket technicianTicket)
{
    public Host Host { get; } = host;
    public RelayTicket HostTicket { get; } = hostTicket;
    public RelayTicket TechnicianTicket { get; } = technicianTicket;
    public string Id => HostTicket.PairId;
    public bool IsJoin => HostTicket.ParentPairId is not null;
    // Guarded by Hub.Gate; Ready completes once both relay ends are connected.
    public bool HostClaimed, TechnicianClaimed;
    public Peer? HostSide, TechnicianSide;
    public readonly TaskCompletionSource Ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public int Ended;
}

static class Hub
{
    public static readonly object Gate = new();
    static readonly Dictionary<string, Host> sessions = [], requests = [];
    static readonly Dictionary<string, Pair> pairs = [];

    public static void Log(string line) => Console.WriteLine(line);

    static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    // ---------------------------------------------------------------- host control socket

    public static async Task HostSocket(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
        var control = new Peer(socket);
        QueueHostHello hello;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            hello = await Wire.ReadJson<QueueHostHello>(socket, timeout.Token);
        }
        catch (Exception ex)
        {
            Log($"host-refused reason={ex.GetType().Name}");
            await control.Close("hello expected");
            return;
        }
        Host host;
        lock (Gate)
        {
            string sessionId, requestId;
            do sessionId = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(CultureInfo.InvariantCulture);
            while (sessions.ContainsKey(sessionId));
            do requestId = Hex(16); while (requests.ContainsKey(requestId));
            host = new Host(control, hello, sessionId, requestId);
            sessions[sessionId] = host;
            requests[requestId] = host;
        }
        try
        {
            await control.SendJson(new HostEvent("registered", SessionId: host.SessionId, Expires: host.Expires,
                RequestId: host.RequestId));
            Log($"registered session={host.SessionId} request={host.RequestId} host={hello.Hostname} " +
                $"version={hello.ClientVersion} expires={host.Expires:O}");
            while (true)
            {
                HostNotice notice;
                try { notice = await Wire.ReadJson<HostNotice>(socket, ctx.RequestAborted); }
                catch (JsonException ex)
                {
                    Log($"notice-invalid session={host.SessionId} error={ex.Message}");
                    continue;
                }
                await OnNotice(host, notice);
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException or WebSocketException or OperationCanceledException
            or InvalidDataException) { }
        finally
        {
            Peer[] technicians;
            TaskCompletionSource<HostNotice?>? answer;
            lock (Gate)
            {
                sessions.Remove(host.SessionId);
                requests.Remove(host.RequestId);
                host.Closed = true;
                technicians = [.. host.Technicians];
                answer = host.Answer;
                // Pairs whose relay never opened die with the round; open ones end through the relay.
                foreach (var pair in host.Pairs.Where(p => !p.HostClaimed && !p.TechnicianClaimed).ToArray())
                {
                    pairs.Remove(pair.Id);
                    host.Pairs.Remove(pair);
                }
            }
            answer?.TrySetResult(null);
            Log($"host-closed session={host.SessionId}");
            await control.Close("host gone");
            foreach (var technician in technicians) await technician.Close("host gone");
        }
    }

    static async Task OnNotice(Host host, HostNotice notice)
    {
        switch (notice.Type)
        {
            case "join-response":
            {
                Log($"join-response session={host.SessionId} pair={notice.PairId} reason={notice.Reason} " +
                    $"rebootConsent={notice.RebootConsent.ToString().ToLowerInvariant()}");
                TaskCompletionSource<HostNotice?>? answer = null;
                bool join = false;
                lock (Gate)
                {
                    if (notice.PairId is not null && host.PendingQuery == notice.PairId) answer = host.Answer;
                    else join = notice.PairId is not null && pairs.TryGetValue(notice.PairId, out var pair)
                        && pair.Host == host && pair.IsJoin;
                }
                if (answer is not null) answer.TrySetResult(notice);
                else if (join)
                {
                    // The customer decided a join locally: the hub hands the decision back as an event.
                    await host.Control.SendJson(new HostEvent("join-response", PairId: notice.PairId, Reason: notice.Reason));
                    Log($"join-response-echoed session={host.SessionId} pair={notice.PairId} reason={notice.Reason}");
                }
                else Log($"join-response-ignored session={host.SessionId} pair={notice.PairId}");
                break;
            }
            case "join-ready" or "control-owner":
            {
                Peer[] technicians;
                lock (Gate)
                {
                    if (notice.Type == "control-owner") host.OwnerPairId = notice.PairId;
                    technicians = [.. host.Technicians];
                }
                int sent = 0;
                foreach (var technician in technicians)
                {
                    try { await technician.SendJson(notice); sent++; }
                    catch (Exception) { }
                }
                Log($"notice session={host.SessionId} type={notice.Type} pair={notice.PairId} " +
                    $"approvedBy={notice.ApprovedByPairId ?? "-"} forwarded={sent}");
                break;
            }
            default:
                Log($"notice session={host.SessionId} type={notice.Type} pair={notice.PairId} ignored");
                break;
        }
    }

    // ---------------------------------------------------------------- technician socket

    public static async Task TechnicianSocket(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        var name = ctx.Request.Query["name"].ToString();
        if (string.IsNullOrWhiteSpace(name)) name = "Tecnico";
        bool managed = string.Equals(ctx.Request.Query["managedReboot"], "true", StringComparison.OrdinalIgnoreCase);
        using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
        var technician = new Peer(socket);
        byte[] first;
        try { first = await ReadText(socket); }
        catch (Exception) { await technician.Close("request expected"); return; }
        // From here on one reader watches the socket: it ends when the technician goes.
        var gone = Drain(socket);
        Host? host = null;
        try
        {
            ConnectRequest? byId = null;
            QueueConnectRequest? byQueue = null;
            try
            {
                using var document = JsonDocument.Parse(first);
                if (Has(document.RootElement, "requestId"))
                    byQueue = JsonSerializer.Deserialize(first, Wire.Type<QueueConnectRequest>());
                else if (Has(document.RootElement, "sessionId"))
                    byId = JsonSerializer.Deserialize(first, Wire.Type<ConnectRequest>());
            }
            catch (JsonException) { }
            if (byQueue is not { RequestId: not null, PublicKey: not null } && byId is not { SessionId: not null })
            {
                await Fail(technician, gone, name, "invalid-request");
                return;
            }
            lock (Gate)
            {
                if (byQueue is not null) requests.TryGetValue(byQueue.RequestId!, out host);
                else sessions.TryGetValue(new string([.. byId!.SessionId.Where(c => c is not (' ' or '-'))]), out host);
            }
            if (host is null) { await Fail(technician, gone, name, "not-found"); return; }

            var pairId = Hex(16);
            bool join, busy;
            string? parent;
            TaskCompletionSource<HostNotice?>? answer = null;
            lock (Gate)
            {
                join = byQueue is not null && host.RootPairId is not null;
                // One question at a time: the host asks its customer about one technician at once.
                busy = host.Closed || !join && (host.RootPairId is not null || host.PendingQuery is not null);
                parent = join ? host.RootPairId : null;
                if (!join && !busy)
                {
                    host.PendingQuery = pairId;
                    host.Answer = answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }
            if (busy) { await Fail(technician, gone, name, "unavailable"); return; }

            var queue = byQueue is null ? null
                : new QueueContext(byQueue.RequestId!, host.Hello.PublicKey, byQueue.PublicKey!, name, join);
            var hostTicket = new RelayTicket(pairId, Secrets.Token(), name, host.SessionId, queue, parent);
            var technicianTicket = hostTicket with { Ticket = Secrets.Token() };
            bool managedReboot = false;
            if (!join)
            {
                HostNotice? response = null;
                try
                {
                    await host.Control.SendJson(new HostEvent("join-query", PairId: pairId, Offer: hostTicket,
                        ManagedReboot: managed));
                    Log($"join-query session={host.SessionId} pair={pairId} technician={name} " +
                        $"queue={(queue is not null).ToString().ToLowerInvariant()} managedReboot={managed.ToString().ToLowerInvariant()}");
                    await Task.WhenAny(answer!.Task, gone, Task.Delay(TimeSpan.FromSeconds(75)));
                    if (answer.Task.IsCompleted) response = answer.Task.Result;
                }
                catch (Exception) { }
                lock (Gate)
                {
                    if (host.PendingQuery == pairId) { host.PendingQuery = null; host.Answer = null; }
                }
                if (gone.IsCompleted && response is null)
                {
                    Log($"technician-left session={host.SessionId} pair={pairId} technician={name}");
                    return;
                }
                if (response?.Reason != "accept")
                {
                    await Fail(technician, gone, name, response?.Reason == "reject" ? "rejected" : "unavailable");
                    return;
                }
                managedReboot = managed && response.RebootConsent;
            }
            var pair = new Pair(host, hostTicket, technicianTicket);
            lock (Gate)
            {
                busy = host.Closed || !join && host.RootPairId is not null;
                if (!busy)
                {
                    if (!join) host.RootPairId = host.OwnerPairId = pairId;
                    pairs[pairId] = pair;
                    host.Pairs.Add(pair);
                    host.Technicians.Add(technician);
                }
            }
            if (busy) { await Fail(technician, gone, name, "unavailable"); return; }
            try
            {
                await host.Control.SendJson(new HostEvent("paired", PairId: pairId, Offer: hostTicket,
                    ManagedReboot: managedReboot));
            }
            catch (Exception) { }
            Log($"paired session={host.SessionId} pair={pairId} technician={name} " +
                $"join={join.ToString().ToLowerInvariant()} parent={parent ?? "-"} managedReboot={managedReboot.ToString().ToLowerInvariant()}");
            await technician.SendJson(technicianTicket);
            await gone;
            Log($"technician-closed session={host.SessionId} pair={pairId} technician={name}");
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        finally
        {
            if (host is not null) lock (Gate) host.Technicians.Remove(technician);
            await technician.Close("bye");
            await gone;
        }
    }

    static async Task Fail(Peer technician, Task gone, string name, string code)
    {
        try { await technician.SendJson(new ConnectFailure(code)); }
        catch (Exception) { }
        Log($"connect-failed technician={name} code={code}");
        await technician.Close(code);
        await gone;
    }

    static bool Has(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object
        && element.EnumerateObject().Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    static async Task<byte[]> ReadText(WebSocket socket)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        ValueWebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(chunk.AsMemory(), timeout.Token);
            if (result.MessageType != WebSocketMessageType.Text || buffer.Length + result.Count > 16 * 1024)
                throw new InvalidDataException("Protocollo non valido.");
            buffer.Write(chunk, 0, result.Count);
        } while (!result.EndOfMessage);
        return buffer.ToArray();
    }

    /// <summary>Reads (and drops) whatever the technician sends until its socket closes.</summary>
    static async Task Drain(WebSocket socket)
    {
        var chunk = new byte[4096];
        try
        {
            while ((await socket.ReceiveAsync(chunk.AsMemory(), CancellationToken.None)).MessageType
                != WebSocketMessageType.Close) { }
        }
        catch (Exception) { }
    }

    // ---------------------------------------------------------------- relay

    public static async Task Relay(HttpContext ctx, string pairId)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        var bearer = Bearer(ctx);
        Pair? pair;
        bool isHost = false, isTechnician = false, taken = false;
        lock (Gate)
        {
            if (pairs.TryGetValue(pairId, out pair) && bearer is not null)
            {
                isHost = Secrets.FixedEquals(bearer, pair.HostTicket.Ticket);
                isTechnician = !isHost && Secrets.FixedEquals(bearer, pair.TechnicianTicket.Ticket);
                taken = isHost ? pair.HostClaimed : isTechnician && pair.TechnicianClaimed;
                if (isHost) pair.HostClaimed = true;
                if (isTechnician) pair.TechnicianClaimed = true;
            }
        }
        var side = isHost ? "host" : "technician";
        if (pair is null || !isHost && !isTechnician || taken)
        {
            ctx.Response.StatusCode = taken ? 409 : 401;
            Log($"relay-refused pair={pairId} status={ctx.Response.StatusCode}");
            return;
        }
        using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
        var me = new Peer(socket);
        lock (Gate)
        {
            if (isHost) pair.HostSide = me; else pair.TechnicianSide = me;
            if (pair.HostSide is not null && pair.TechnicianSide is not null) pair.Ready.TrySetResult();
        }
        Log($"relay-open pair={pairId} side={side}");
        var buffer = new byte[64 * 1024];
        try
        {
            // Each received fragment goes out as one fragment with the same EndOfMessage flag, so
            // message boundaries are the sender's.
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer.AsMemory(), ctx.RequestAborted);
                if (result.MessageType == WebSocketMessageType.Close) break;
                await pair.Ready.Task.WaitAsync(ctx.RequestAborted);
                var other = isHost ? pair.TechnicianSide! : pair.HostSide!;
                await other.Send(buffer.AsMemory(0, result.Count), result.MessageType, result.EndOfMessage);
            }
        }
        catch (Exception) { }
        Log($"relay-close pair={pairId} side={side}");
        await EndPair(pair);
        await me.Close("relay closed");
    }

    static async Task EndPair(Pair pair)
    {
        if (Interlocked.Exchange(ref pair.Ended, 1) == 1) return;
        Peer? hostSide, technicianSide;
        bool hostOpen;
        lock (Gate)
        {
            pairs.Remove(pair.Id);
            pair.Host.Pairs.Remove(pair);
            if (pair.Host.RootPairId == pair.Id) pair.Host.RootPairId = null;
            if (pair.Host.OwnerPairId == pair.Id) pair.Host.OwnerPairId = pair.Host.RootPairId;
            hostSide = pair.HostSide;
            technicianSide = pair.TechnicianSide;
            hostOpen = !pair.Host.Closed;
        }
        var type = pair.IsJoin ? "joined-peer-disconnected" : "ended";
        if (hostOpen)
        {
            try { await pair.Host.Control.SendJson(new HostEvent(type, PairId: pair.Id)); }
            catch (Exception) { }
        }
        Log($"{type} session={pair.Host.SessionId} pair={pair.Id} notified={hostOpen.ToString().ToLowerInvariant()}");
        if (hostSide is not null) await hostSide.Close("peer closed");
        if (technicianSide is not null) await technicianSide.Close("peer closed");
    }

    // ---------------------------------------------------------------- HTTP

    public static string? Bearer(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && header.Length > 7
            ? header[7..].Trim() : null;
    }

    /// <summary>valid: the bearer is one of the pair's two tickets; host: it is the host's.</summary>
    public static (bool valid, bool host) CheckTicket(string pairId, string bearer)
    {
        lock (Gate)
        {
            if (!pairs.TryGetValue(pairId, out var pair)) return (false, false);
            if (Secrets.FixedEquals(bearer, pair.HostTicket.Ticket)) return (true, true);
            return (Secrets.FixedEquals(bearer, pair.TechnicianTicket.Ticket), false);
        }
    }

    public static SupportQueueSnapshot Snapshot()
    {
        lock (Gate)
        {
            return new SupportQueueSnapshot([.. sessions.Values.OrderBy(h => h.CreatedAt).Select(h => new SupportRequest(
                h.RequestId, h.SessionId, h.Hello.Hostname, h.Hello.Platform, h.Hello.ClientVersion, "127.0.0.1",
                h.Hello.LocalAddresses ?? [], h.CreatedAt, h.Expires, h.RootPairId is null ? "waiting" : "active",
                [.. h.Pairs.Select(p => new SupportParticipant(p.Id,
                    p.HostTicket.Queue?.TechnicianUsername ?? p.HostTicket.TechnicianName, p.HostTicket.TechnicianName,
                    "active", p.Id == h.OwnerPairId))]))], DateTimeOffset.UtcNow);
        }
    }
}
