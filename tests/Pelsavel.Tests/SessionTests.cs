/*
 * End-to-end tests run the real customer coordinator in-process against a separately launched hub,
 * with technicians reaching it either by the shown ID and password or by taking the customer's
 * request from the hub queue. Each test builds its own Hub, Customer and Technician objects and
 * disposes them at the end, so no state carries over between tests. Most steps are ordered by
 * polling with Wait.Until on the queues that the fake window, fake desktop and technician fill,
 * instead of by fixed delays. Connected and Queued wrap the two ways a technician arrives.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Pelsavel.Core;

namespace Pelsavel.Tests;

/// <summary>The customer's session through QueuedAttendedSession, the hub stand-in and a technician.</summary>
public class SessionTests
{
    /// <summary>
    /// Asks by the customer's current ID, opens the channel with the matching password and returns
    /// only once the hello message has arrived. Callers therefore start with a working channel, and
    /// the default name is accepted because the fake window's default Answer approves everyone.
    /// </summary>
    static async Task<Technician> Connected(Hub hub, Customer customer, string name = "Mario")
    {
        var technician = await Technician.Ask(hub, name, sessionId: customer.Ui.Codes.Id);
        await technician.Open(customer.Ui.Codes.Password);
        technician.WaitMessage("hello");
        return technician;
    }

    /// <summary>
    /// With one customer per test, the first queued request is that customer's. The technician
    /// comes back with a ticket but no channel, so a test can start Open and then approve or reject
    /// a join before awaiting it.
    /// </summary>
    static async Task<Technician> Queued(Hub hub, string name, bool managedReboot = false)
    {
        var request = hub.Queue().Requests.First();
        var technician = await Technician.Ask(hub, name, requestId: request.RequestId, managedReboot: managedReboot);
        return technician;
    }

    [Fact]
    public void RegistersShowsTheCodesAndRegistersAgainWhenTheHubComesBack()
    {
        using var hub = new Hub();
        using var customer = new Customer(hub);
        var (id, password) = customer.Ui.Codes;
        // The ID must be exactly nine digits and the password exactly eight.
        Assert.Matches("^[0-9]{9}$", id);
        Assert.Matches("^[0-9]{8}$", password);
        Assert.True(customer.Ui.Registrations.Last().Expires > DateTimeOffset.UtcNow);
        Assert.Contains(hub.Queue().Requests, r => r.SessionId == id && r.State == "waiting");
        // Killing the hub must make the coordinator report the reconnecting status; after the
        // restart it registers a second time with a different ID, which may take up to 30 seconds.
        hub.Stop();
        Wait.Until(() => customer.Ui.Statuses.Contains("Riconnessione in corso..."));
        hub.Restart();
        Wait.Until(() => customer.Ui.Registrations.Count == 2, TimeSpan.FromSeconds(30));
        Assert.NotEqual(id, customer.Ui.Codes.Id);
        // Disposing cancels the token given to Run, and the Running task must end as canceled
        // rather than completing normally.
        customer.Dispose();
        Assert.True(customer.Running.IsCanceled);
    }

    [Fact]
    public async Task TechnicianWithTheCodesIsAskedAndSeesTheScreenAfterRefusalAndWrongPassword()
    {
        using var hub = new Hub();
        // Answer refuses only the name Rifiutato, so that attempt gets the rejected failure code
        // instead of a ticket.
        using var customer = new Customer(hub, ui => ui.Answer = name => name != "Rifiutato");
        var (id, password) = customer.Ui.Codes;
        using (var refused = await Technician.Ask(hub, "Rifiutato", sessionId: id))
            Assert.Equal("rejected", refused.Failure);
        using (var wrong = await Technician.Ask(hub, "Mario", sessionId: id))
            await Assert.ThrowsAnyAsync<Exception>(() => wrong.Open(password == "00000000" ? "11111111" : "00000000"));
        using var technician = await Connected(hub, customer);
        Assert.Equal(id, customer.Ui.Codes.Id);
        var hello = technician.WaitMessage("hello");
        Assert.Equal(800, hello.Monitors![0].Width);
        Assert.Contains("screen-tiles-v1", hello.Capabilities!);
        Wait.Until(() => technician.Packets.Any(p => p.Kind == PacketKind.Frame));
        Wait.Until(() => customer.Ui.Connections.Contains("Mario"));
        Assert.Contains(customer.Ui.Roster, p => p.DisplayName == "Mario" && p.ControlsInput);
        // After the settings message enables screen-tiles-v1, the technician must receive
        // ScreenUpdate packets with byte 8 of the payload equal to 1 and also ones with it equal
        // to 0.
        technician.Message(new SessionMessage("settings", Capabilities: ["screen-tiles-v1"], Quality: 10, MaxWidth: 9000));
        Wait.Until(() => technician.Packets.Any(p => p.Kind == PacketKind.ScreenUpdate && p.Data[8] == 1));
        Wait.Until(() => technician.Packets.Any(p => p.Kind == PacketKind.ScreenUpdate && p.Data[8] == 0));
    }

    [Fact]
    public async Task TheControllersInputReachesTheDesktopAndStopEndsTheRound()
    {
        using var hub = new Hub();
        using var customer = new Customer(hub);
        using var technician = await Connected(hub, customer);
        // The first input is a move to (0.25, 0.75); the check on Y shows values arrive unchanged
        // and that this input is recorded first.
        technician.Input(new RemoteInput("move", 0.25, 0.75));
        technician.Input(new RemoteInput("key", Code: 65, Down: true));
        Wait.Until(() => customer.Desktop.Inputs.Count == 2);
        Assert.Equal(0.75, customer.Desktop.Inputs.First().Y);
        // Stop closes the technician's channel, after which the coordinator registers again, has
        // called ReleaseAll on the desktop at least once, and reports an empty roster.
        technician.Message(new SessionMessage("stop"));
        Wait.Until(() => technician.Closed);
        Wait.Until(() => customer.Ui.Registrations.Count == 2);
        Assert.True(customer.Desktop.Released > 0);
        Assert.Empty(customer.Ui.Roster);
    }

    [Fact]
    public async Task QueueTechniciansJoinTransferControlAndAreRemoved()
    {
        using var hub = new Hub();
        using var customer = new Customer(hub);
        using var root = await Queued(hub, "Anna");
        // The first queued technician's ticket carries a Queue, so Open uses the key agreement and
        // needs no password.
        Assert.NotNull(root.Ticket!.Queue);
        await root.Open();
        root.WaitMessage("hello");
        root.Input(new RemoteInput("move", 0.1, 0.1));
        Wait.Until(() => customer.Desktop.Inputs.Count == 1);

        // The second queued technician gets a join ticket; its Open stays pending until the root
        // technician decides, so it is started here and only awaited after the reject.
        using var refused = await Queued(hub, "Carlo");
        Assert.True(refused.Ticket!.IsJoin);
        var refusing = refused.Open();
        // The join-ready notice arrives on the root's hub socket and names the pending pair ID.
        Wait.Until(() => root.Notices.Any(n => n.Contains("join-ready") && n.Contains(refused.Ticket.PairId)));
        root.Message(new SessionMessage("join-decision", "reject", TargetPairId: refused.Ticket.PairId));
        await Assert.ThrowsAnyAsync<Exception>(() => refusing);

        using var joined = await Queued(hub, "Bruno");
        var opening = joined.Open();
        Wait.Until(() => root.Notices.Any(n => n.Contains("join-ready") && n.Contains(joined.Ticket!.PairId)));
        root.Message(new SessionMessage("join-decision", "accept", TargetPairId: joined.Ticket!.PairId));
        await opening;
        joined.WaitMessage("hello");
        Wait.Until(() => customer.Ui.Roster.Length == 2);

        // Control moves to the joined technician, and both must see that in a participants message
        // before any further input is sent.
        root.Message(new SessionMessage("control-transfer", TargetPairId: joined.Ticket.PairId));
        joined.WaitMessage("participants", m => m.Participants!.Any(p => p.PairId == joined.Ticket.PairId && p.ControlsInput));
        root.WaitMessage("participants", m => m.Participants!.Any(p => p.PairId == joined.Ticket.PairId && p.ControlsInput));
        root.Input(new RemoteInput("move", 0.3, 0.3));
        // Only the controller's input reaches the desktop: of the root's 0.3 and the joined
        // technician's 0.2, only 0.2 follows the earlier 0.1.
        joined.Input(new RemoteInput("move", 0.2, 0.2));
        Wait.Until(() => customer.Desktop.Inputs.Count == 2);
        // The pause gives a wrongly forwarded input time to arrive, so the exact X list would
        // catch it.
        Thread.Sleep(300);
        Assert.Equal([0.1, 0.2], customer.Desktop.Inputs.Select(i => i.X));

        // Removing the joined technician closes its channel and leaves one participant, who holds
        // control again.
        root.Message(new SessionMessage("participant-remove", TargetPairId: joined.Ticket.PairId));
        Wait.Until(() => joined.Closed);
        Wait.Until(() => customer.Ui.Roster.Length == 1 && customer.Ui.Roster[0].ControlsInput);
        root.WaitMessage("participants", m => m.Participants!.Length == 1);
    }

    [Fact]
    public async Task FilesAndTextCrossTheClipboardBothWays()
    {
        var folder = Directory.CreateTempSubdirectory("pelsavel-files").FullName;
        using var hub = new Hub();
        var customerClipboard = new FakeClipboard();
        using var customer = new Customer(hub, ui => ui.Files = customerClipboard);
        using var technician = await Technician.Ask(hub, "Mario", sessionId: customer.Ui.Codes.Id);
        var technicianClipboard = new FakeClipboard();
        // The technician's file peer sends through Send, which first waits for Channel to be set
        // because the peer may try to send before Open assigns it. Received files are written
        // under a cache folder inside the temp folder.
        technician.Files = new FileClipboardPeer(technicianClipboard, (kind, data) => { Wait.Until(() => technician.Channel is not null); technician.Send(kind, data); }, () => true, _ => { }, CancellationToken.None, Path.Combine(folder, "cache"));
        await technician.Open(customer.Ui.Codes.Password);

        var paths = Enumerable.Range(0, 3).Select(i => Path.Combine(folder, $"file{i}.bin")).ToArray();
        // Three random files of 1,500,000, 3,000,000 and 4,500,000 bytes; comparing SHA-256 hashes
        // in order checks every byte and the file order.
        for (int i = 0; i < paths.Length; i++) File.WriteAllBytes(paths[i], RandomNumberGenerator.GetBytes(1_500_000 * (i + 1)));
        Thread.Sleep(500);
        customerClipboard.Copy(paths);
        Wait.Until(() => !technicianClipboard.Pasted.IsEmpty);
        var received = technicianClipboard.Pasted.Single();
        Assert.Equal(paths.Select(p => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(p)))), received.Select(p => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(p)))));

        // A copy with no files and only text sends the text from technician to customer.
        technicianClipboard.Copy([], "testo dal tecnico");
        Wait.Until(() => customerClipboard.PastedText.Contains("testo dal tecnico"));

        // 101 paths are one over the limit, so the customer reports the 1-to-100 clipboard status
        // instead of sending them.
        var many = Enumerable.Range(0, 101).Select(i => Path.Combine(folder, $"m{i}.txt")).ToArray();
        foreach (var path in many) File.WriteAllText(path, "x");
        customerClipboard.Copy(many);
        Wait.Until(() => customer.Ui.Statuses.Contains("Selezionare da 1 a 100 file."));
        technician.Files.Dispose();
    }

    /// <summary>
    /// TryPause always succeeds and ignores the duration; IsPaused lets the test see whether the
    /// coordinator paused or resumed.
    /// </summary>
    sealed class FakePause : ILocalMousePause
    {
        public bool IsPaused { get; private set; }
        public bool TryPause(TimeSpan duration) => IsPaused = true;
        public void Resume() => IsPaused = false;
        public void Dispose() { }
    }

    [Fact]
    public async Task TheLocalMousePausesOnlyWithConsentAndIsReleased()
    {
        using var hub = new Hub();
        var pause = new FakePause();
        bool allow = false;
        using var customer = new Customer(hub, ui => ui.Pause = pause);
        using var technician = await Queued(hub, "Anna");
        await technician.Open();
        Assert.Contains("local-mouse-pause-v1", technician.WaitMessage("hello").Capabilities!);
        // Answer is replaced after the channel opens so that it decides only the mouse-pause
        // consent: the first request sees allow false and is denied, the second sees true and is
        // paused.
        customer.Ui.Answer = name => allow;
        technician.Message(new SessionMessage("local-mouse-pause", "request"));
        technician.WaitMessage("local-mouse-state", m => m.Text == "denied");
        allow = true;
        technician.Message(new SessionMessage("local-mouse-pause", "request"));
        technician.WaitMessage("local-mouse-state", m => m.Text == "paused");
        Assert.True(pause.IsPaused);
        // The customer's window must have been told the pending state while the request was being
        // decided.
        Assert.Contains("pending", customer.Ui.MouseStates);
        technician.Message(new SessionMessage("local-mouse-pause", "release"));
        technician.WaitMessage("local-mouse-state", m => m.Text == "released");
        Assert.False(pause.IsPaused);
    }

    [Fact]
    public async Task AManagedRebootTellsTheHubAndRestartsWindows()
    {
        using var hub = new Hub();
        int restarts = 0;
        // Restart only counts calls. The managedReboot ticket makes the coordinator ask the
        // managed consent on Open.
        using var customer = new Customer(hub, ui => ui.Restart = () => { Interlocked.Increment(ref restarts); return Task.CompletedTask; });
        using var technician = await Queued(hub, "Anna", managedReboot: true);
        await technician.Open();
        Assert.Contains(customer.Ui.Consents, c => c.Managed);
        Assert.Contains("managed-reboot-v1", technician.WaitMessage("hello").Capabilities!);
        // The prepare step answers reboot-unavailable here, yet reboot-execute still starts
        // exactly one restart, and the hub log must hold a depart line naming this technician's
        // pair ID.
        technician.Message(new SessionMessage("reboot-prepare"));
        technician.WaitMessage("reboot-unavailable");
        technician.Message(new SessionMessage("reboot-execute"));
        technician.WaitMessage("reboot-started");
        Assert.Equal(1, restarts);
        Assert.Contains(hub.Log, line => line.Contains("depart") && line.Contains(technician.Ticket!.PairId));
    }

    [Fact]
    public async Task AnUnavailableDesktopSuspendsAndResumesOnlyWithConsent()
    {
        using var hub = new Hub();
        using var customer = new Customer(hub);
        using var technician = await Connected(hub, customer);
        // An unavailable desktop suspends the session with the quoted text and takes control from
        // every participant; when it comes back the customer is asked a resume consent.
        customer.Desktop.Available = false;
        Assert.Equal("Attendo lo sblocco locale del cliente.", technician.WaitMessage("suspended").Text);
        Wait.Until(() => customer.Ui.Roster.All(p => !p.ControlsInput));
        customer.Desktop.Available = true;
        technician.WaitMessage("resumed");
        Assert.Contains(customer.Ui.Consents, c => c.Resume);
        // With consent now refused, a second suspension ends the session: the technician's channel
        // closes and Run completes. The sleep gives the coordinator time to see the unavailable
        // state before it flips back.
        customer.Ui.Answer = _ => false;
        customer.Desktop.Available = false;
        Thread.Sleep(700);
        customer.Desktop.Available = true;
        Wait.Until(() => technician.Closed);
        Wait.Until(() => customer.Running.IsCompleted);
    }

    [Fact]
    public async Task UpdatesDownloadOnlyANewerSignedCopyAndLaunchItOnlyWhenIntact()
    {
        using var hub = new Hub();
        // Placing a 1.0.1 folder under the hub's updates directory publishes a newer client. Its
        // executable is a shell script that touches a marker file, so a launch can be observed.
        var version = Path.Combine(hub.Data, "updates", "cliente-win", "1.0.1");
        Directory.CreateDirectory(version);
        var marker = Path.Combine(hub.Data, "launched");
        File.WriteAllText(Path.Combine(version, "PelsavelAssistenza.exe"), $"#!/bin/sh\ntouch '{marker}'\n");
        var root = Directory.CreateTempSubdirectory("pelsavel-updates").FullName;
        var path = Path.Combine(root, "1.0.1", "PelsavelAssistenza.exe");

        // From 1.0.1 nothing is downloaded; from 1.0.0 the copy and latest.json are written. The
        // repeat download leaves the write time unchanged, showing an existing copy is not fetched
        // again.
        await AppUpdates.Download(hub.Endpoint, root, "cliente-win", new Version(1, 0, 1));
        Assert.False(File.Exists(path));
        await AppUpdates.Download(hub.Endpoint, root, "cliente-win", new Version(1, 0, 0));
        Assert.True(File.Exists(path) && File.Exists(Path.Combine(root, "latest.json")));
        var written = File.GetLastWriteTimeUtc(path);
        await AppUpdates.Download(hub.Endpoint, root, "cliente-win", new Version(1, 0, 0));
        Assert.Equal(written, File.GetLastWriteTimeUtc(path));
        // The script needs the owner execute bit to be launched.
        File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);

        // Launch is refused when the running version is not older, and refused again when the file
        // has one extra byte.
        Assert.False(AppUpdates.TryLaunch(root, "cliente-win", new Version(1, 0, 1)));
        File.AppendAllText(path, "\n");
        Assert.False(AppUpdates.TryLaunch(root, "cliente-win", new Version(1, 0, 0)));
        // Removes the appended byte, then points latest.json at 1.0.2 so it no longer matches the
        // folder. Launching must throw, and it succeeds only after the manifest is restored.
        File.WriteAllBytes(path, File.ReadAllBytes(path)[..^1]);
        var manifest = File.ReadAllText(Path.Combine(root, "latest.json"));
        File.WriteAllText(Path.Combine(root, "latest.json"), manifest.Replace("1.0.1", "1.0.2"));
        Assert.ThrowsAny<Exception>(() => AppUpdates.TryLaunch(root, "cliente-win", new Version(1, 0, 0)));
        File.WriteAllText(Path.Combine(root, "latest.json"), manifest);
        Assert.True(AppUpdates.TryLaunch(root, "cliente-win", new Version(1, 0, 0)));
        Wait.Until(() => File.Exists(marker));
    }

    [Fact]
    public async Task TheDirectPathCarriesTheStreamAndFallsBackToTheRelayLosingNothing()
    {
        // The direct path may only run where loopback is the one network (unshare -n, as .ci/run).
        if (NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)) return;
        using var hub = new Hub();
        using var customer = new Customer(hub);
        using var technician = await Connected(hub, customer);
        Assert.Contains("direct-udp-v1", technician.WaitMessage("hello").Capabilities!);
        var routes = new System.Collections.Concurrent.ConcurrentQueue<string?>();
        // Loopback is allowed for the direct path and route texts go into routes. OfferDirect is
        // not awaited; the route text must appear on both sides, and more than five new frames
        // must follow over the direct path.
        technician.Channel!.ConfigureDirect(hub.Endpoint, false, routes.Enqueue, allowLoopbackForTests: true);
        _ = technician.Channel.OfferDirect();
        Wait.Until(() => routes.Contains("Diretto cifrato · traffico tra cliente e tecnico"));
        Wait.Until(() => customer.Ui.Statuses.Contains("Diretto cifrato · traffico tra cliente e tecnico"));
        var frames = technician.Packets.Count(p => p.Kind == PacketKind.Frame);
        Wait.Until(() => technician.Packets.Count(p => p.Kind == PacketKind.Frame) > frames + 5);

        // Each move carries X = i/1000, so the 300 inputs sent before, during and after the
        // fallback can be checked for loss, duplication and order.
        for (int i = 0; i < 100; i++) technician.Input(new RemoteInput("move", i / 1000.0));
        // Reflection reaches the private directPath field and its layer so inbound datagrams can
        // be dropped, forcing the fallback to the relay mid-stream.
        var path = typeof(SecureChannel).GetField("directPath", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(technician.Channel)!;
        var layer = (DirectPacketLayer)path.GetType().GetField("layer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(path)!;
        layer.DropInboundForTests = true;
        for (int i = 100; i < 200; i++) technician.Input(new RemoteInput("move", i / 1000.0));
        Wait.Until(() => routes.Contains("Relay cifrato · collegamento diretto non disponibile"), TimeSpan.FromSeconds(30));
        for (int i = 200; i < 300; i++) technician.Input(new RemoteInput("move", i / 1000.0));
        Wait.Until(() => customer.Desktop.Inputs.Count == 300, TimeSpan.FromSeconds(30));
        Assert.Equal(Enumerable.Range(0, 300).Select(i => i / 1000.0), customer.Desktop.Inputs.Select(i => i.X));
        // Frames must keep flowing after the fallback as well.
        frames = technician.Packets.Count(p => p.Kind == PacketKind.Frame);
        Wait.Until(() => technician.Packets.Count(p => p.Kind == PacketKind.Frame) > frames + 5);
    }
}
