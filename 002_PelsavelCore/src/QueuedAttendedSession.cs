/*
 * Runs an attended remote-assistance session. It registers on a relay queue, asks the local user
 * before technicians are admitted, streams the desktop to every admitted technician, and gives
 * input to at most one of them at a time. Run builds a Coordinator. Its loop registers, reads hub
 * events from the control socket and serves each paired technician over a secure channel, which
 * gets its own reader and writer tasks. A single capture loop pushes encoded frames into each
 * peer's bounded outgoing queue. The gate lock guards the peers dictionary, the root and owner
 * ids, suspension and mouse-pause state, while captureGate keeps capture and desktop disposal
 * apart. When a round ends, the key rotates and the loop registers again until the session is
 * cancelled.
 */
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Threading.Channels;

namespace Pelsavel.Core;

/// <summary>
/// Public entry point. It holds the endpoint configuration, a factory for the desktop session and
/// the UI callbacks, and each Run builds a fresh Coordinator from them.
/// </summary>
public sealed class QueuedAttendedSession
{
    private readonly EndpointConfig config;
    private readonly Func<IDesktopSession> desktopFactory;
    private readonly IAssistanceUi ui;

    public QueuedAttendedSession(EndpointConfig config, Func<IDesktopSession> desktopFactory, IAssistanceUi ui)
    {
        this.config = config;
        this.desktopFactory = desktopFactory;
        this.ui = ui;
    }

    /// <summary>
    /// The using declaration disposes the coordinator however Run leaves. That cancels its life
    /// token, aborts the control socket and releases the desktop.
    /// </summary>
    public async Task Run(CancellationToken ct)
    {
        using var coordinator = new Coordinator(config, desktopFactory, ui, ct);
        await coordinator.Run();
        // The caller's cancellation ends Run as cancelled, which the window shows as the end of the
        // assistance.
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Holds all state of one assistance session. life is linked to the caller's token, so either
    /// caller cancellation or an internal life.Cancel stops every loop, while external is kept to
    /// tell the two apart in catch filters.
    /// </summary>
    private sealed class Coordinator(
        EndpointConfig config,
        Func<IDesktopSession> desktopFactory,
        IAssistanceUi ui,
        CancellationToken ct) : IDisposable
    {
        /// <summary>
        /// gate guards the peers dictionary, rootId, ownerId, suspended and the mouse-pause fields.
        /// captureGate is held while a frame is captured, so the desktop is never disposed in the
        /// middle of a capture.
        /// </summary>
        private readonly object gate = new();
        private readonly object captureGate = new();
        /// <summary>
        /// notices allows one send at a time on the control socket. prompts allows one local dialog
        /// at a time and is shared by Ask, RequestMousePause and AskParticipant.
        /// </summary>
        private readonly SemaphoreSlim notices = new(1, 1);
        private readonly SemaphoreSlim prompts = new(1, 1);
        private readonly Dictionary<string, Peer> peers = [];
        private readonly List<Task> tasks = [];
        /// <summary>
        /// Its public key is announced at each registration, and it is rotated at the end of each
        /// round, so the next registration uses a fresh key.
        /// </summary>
        private readonly QueueKeyAgreement key = new();
        /// <summary>
        /// Used only for tickets without a queue, which open their channel with SecureChannel.Open.
        /// </summary>
        private readonly string password = Secrets.SessionPassword();
        private readonly CancellationTokenSource life = CancellationTokenSource.CreateLinkedTokenSource(ct);
        private readonly CancellationToken external = ct;
        private RelayConnection? relay;
        private ClientWebSocket? control;
        private IDesktopSession? desktop;
        /// <summary>
        /// A value of 1 asks the capture loop for a full image. The loop swaps it to 0 atomically
        /// when it takes the request.
        /// </summary>
        private int refresh = 1;
        /// <summary>
        /// quality and maxWidth are set only by the controlling peer's settings message, clamped to
        /// 30–95 and 800–3840.
        /// </summary>
        private int quality = 75;
        private int maxWidth = 1920;
        /// <summary>
        /// Started on the first successful registration and kept across rounds, so reconnecting
        /// does not start a second capture loop.
        /// </summary>
        private Task? capture;
        private string? requestId;
        private string? sessionId;
        /// <summary>
        /// rootId is the first technician paired in the current round. ownerId is whoever currently
        /// holds input control, starting with the root.
        /// </summary>
        private string? rootId;
        private string? ownerId;
        /// <summary>
        /// Set when an end event names the root. The catch block uses it to decide between ending
        /// the session and reconnecting.
        /// </summary>
        private bool rootEnded;
        /// <summary>
        /// True while the desktop reports itself unavailable. Control, grants and frames are
        /// withheld during that time.
        /// </summary>
        private bool suspended;
        private bool managedReboot;
        /// <summary>
        /// mousePausePending is true while a mouse-pause consent dialog is open, which blocks
        /// CanControl for every peer. mouseConsent is the cancellation source of that dialog, and
        /// mousePauseUntil is when an active pause expires.
        /// </summary>
        private bool mousePausePending;
        private CancellationTokenSource? mouseConsent;
        private DateTimeOffset mousePauseUntil;
        private string mousePauseState = "released";

        public async Task Run()
        {
            // One iteration is one registration round. Any exception ends the round, and the next
            // iteration registers anew unless the session is over.
            while (!life.IsCancellationRequested)
            {
                try
                {
                    // Each round registers anew under a fresh key; nobody is paired yet.
                    rootId = null;
                    ownerId = null;
                    rootEnded = false;
                    // A new relay connection per round, since the finally block disposes the
                    // previous one.
                    relay = new RelayConnection(config);
                    // Opens the control socket and announces the current public key.
                    control = await relay.QueueHost(QueueHostHello.Local(key.PublicKey), life.Token);
                    // Cancelling life aborts the socket and disposes the relay, so a pending read
                    // fails at once instead of hanging. The registration is undone when the
                    // round's try block exits.
                    using var registration = life.Token.Register(() =>
                    {
                        control?.Abort();
                        relay?.Dispose();
                    });
                    // The first event must be a registration carrying a session id. Anything else
                    // throws, and the catch reconnects after two seconds, because rootEnded was
                    // just reset.
                    var session = await Wire.ReadJson<HostEvent>(control, life.Token);
                    if (session.Type != "registered" || session.SessionId is null)
                        throw new InvalidDataException("Registrazione non valida.");
                    requestId = session.RequestId;
                    sessionId = session.SessionId;
                    // A missing expiry is passed on as the default DateTimeOffset.
                    ui.Registered(sessionId, password, session.Expires.GetValueOrDefault());
                    ui.Status("In attesa di un tecnico specifico...");
                    // Starts the capture loop only once for the whole session.
                    capture ??= Capture();
                    // Every event of the round is read here; only the end of the root ends it.
                    for (;;)
                    {
                        var envelope = await Wire.ReadJson<HostEvent>(control, life.Token);
                        // Breaking out leaves the try block normally, so the finally cleanup runs
                        // and the outer loop registers again with a new key.
                        if (envelope.Type == "resume-invalid")
                        {
                            ui.Status("Ripristino non riuscito. Comunicare un nuovo ID supporto.");
                            await Task.Delay(TimeSpan.FromSeconds(2), life.Token);
                            break;
                        }
                        // The hub asks whether a technician may join. The answer is "accept",
                        // "reject" or "unavailable".
                        if (envelope.Type == "join-query")
                        {
                            var ticket = envelope.Offer;
                            string decision;
                            // A join without an offer is answered without asking the customer.
                            if (ticket is null)
                            {
                                decision = "unavailable";
                            }
                            else
                            {
                                // Ask keeps at most one consent dialog open at a time, and no
                                // answer within 60 seconds counts as a refusal.
                                try
                                {
                                    // Passing ManagedReboot makes Ask show the managed-reboot
                                    // consent dialog instead of the plain one.
                                    decision = await Ask(ticket.TechnicianName, false, life.Token, envelope.ManagedReboot)
                                        ? "accept" : "reject";
                                }
                                catch (TimeoutException)
                                {
                                    decision = "reject";
                                }
                                // After a refusal with no root yet, the waiting status shown
                                // before the dialog is restored.
                                if (decision != "accept" && rootId is null) ui.Status("In attesa di un tecnico specifico...");
                            }
                            // notices serialises sends, since a WebSocket allows only one send in
                            // progress.
                            await notices.WaitAsync(life.Token);
                            try
                            {
                                // The reboot flag is true only when managed reboot was requested
                                // and the customer accepted.
                                await Wire.SendJson(control, new HostNotice(
                                    "join-response", envelope.PairId!, decision, Secrets.Token(),
                                    envelope.ManagedReboot && decision == "accept"), life.Token);
                            }
                            finally
                            {
                                notices.Release();
                            }
                            continue;
                        }
                        // A pairing without an offer falls through every later branch and is
                        // ignored.
                        if (envelope.Type == "paired" && envelope.Offer is { } technician)
                        {
                            // A technician joining the running request is served in the
                            // background, so this loop keeps reading the events its approval
                            // waits for.
                            if (rootId is not null)
                            {
                                // Serve returns once the channel is open and the reader and writer
                                // run, so a failure here is a failed handshake or refusal, which
                                // drops that technician only.
                                tasks.Add(Task.Run(async () =>
                                {
                                    try { await Serve(technician); }
                                    catch (Exception) { Drop(technician.PairId); }
                                }));
                                continue;
                            }
                            // The root holds control from the moment it is paired. Managed reboot
                            // is enabled only for a technician who is not a join.
                            rootId = ownerId = technician.PairId;
                            managedReboot = envelope.ManagedReboot && !technician.IsJoin;
                            try
                            {
                                // Unlike a join, the root's handshake is awaited, so no further
                                // hub events are read until its channel is open or has failed.
                                await Task.Run(() => Serve(technician));
                            }
                            catch (Exception) when (!life.IsCancellationRequested)
                            {
                                // A failed handshake, such as a wrong password, leaves the
                                // customer waiting with the same codes.
                                lock (gate) if (peers.Remove(technician.PairId, out var failed)) failed.Dispose();
                                rootId = ownerId = null;
                                ui.Status("In attesa di un tecnico specifico...");
                                continue;
                            }
                            ui.Status("Tecnico autorizzato. Assistenza in corso.");
                            ui.Connected(technician.TechnicianName);
                            continue;
                        }
                        // An end event of the root ends the round. A joined technician that left
                        // drops out of the roster.
                        if (envelope.Type is "ended" or "disconnected" or "joined-peer-disconnected")
                        {
                            // For example, with root "r", an "ended" event for "j" leaves
                            // rootEnded false and drops "j", while the same event for "r" leaves
                            // the event loop.
                            rootEnded = envelope.PairId == rootId;
                            if (rootEnded) break;
                            Drop(envelope.PairId);
                            continue;
                        }
                        // Cancelling life aborts the control socket. The pending read then fails,
                        // and since rootEnded is true, the outer loop stops after its cleanup.
                        if (envelope.PairId == rootId && envelope.Type == "joined-peer-transferred")
                        {
                            rootEnded = true;
                            life.Cancel();
                        }
                        else if (envelope.Type == "control-owner")
                        {
                            // The hub names the new owner, and every active peer learns it through
                            // the roster under the same lock.
                            lock (gate)
                            {
                                ownerId = envelope.PairId;
                                BroadcastRoster();
                            }
                        }
                        else if (envelope.Type == "join-response")
                        {
                            // This is how a join whose consent was asked locally gets its result,
                            // since the hub echoes the decision back here.
                            lock (gate)
                            {
                                // A backend decision completes the approval only for a peer that
                                // is not yet active and not yet decided. Repeated or late answers
                                // are ignored. The approver is the root.
                                if (envelope.PairId is { } pairId
                                    && peers.TryGetValue(pairId, out var joined) && !joined.Active
                                    && !joined.JoinDecision.Task.IsCompleted
                                    && envelope.Reason is "accept" or "reject")
                                {
                                    // The approver recorded is the current root, which
                                    // AskParticipant compares against rootId before admitting the
                                    // peer.
                                    joined.JoinDecision.TrySetResult(new(
                                        envelope.Reason == "accept", rootId ?? ""));
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (external.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // When the root is gone and no peer is left, the session ends instead of
                    // re-registering.
                    if (rootEnded && peers.Count == 0)
                    {
                        // The unavailable-desktop status is shown when the desktop reports itself
                        // gone or the failure was an InvalidOperationException.
                        if (desktop?.IsAvailable == false || ex is InvalidOperationException)
                        {
                            ui.Status("Il desktop non è disponibile. L'assistenza è stata interrotta.");
                        }
                        break;
                    }
                    // The delay uses the caller's token, so caller cancellation cuts it short even
                    // though life may already be cancelled.
                    ui.Status("Riconnessione in corso...");
                    await Task.Delay(TimeSpan.FromSeconds(2), external);
                }
                finally
                {
                    relay?.Dispose();
                    control?.Dispose();
                    control = null;
                    // endedPeer is the first active peer in the dictionary's enumeration order.
                    // The stop below spreads from it to its descendants.
                    Peer? endedPeer = null;
                    lock (gate)
                    {
                        // Collects endedPeer and every active peer whose ParentPairId chain leads
                        // to it. For example, with A, B whose parent is A, C whose parent is B,
                        // and an inactive D, stopping becomes {A, B, C} and D is disposed at once.
                        var ended = peers.Where(p => p.Value.Active).ToArray();
                        if (ended.Length > 0)
                        {
                            endedPeer = ended[0].Value;
                            var stopping = new HashSet<string>();
                            Stack<Peer> stack = new();
                            stack.Push(endedPeer);
                            while (stack.TryPop(out var stopped))
                            {
                                // A pair id already visited is skipped, so a repeated parent link
                                // cannot loop forever.
                                if (!stopping.Add(stopped.Ticket.PairId)) continue;
                                foreach (var child in from candidate in peers.Values
                                                      where candidate.Active && candidate.Ticket.ParentPairId == stopped.Ticket.PairId
                                                      where !stopping.Contains(candidate.Ticket.PairId)
                                                      select candidate)
                                {
                                    stack.Push(child);
                                }
                            }
                            foreach (var candidate in ended.Where(candidate => stopping.Contains(candidate.Value.Ticket.PairId)))
                            {
                                CloseJoinPrompt(candidate.Value);
                                // A peer gets "host-disconnected" only when its parent is the
                                // root, the root has not ended and the session is not cancelled.
                                // Every other case gets "disconnected".
                                candidate.Value.EndReason =
                                    candidate.Value.Ticket.ParentPairId != rootId || rootEnded || life.IsCancellationRequested
                                        ? "disconnected" : "host-disconnected";
                                candidate.Value.Stop.Cancel();
                            }
                            // Peers outside the stopped tree, whether inactive or unrelated, are
                            // disposed and removed immediately.
                            foreach (var candidate in peers.Where(candidate => !stopping.Contains(candidate.Value.Ticket.PairId)).ToArray())
                            {
                                candidate.Value.Dispose();
                                peers.Remove(candidate.Key);
                            }
                            // If the stopped peer held control, control returns to the root before
                            // the peers are cleared.
                            if (Equals(ownerId, endedPeer.Ticket.PairId)) ReturnControl(endedPeer);
                        }
                    }
                    // The next registration announces a new public key.
                    key.Rotate();
                    if (endedPeer is not null)
                    {
                        // A join approval still pending on endedPeer is completed as refused, so
                        // an AskParticipant waiting on it fails instead of waiting for its
                        // deadline.
                        endedPeer.JoinDecision.TrySetResult(new(false, rootId ?? ""));
                        // The stopped peers stay in the dictionary for three seconds after their
                        // Stop is cancelled, and only then are disposed.
                        await Task.Delay(TimeSpan.FromSeconds(3));
                        lock (gate)
                        {
                            // After the delay every remaining peer is disposed, and the broadcast
                            // sends an empty roster to the UI.
                            foreach (var stopped in peers.Values.ToArray()) stopped.Dispose();
                            peers.Clear();
                            BroadcastRoster();
                        }
                    }
                }
            }

            // Locks are taken in the same order as in Dispose, captureGate before gate, so no
            // capture is under way while peers are stopped.
            lock (captureGate)
            lock (gate)
            {
                foreach (var child in peers.Values.Where(p => p.Active)) child.Stop.Cancel();
            }
            relay?.Dispose();
            control?.Dispose();
            // Cleared so a later capture ??= would start a new loop. This runs only after the
            // session loop has finished.
            capture = null;
            ui.MousePauseState("released");
            ui.Participants([]);
            lock (captureGate)
            lock (gate)
            {
                // Releases the mouse pause and held input, then disposes the desktop, all while no
                // capture can run.
                ReleaseMousePause();
                desktop?.ReleaseAll();
                desktop?.Dispose();
            }
        }

        /// <summary>
        /// Control goes back to the root. Any local mouse pause and held input are released first.
        /// A failed control-owner notice cancels the whole session. Callers hold gate.
        /// </summary>
        private void ReturnControl(Peer endedPeer)
        {
            ReleaseMousePause();
            desktop?.ReleaseAll();
            ownerId = rootId;
            // Managed reboot stays enabled only if the peer that held control was not a join.
            managedReboot &= !endedPeer.Ticket.IsJoin;
            // The returning owner gets a full image rather than deltas computed for the previous
            // owner.
            Interlocked.Exchange(ref refresh, 1);
            BroadcastRoster();
            // The notice is sent on the thread pool because callers hold gate while Notice waits
            // on the notices semaphore.
            _ = Task.Run(async () =>
            {
                try { await Notice("control-owner", rootId!); }
                catch (Exception) { life.Cancel(); }
            });
        }

        /// <summary>
        /// A joined technician that left, was removed or was not admitted drops out of the roster;
        /// control it held goes back to the root.
        /// </summary>
        private void Drop(string? pairId)
        {
            lock (gate)
            {
                // Null, the root and unknown ids are ignored, so the root never leaves the roster
                // through this path.
                if (pairId is null || pairId == rootId || !peers.Remove(pairId, out var peer)) return;
                CloseJoinPrompt(peer);
                peer.Dispose();
                if (Equals(ownerId, pairId)) ReturnControl(peer);
                else BroadcastRoster();
            }
        }

        private async Task Notice(string type, string pairId, string? reason = null, string? approver = null,
            bool rebootConsent = false)
        {
            // Silently skipped when there is no control socket or the session is ending.
            if (control is null || life.IsCancellationRequested) return;
            await notices.WaitAsync(life.Token);
            try { await Wire.SendJson(control, new HostNotice(type, pairId, reason, approver, rebootConsent), life.Token); }
            finally { notices.Release(); }
        }

        private async Task Serve(RelayTicket ticket)
        {
            // Stop is linked to life, so ending the session stops every peer.
            var peer = new Peer(ticket, life.Token);
            lock (gate)
            {
                // The desktop is created when the first technician is served and is then shared by
                // all peers.
                desktop ??= desktopFactory();
                // The peer is stored before its handshake, inactive, so join decisions arriving
                // meanwhile can find it.
                peers[ticket.PairId] = peer;
            }
            if (ticket.Queue is not null)
            {
                // Every queue ticket, root or join, opens on the secret both sides derive from the
                // hub's context.
                var secret = key.Derive(ticket);
                var socket = await relay!.Relay(ticket, life.Token);
                try
                {
                    // A joining technician must be approved before its channel opens. A refusal
                    // throws, which makes the caller drop it.
                    if (ticket.IsJoin && !await AskParticipant(peer)) throw new IOException("Tecnico collegato non autorizzato.");
                    peer.Channel = await Task.Run(() => SecureChannel.OpenQueue(socket, true, secret, ticket, peer.Stop.Token), life.Token);
                    if (ticket.IsJoin) await Task.Delay(300, life.Token);
                    // Tells the root's technician that this join prompt is over. This is sent
                    // after success as well as failure.
                    CloseJoinPrompt(peer);
                }
                catch (Exception)
                {
                    // The peer stays in the dictionary. The caller removes it through Drop or its
                    // own cleanup.
                    CloseJoinPrompt(peer);
                    socket.Dispose();
                    throw;
                }
            }
            else
            {
                // Tickets without a queue authenticate with the session password instead of a
                // derived secret.
                var socket = await relay!.Relay(ticket, life.Token);
                peer.Channel = await Task.Run(() => SecureChannel.Open(
                    socket, true, password, ticket, peer.Stop.Token), life.Token);
            }
            // The direct path is configured before `hello`, so it is announced among the
            // capabilities; its route changes show in the status.
            peer.Channel.ConfigureDirect(config, true, route => { if (route is not null) ui.Status(route); });
            lock (gate)
            {
                peer.Active = true;
                // Queue peers get a random grant that must wrap their control packets. Other peers
                // get none.
                peer.Grant = ticket.Queue is null ? null : Secrets.Token();
                // Runs after the grant is set, because the file clipboard captures the grant
                // current at its creation.
                ResetFiles(peer);
                peer.NeedsRefresh = true;
                BroadcastRoster(peer);
                // The newly ready peer learns the monitors, its capabilities and its first grant
                // from `hello`, since the roster broadcast skips it.
                peer.Message(new SessionMessage("hello", null, desktop!.GetMonitors(), desktop.Monitor,
                    Capabilities: Capabilities(peer), Grant: peer.Grant, ParticipantId: ticket.PairId, Participants: Roster()));
                // Asks the capture loop for a full image for the new viewer.
                Interlocked.Exchange(ref refresh, 1);
            }
            // The reader and writer run on their own, and Serve returns as soon as they are
            // started.
            var writer = Task.Run(() => Write(peer));
            var reader = Task.Run(() => Read(peer));
            peer.Reader = reader;
            peer.Writer = writer;
        }

        /// <summary>
        /// The list is built per peer. For example, managed reboot is offered only to a queue
        /// ticket that is not a join, and only while managedReboot is set.
        /// </summary>
        private string[] Capabilities(Peer peer)
        {
            List<string> values = [];
            if (peer.Files is not null) values.Add("file-clipboard-v1");
            if (ui.Clipboard is ITextClipboard) values.Add("text-clipboard-v1");
            if (desktop is IRemoteCursorDisplay) values.Add("cursor-display-v1");
            if (desktop is IIncrementalDesktop) values.Add("screen-tiles-v1");
            if (peer.Channel.DirectConfigured) values.Add("direct-udp-v1");
            if (peer.Ticket.Queue is not null) values.Add("queue-grant-v1");
            if (peer.Ticket.Queue is not null && ui.LocalMousePause is not null)
                values.Add("local-mouse-pause-v1");
            if (managedReboot && peer.Ticket.Queue is { IsJoin: false }) values.Add("managed-reboot-v1");
            return [.. values];
        }

        private void CloseJoinPrompt(Peer peer)
        {
            // Only join tickets have a prompt, and JoinPromptClosed makes the root notice go out
            // at most once per peer.
            if (peer.Ticket.Queue?.IsJoin != true) return;
            lock (gate)
            {
                if (peer.JoinPromptClosed) return;
                peer.JoinPromptClosed = true;
                if (rootId is not null && peers.TryGetValue(rootId, out var root) && root.Active
                    && !root.Stop.IsCancellationRequested)
                {
                    root.Message(new(
                        "join-cancelled", null, TargetPairId: peer.Ticket.PairId));
                }
            }
        }

        /// <summary>
        /// Input, clipboard and file transfer need all of these: the peer is active and not
        /// stopping, the desktop is available and not suspended, no mouse-pause dialog is open, and
        /// the peer is the current owner.
        /// </summary>
        private bool CanControl(Peer peer) =>
            peer.Active && !peer.Stop.IsCancellationRequested && !suspended
            && !mousePausePending && Volatile.Read(ref ownerId) == peer.Ticket.PairId
            && (desktop?.IsAvailable ?? false);

        /// <summary>
        /// Lists active peers only. While suspended, every entry is marked suspended and nobody is
        /// shown as holding control. Callers hold gate.
        /// </summary>
        private SupportParticipant[] Roster() => [.. peers.Values
            .Where(p => p.Active)
            .Select(p => new SupportParticipant(p.Ticket.PairId,
                p.Ticket.Queue?.TechnicianUsername ?? "", p.Ticket.TechnicianName,
                suspended ? "suspended" : "active", !suspended && ownerId == p.Ticket.PairId))];

        /// <summary>
        /// Every active peer except newlyReady gets a new grant, or none while suspended. Packets
        /// wrapped under the old grant are then dropped by the reader and writer.
        /// </summary>
        private void BroadcastRoster(Peer? newlyReady = null)
        {
            var roster = Roster();
            foreach (var peer in peers.Values.Where(p => p.Active))
            {
                if (!ReferenceEquals(peer, newlyReady))
                {
                    if (peer.Ticket.Queue is not null)
                    {
                        peer.Grant = suspended ? null : Secrets.Token();
                    }
                    // Queue peers get a file clipboard rebuilt under the new grant. Other peers
                    // keep theirs, suspended unless they are the active owner.
                    if (peer.Ticket.Queue is not null) ResetFiles(peer);
                    else peer.Files?.Suspend(suspended || ownerId != peer.Ticket.PairId);
                    peer.Message(new SessionMessage("participants", Grant: peer.Grant,
                        ParticipantId: peer.Ticket.PairId, Participants: roster));
                }
            }
            ui.Participants(roster);
        }

        /// <summary>
        /// No clipboard is built while suspended, when the UI has none, or for a queue peer without
        /// a grant.
        /// </summary>
        private void ResetFiles(Peer peer)
        {
            peer.Files?.Dispose();
            peer.Files = null;
            if (ui.Clipboard is not { } clipboard) return;
            if (suspended || peer.Ticket.Queue is not null && peer.Grant is null) return;
            var epoch = peer.Grant;
            peer.Files = new(clipboard, (kind, data) =>
            {
                // The grant is captured when the clipboard is built. Once the peer's grant
                // changes, sends from this instance are silently dropped rather than wrapped under
                // a stale grant.
                // File data waits for room in the peer's queue, which a full queue would otherwise
                // end as congestion.
                peer.Outgoing.Writer.WaitToWriteAsync(peer.Stop.Token).AsTask().GetAwaiter().GetResult();
                if (peer.Ticket.Queue is null) peer.Send(kind, data);
                else if (epoch is not null && Secrets.FixedEquals(epoch,
                    Volatile.Read(ref peer.Grant) ?? ""))
                    peer.Send(PacketKind.Authorized, QueueAuthorization.Wrap(epoch, kind, data));
            }, () => CanControl(peer), ui.ClipboardStatus, peer.Stop.Token);
            // Built suspended unless this peer currently holds control.
            peer.Files.Suspend(ownerId != peer.Ticket.PairId);
        }

        /// <summary>
        /// Stores the state, shows it locally and sends it to queue peers only, since only they
        /// were offered the mouse-pause capability.
        /// </summary>
        private void MouseState(string state)
        {
            mousePauseState = state;
            ui.MousePauseState(state);
            foreach (var peer in peers.Values.Where(p => p.Active && p.Ticket.Queue is not null))
                peer.Message(new SessionMessage("local-mouse-state", state));
        }

        private void ReleaseMousePause()
        {
            // Cancels an open consent dialog. Its RequestMousePause then sees mouseConsent
            // replaced and discards the answer.
            var previous = mouseConsent;
            mouseConsent = null;
            mousePausePending = false;
            previous?.Cancel();
            ui.LocalMousePause?.Resume();
            // The roster is sent again only when a dialog was pending, since clearing
            // mousePausePending can change who may control.
            if (previous is not null) BroadcastRoster();
            // The state is broadcast only when it actually changes.
            if (mousePauseState != "released") MouseState("released");
        }

        private async Task RequestMousePause(Peer peer, string? expectedGrant,
            CancellationTokenSource decision)
        {
            bool entered = false;
            bool allowed = false;
            // The dialog is raced against the decision token, so a peer that stops or the
            // 60-second limit ends it as a refusal.
            try { await prompts.WaitAsync(decision.Token); entered = true;
                allowed = await ui.ConsentMousePause(peer.Ticket.TechnicianName, decision.Token)
                    .WaitAsync(decision.Token); }
            catch (OperationCanceledException) { }
            finally { if (entered) prompts.Release(); }
            lock (gate)
            {
                // A release or a newer request replaced this decision, so its outcome is
                // discarded.
                if (!ReferenceEquals(mouseConsent, decision)) { decision.Dispose(); return; }
                mouseConsent = null;
                // Cleared before CanControl below, which would otherwise always be false while the
                // flag is set.
                mousePausePending = false;
                // "denied" covers refusal and timeout. "released" means the peer lost control or
                // its grant changed since the request. "unavailable" means the local pause could
                // not be applied.
                var state = !allowed || decision.IsCancellationRequested ? "denied"
                    : !CanControl(peer) || expectedGrant is null
                        || !Secrets.FixedEquals(expectedGrant, peer.Grant ?? "") ? "released"
                    : ui.LocalMousePause?.TryPause(TimeSpan.FromSeconds(60)) == true
                        ? "paused"
                    : "unavailable";
                // The capture loop releases the pause after this time or when the UI no longer
                // reports it as paused.
                if (state == "paused") mousePauseUntil = DateTimeOffset.UtcNow.AddSeconds(60);
                BroadcastRoster();
                MouseState(state);
            }
            decision.Dispose();
        }

        private async Task<bool> Ask(string name, bool resume, CancellationToken ct, bool reboot = false)
        {
            // One 60-second limit covers both waiting for the dialog slot and waiting for the
            // answer.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(60));
            bool entered = false;
            try
            {
                await prompts.WaitAsync(deadline.Token);
                entered = true;
                bool accepted = await (reboot ? ui.ConsentManaged(name, deadline.Token)
                    : ui.Consent(name, resume, deadline.Token)).WaitAsync(deadline.Token);
                // An answer arriving after the limit still counts as a timeout, unless the caller
                // was cancelled, which propagates as cancellation.
                if (deadline.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                    throw new TimeoutException("Consenso scaduto.");
                }
                return accepted;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException("Consenso scaduto.");
            }
            finally
            {
                if (entered) prompts.Release();
            }
        }

        private async Task Reboot(Peer peer, string action)
        {
            // Only "reboot-execute" restarts anything. A prepare request gets
            // "reboot-unavailable", and the busy flag is cleared at once.
            if (action != "reboot-execute")
            {
                peer.Send(PacketKind.Message, Wire.Serialize(new SessionMessage(
                    "reboot-unavailable", "Questo backend richiede l'aggiornamento del cliente.")));
                peer.RebootBusy = false;
                return;
            }
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(peer.Stop.Token);
                // Allows 70 seconds for announcing the departure and the restart request together.
                deadline.CancelAfter(TimeSpan.FromSeconds(70));
                // The hub learns of the departure before Windows is asked to restart. Any failure not
                // listed is reported as "reboot-failed".
                string status;
                try
                {
                    await relay!.DepartForReboot(peer.Ticket, deadline.Token);
                    await ui.RestartWindows().WaitAsync(deadline.Token);
                    status = "reboot-started";
                }
                catch (NotSupportedException) { status = "reboot-unsupported"; }
                catch (OperationCanceledException) when (deadline.IsCancellationRequested)
                {
                    // If the peer itself stopped, the cancellation propagates and no status is
                    // sent. Only the 70-second limit is reported as cancelled.
                    peer.Stop.Token.ThrowIfCancellationRequested();
                    status = "reboot-cancelled";
                }
                catch (Exception) { status = "reboot-failed"; }
                peer.Send(PacketKind.Message, Wire.Serialize(new SessionMessage(status, null)));
            }
            finally
            {
                // Cleared on every path, so the root technician can try again.
                peer.RebootBusy = false;
            }
        }

        private async Task Write(Peer peer)
        {
            try
            {
                // The only reader of the peer's outgoing queue. It runs until Stop is cancelled or
                // the queue completes.
                await foreach (var item in peer.Outgoing.Reader.ReadAllAsync(peer.Stop.Token))
                {
                    // Clipboard and file packets are dropped unless the peer currently controls.
                    if (item.Kind is PacketKind.Clipboard or PacketKind.FileChunk && !CanControl(peer))
                        continue;
                    // Authorized packets are dropped when they do not unwrap under the peer's
                    // current grant, or when the peer no longer controls.
                    if (item.Kind == PacketKind.Authorized
                        && (QueueAuthorization.Unwrap(peer.Grant, item) is null || !CanControl(peer))) continue;
                    // Frames are not sent during suspension. The peer is marked for a full image
                    // instead, so it does not apply deltas against a stale picture after resuming.
                    if (item.Kind is PacketKind.Frame or PacketKind.ScreenUpdate && suspended)
                        peer.NeedsRefresh = true;
                    else peer.Channel.Send(item.Kind, item.Data);
                }
            }
            catch (Exception) { peer.Stop.Cancel(); }
        }

        private void Read(Peer peer)
        {
            try
            {
                while (!peer.Stop.IsCancellationRequested)
                {
                    // The channel read blocks outside the lock, and each received packet is
                    // handled under gate.
                    var received = peer.Channel.Read();
                    lock (gate)
                    {
                        if (!peer.Active) continue;
                        // Queue peers must wrap every packet under their current grant. A packet
                        // that fails to unwrap is dropped.
                        var packet = peer.Ticket.Queue is null
                            ? received
                            : QueueAuthorization.Unwrap(peer.Grant, received);
                        if (packet is null) continue;
                        bool canControl = CanControl(peer);
                        if (packet.Kind == PacketKind.Input) { if (canControl) desktop!.Input(packet.As<RemoteInput>()); continue; }
                        if (packet.Kind is PacketKind.Clipboard or PacketKind.FileChunk) { if (canControl) peer.Files?.Handle(packet); continue; }
                        if (packet.Kind != PacketKind.Message) continue;
                        var message = packet.As<SessionMessage>();
                        // Breaking leaves the read loop, and the finally block stops the peer with
                        // this reason.
                        if (message.Type == "stop") { peer.EndReason = "technician-ended"; break; }
                        if (message.Type is "reboot-prepare" or "reboot-execute")
                        {
                            // Managed reboot is accepted only from a controlling non-join queue
                            // peer with no reboot already running.
                            if (managedReboot && canControl && peer.Ticket.Queue is { IsJoin: false } && !peer.RebootBusy)
                            {
                                peer.RebootBusy = true;
                                tasks.Add(Task.Run(() => Reboot(peer, message.Type)));
                            }
                            continue;
                        }
                        if (message.Type == "settings")
                        {
                            // Each viewer chooses tiles or full frames. The capture loop uses
                            // tiles only when every target asked for them.
                            peer.Incremental = message.Capabilities?.Contains("screen-tiles-v1") == true;
                            if (canControl)
                            {
                                if (desktop is IRemoteCursorDisplay renderer) renderer.ShowRemoteCursor = message.ShowRemoteCursor;
                                if (desktop!.Monitor != message.Monitor) { desktop.Monitor = message.Monitor; Interlocked.Exchange(ref refresh, 1); }
                                // For example, a quality of 20 becomes 30, and a maximum width of
                                // 5000 becomes 3840.
                                quality = Math.Clamp(message.Quality, 30, 95); maxWidth = Math.Clamp(message.MaxWidth, 800, 3840);
                            }
                            // Each client owns its visual cache. A newly shown viewer must not
                            // inherit a tile stream already drained by another active viewer.
                            peer.NeedsRefresh = true;
                            Interlocked.Exchange(ref refresh, 1);
                            continue;
                        }
                        // The root technician's answer to a join prompt. Like the hub's answer, it
                        // is recorded with the root as approver.
                        if (message.Type == "join-decision" && peer.Ticket.PairId == rootId
                            && message.TargetPairId is { } joinedPairId
                            && peers.TryGetValue(joinedPairId, out var joined) && !joined.Active
                            && message.Text is "accept" or "reject")
                        {
                            joined.JoinDecision.TrySetResult(new(message.Text == "accept", rootId));
                            continue;
                        }
                        // Only the root or the current owner may hand control on, only while not
                        // suspended, and only to an active peer.
                        if (message.Type == "control-transfer"
                            && (peer.Ticket.PairId == rootId || peer.Ticket.PairId == ownerId)
                            && !suspended && message.TargetPairId is { } target
                            && peers.TryGetValue(target, out var destination) && destination.Active)
                        {
                            // Input held by the previous owner and any mouse pause are released
                            // before the new owner takes over.
                            ReleaseMousePause();
                            desktop!.ReleaseAll();
                            ownerId = target;
                            BroadcastRoster();
                            tasks.Add(Task.Run(async () =>
                            {
                                // If the hub cannot be told of the new owner, the whole session is
                                // cancelled.
                                try { await Notice("control-owner", target, null, peer.Ticket.PairId); }
                                catch (Exception) { life.Cancel(); }
                            }));
                            continue;
                        }
                        // Only the root may remove a peer, and never itself. Cancelling Stop ends
                        // that peer's reader and writer.
                        if (message.Type == "participant-remove" && peer.Ticket.PairId == rootId
                            && message.TargetPairId is { } removedPairId
                            && removedPairId != rootId && peers.TryGetValue(removedPairId, out var removed))
                        {
                            removed.EndReason = "removed-by-technician";
                            removed.Stop.Cancel();
                            continue;
                        }
                        // The root or the owner may end a mouse pause at any time, even while it
                        // cannot control.
                        if (message.Type == "local-mouse-pause"
                            && peer.Ticket.Queue is not null
                            && message.Text == "release"
                            && (peer.Ticket.PairId == rootId || peer.Ticket.PairId == ownerId))
                        {
                            ReleaseMousePause();
                            continue;
                        }
                        if (message.Type == "local-mouse-pause"
                            && peer.Ticket.Queue is not null
                            && message.Text == "request"
                            && canControl
                            && !mousePausePending)
                        {
                            // A request while already paused is ignored. Without a pause facility,
                            // the peer is told the state is unavailable.
                            if (ui.LocalMousePause?.IsPaused == true) continue;
                            if (ui.LocalMousePause is null)
                            {
                                peer.Message(new SessionMessage("local-mouse-state", "unavailable"));
                                continue;
                            }
                            // Input is released and every peer loses control while the dialog is
                            // open, until RequestMousePause clears the pending flag.
                            desktop!.ReleaseAll();
                            mousePausePending = true;
                            // The decision source is linked to the peer, so the dialog ends if the
                            // peer stops or after 60 seconds.
                            var decision = CancellationTokenSource.CreateLinkedTokenSource(peer.Stop.Token);
                            decision.CancelAfter(TimeSpan.FromSeconds(60));
                            mouseConsent = decision;
                            MouseState("pending");
                            // The grant is captured now, so an answer arriving after the grant
                            // changed is reported as released rather than applied.
                            var epoch = peer.Grant;
                            tasks.Add(Task.Run(() => RequestMousePause(peer, epoch, decision)));
                            continue;
                        }
                    }
                }
            }
            catch (Exception) { }
            finally { peer.Stop.Cancel(); }
        }

        private async Task Capture()
        {
            // One frame per iteration, about every 33 ms, or every 500 ms while suspended.
            while (!life.IsCancellationRequested)
            {
                try
                {
                long start = Environment.TickCount64;
                bool becameReady = false;
                lock (gate)
                {
                    // An expired or externally ended pause is released here, since no other code
                    // watches its deadline.
                    if (mousePauseState == "paused"
                        && (ui.LocalMousePause?.IsPaused != true || DateTimeOffset.UtcNow >= mousePauseUntil))
                    {
                        ReleaseMousePause();
                    }
                    if (desktop is not null)
                    {
                        if (!desktop.IsAvailable)
                        {
                            // Suspension is announced only on the transition, with input and the
                            // mouse pause released first.
                            if (!suspended)
                            {
                                suspended = true;
                                ReleaseMousePause();
                                desktop.ReleaseAll();
                                BroadcastRoster();
                                foreach (var peer in peers.Values.Where(p => p.Active))
                                    peer.Message(new SessionMessage("suspended", "Attendo lo sblocco locale del cliente."));
                            }
                        }
                        else if (suspended) becameReady = true;
                    }
                }
                // When the desktop returns, the customer must agree again. A refusal or timeout
                // ends the whole session.
                if (becameReady && !await Ask("i tecnici collegati", true, life.Token))
                {
                    life.Cancel();
                    break;
                }
                if (becameReady)
                {
                    lock (gate)
                    {
                        suspended = false;
                        BroadcastRoster();
                        Interlocked.Exchange(ref refresh, 1);
                        foreach (var peer in peers.Values.Where(p => p.Active))
                            peer.Message(new SessionMessage("resumed", null));
                    }
                }
                IDesktopSession? current;
                Peer[] targets;
                bool incremental, needsImage;
                int width, encodingQuality;
                lock (gate)
                {
                    // Settings and targets are copied under gate, so the capture itself runs
                    // without holding it.
                    current = suspended ? null : desktop;
                    targets = [.. peers.Values.Where(p => p.Active && !p.Stop.IsCancellationRequested)];
                    // Tiles are used only when every target supports them and the desktop can
                    // produce them.
                    incremental = targets.Length > 0 && targets.All(p => p.Incremental)
                        && current is IIncrementalDesktop;
                    // The pending full-image request is consumed here. A peer still needing a
                    // baseline also forces one.
                    needsImage = Interlocked.Exchange(ref refresh, 0) == 1
                        || targets.Any(p => p.NeedsRefresh);
                    width = maxWidth;
                    encodingQuality = quality;
                }
                if (current is not null && targets.Length > 0)
                {
                    byte[]? image;
                    lock (captureGate)
                    {
                        // The session may have ended while this loop waited for the lock. Breaking
                        // here avoids capturing from a desktop being disposed.
                        if (life.IsCancellationRequested) break;
                        image = incremental
                            ? ((IIncrementalDesktop)current).CaptureUpdate(width, encodingQuality, needsImage)
                            : current.Capture(Math.Min(width, 1920), Math.Min(encodingQuality, 85));
                    }
                    lock (gate)
                    {
                        // The image is used only if, since the snapshot, there was no suspension,
                        // desktop swap or new full-image request. Otherwise another full image is
                        // requested.
                        if (image is not null && !suspended && ReferenceEquals(current, desktop)
                            && current.IsAvailable && Volatile.Read(ref refresh) == 0)
                        {
                            // An incremental image counts as a full frame when the little-endian
                            // 32-bit value at bytes 8–11 is 1. A plain frame always counts as
                            // full.
                            var fullFrame = !incremental || BinaryPrimitives.ReadInt32LittleEndian(image.AsSpan(8, 4)) == 1;
                            var update = new Packet(incremental ? PacketKind.ScreenUpdate : PacketKind.Frame, image);
                            foreach (var peer in targets)
                            {
                                // A peer waiting for a baseline skips deltas until a full frame
                                // reaches it.
                                if (!peer.NeedsRefresh || fullFrame)
                                {
                                    // A backlog of two or more packets skips the frame instead of
                                    // blocking, and the peer then needs a full image. For example,
                                    // a viewer with three queued packets misses this update.
                                    if (peer.Outgoing.Reader.Count >= 2 || !peer.Outgoing.Writer.TryWrite(update)) peer.NeedsRefresh = true;
                                    else if (fullFrame) peer.NeedsRefresh = false;
                                }
                            }
                        }
                        else if (image is not null) Interlocked.Exchange(ref refresh, 1);
                    }
                }
                // The loop subtracts the time already spent, with a floor of 5 ms. For example, 10
                // ms of work gives a 23 ms delay, and 40 ms gives 5 ms.
                await Task.Delay(
                    (int)Math.Max(5, (suspended ? 500 : 33) - (Environment.TickCount64 - start)),
                    life.Token);
                }
                catch (OperationCanceledException) { }
                catch (Exception)
                {
                    ui.Status("Il desktop non è disponibile. L'assistenza è stata interrotta.");
                    rootEnded = true;
                    life.Cancel();
                }
            }
        }

        private async Task<bool> AskParticipant(Peer peer)
        {
            // One 60-second limit, also ended by the peer stopping or the caller cancelling. When
            // it fires, the pending join decision is cancelled.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(
                peer.Stop.Token, external);
            deadline.CancelAfter(TimeSpan.FromSeconds(60));
            var decisionTimeout = deadline.Token.Register(() => peer.JoinDecision.TrySetCanceled(deadline.Token));
            bool accepted;
            Task acceptance;
            try
            {
                // Waiting more than 65 seconds for the dialog slot is treated as a timeout.
                if (!await prompts.WaitAsync(TimeSpan.FromSeconds(65), deadline.Token))
                    throw new TimeoutException("Richiesta tecnica ancora non sincronizzata.");
                try
                {
                    // A non-null agreement means the local user is asked directly, which happens
                    // when control is held by someone other than the root.
                    var agreement = rootId is not null && ownerId is not null
                        && ownerId != rootId ? Task.CompletedTask : null;
                    await notices.WaitAsync(deadline.Token);
                    try
                    {
                        // The final flag is true exactly when no local consent will be asked and
                        // the decision is left to the hub and the root.
                        await Wire.SendJson(control!, new HostNotice(
                            "join-ready", peer.Ticket.PairId, "", null, agreement is null), deadline.Token);
                    }
                    finally
                    {
                        notices.Release();
                    }
                    if (agreement is not null)
                    {
                        // The local answer goes to the hub, and the hub's echoed join-response
                        // then completes JoinDecision in Run.
                        accepted = await ui.Consent(peer.Ticket.TechnicianName, false, deadline.Token);
                        if (deadline.IsCancellationRequested) throw new OperationCanceledException(deadline.Token);
                        await notices.WaitAsync(deadline.Token);
                        try
                        {
                            await Wire.SendJson(control!, new HostNotice(
                                "join-response", peer.Ticket.PairId, accepted ? "accept" : "reject",
                                Secrets.Token()), deadline.Token);
                        }
                        finally
                        {
                            notices.Release();
                        }
                    }
                    // The join is admitted only with an acceptance whose approver equals the
                    // current root id, given before the deadline.
                    var approval = await peer.JoinDecision.Task.WaitAsync(deadline.Token);
                    decisionTimeout.Dispose();
                    if (!approval.Accepted || approval.Approver != (rootId ?? "") || deadline.IsCancellationRequested)
                        throw new IOException("Sessione tecnica non autorizzata.");
                    accepted = true;
                    acceptance = agreement ?? Task.CompletedTask;
                }
                finally
                {
                    prompts.Release();
                }
            }
            catch (OperationCanceledException) when (!external.IsCancellationRequested)
            {
                throw new TimeoutException("Sessione tecnica ancora non autorizzata.");
            }
            finally
            {
                await decisionTimeout.DisposeAsync();
            }
            await acceptance;
            return accepted;
        }

        public void Dispose()
        {
            // Cancels before taking the locks, so the capture loop and the peers wind down instead
            // of starting new work.
            life.Cancel();
            control?.Abort();
            control?.Dispose();
            relay?.Dispose();
            lock (captureGate)
            lock (gate)
            {
                ReleaseMousePause();
                desktop?.ReleaseAll();
                desktop?.Dispose();
            }
            key.Dispose();
            life.Dispose();
        }
    }

    /// <summary>
    /// The decision for a pending join, with the root id current when it was given.
    /// </summary>
    private sealed record JoinApproval(bool Accepted, string Approver);

    /// <summary>
    /// One technician's connection. Its state is mostly read and written under the coordinator's
    /// gate.
    /// </summary>
    private sealed class Peer(RelayTicket ticket, CancellationToken ct) : IDisposable
    {
        public RelayTicket Ticket { get; } = ticket;
        /// <summary>
        /// Linked to the coordinator's life token, so ending the session stops every peer.
        /// </summary>
        public CancellationTokenSource Stop { get; } = CancellationTokenSource.CreateLinkedTokenSource(ct);
        /// <summary>
        /// Continuations run asynchronously, so completing the decision under gate does not resume
        /// AskParticipant while the lock is held.
        /// </summary>
        public TaskCompletionSource<JoinApproval> JoinDecision { get; }
            = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// At most 32 packets, and Write is its only reader. Send fails rather than waiting when
        /// the queue is full.
        /// </summary>
        public Channel<Packet> Outgoing { get; } = System.Threading.Channels.Channel.CreateBounded<Packet>(
            new BoundedChannelOptions(32) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
        /// <summary>
        /// Assigned by Serve once the handshake succeeds.
        /// </summary>
        public SecureChannel Channel = null!;
        public FileClipboardPeer? Files;
        public Task Reader = Task.CompletedTask;
        public Task Writer = Task.CompletedTask;
        public bool Active;
        public bool Incremental;
        public bool NeedsRefresh = true;  // First encoded frame establishes this participant's baseline.
        public bool JoinPromptClosed;
        public bool RebootBusy;
        public string? Grant;
        public string? Approver;
        public string EndReason = "disconnected";

        public void Send(PacketKind kind, byte[] data)
        {
            // A full queue ends the peer as congested. The capture loop checks the backlog first,
            // so video alone does not trigger this.
            if (!Outgoing.Writer.TryWrite(new Packet(kind, data)))
            {
                EndReason = "network-congested";
                Stop.Cancel();
                throw new IOException("Collegamento congestionato.");
            }
        }

        public void Message(SessionMessage message)
        {
            // Best-effort: a missing optional notice must not kill video/input.
            try { Send(PacketKind.Message, Wire.Serialize(message)); }
            catch (IOException) { }
        }

        /// <summary>
        /// Stop is cancelled first so the reader, the writer and the file transfer see the end
        /// before their resources are disposed.
        /// </summary>
        public void Dispose()
        {
            Stop.Cancel();
            Outgoing.Writer.TryComplete();
            Channel?.Dispose();
            Files?.Dispose();
            Stop.Dispose();
        }
    }
}
