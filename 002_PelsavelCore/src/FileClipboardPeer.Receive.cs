using System.Text.Json;

namespace Pelsavel.Core;

// The receiving half: what the other end's Clipboard and FileChunk packets do here.
public sealed partial class FileClipboardPeer
{
    /// <summary>
    /// Asks the other end to send its current clipboard again (files or text).
    /// </summary>
    public Task Paste(CancellationToken token) => SendMessage(new("paste"), token);

    /// <summary>
    /// Handles one Clipboard or FileChunk packet from the other end. The session calls it under
    /// its own lock, so nothing here waits: answers go through the send queue, and a failure
    /// drops the transfer it belongs to instead of reaching the caller.
    /// </summary>
    public void Handle(Packet packet)
    {
        lock (gate)
        {
            if (disposed) return;
            // The transfer the packet belongs to, once known. A failure drops it and tells the
            // other end with `cancel`.
            Guid transfer = Guid.Empty;
            try
            {
                if (packet.Kind == PacketKind.FileChunk)
                {
                    if (!Allowed || incoming is null) return;
                    transfer = incomingId;
                    var (id, index, offset) = FileTransfer.ChunkHeader(packet.Data);
                    // Blocks of a transfer already dropped or replaced may still be on the way.
                    if (id != incomingId) return;
                    incoming.Write(index, offset, packet.Data.AsSpan(28));
                    // A progress line every 512 KiB, and one at the last byte.
                    if (incoming.BytesReceived - incomingProgress >= 512 * 1024 || incoming.BytesReceived == incoming.TotalBytes)
                    {
                        incomingProgress = incoming.BytesReceived;
                        status(Progress("Ricezione", incoming.BytesReceived, incoming.TotalBytes, index + 1));
                    }
                    return;
                }
                if (packet.Kind != PacketKind.Clipboard) return;
                var message = packet.As<FileClipboardMessage>();
                if (message.Type == "enable")
                {
                    // Each end sends enable once, when it is built: a repeat means the other end
                    // was rebuilt and has forgotten the transfers running with it.
                    CancelLocked(notify: false);
                    // Text is synced only when both ends said "text".
                    textEnabled = message.Text == "text" && clipboard is ITextClipboard;
                    ChangeEnabled(true);
                    return;
                }
                if (!Allowed) return;
                switch (message.Type)
                {
                    case "local-change":
                        // The other end copied something else: what we sent is no longer there.
                        if (outgoing is not null) outgoing.RemoteValid = false;
                        if (outgoingText is not null) outgoingText.RemoteValid = false;
                        break;
                    case "offer":
                    {
                        var id = IdOf(message);
                        transfer = id;
                        DropIncoming();
                        // The constructor checks the list (FileTransfer.Validate) before any file
                        // is created.
                        incoming = new ReceivedFiles(cacheRoot, message.Files!);
                        incomingId = id;
                        incomingProgress = 0;
                        Message(new("accept", id.ToString("N")));
                        status(Progress("Ricezione", 0, incoming.TotalBytes, 1));
                        break;
                    }
                    case "accept":
                        if (outgoing is { } accepted && accepted.Id == IdOf(message)) accepted.Accepted.TrySetResult();
                        break;
                    case "file-done":
                    {
                        var id = IdOf(message);
                        if (incoming is null || id != incomingId) break;
                        transfer = id;
                        incoming.FinishFile(message.Index, message.Hash!);
                        if (message.Index < incoming.Count - 1) break;
                        incoming.Commit();
                        var paths = incoming.Complete();
                        if (!clipboard.TrySetFiles(paths)) throw new InvalidOperationException("Appunti occupati. Riprovare la copia.");
                        // Our own write must not be picked up by Poll as a local change.
                        observed = clipboard.Sequence;
                        // Committed: Dispose keeps the folder.
                        incoming.Dispose();
                        incoming = null;
                        Message(new("done", id.ToString("N")));
                        status("File negli Appunti locali. Premi Ctrl+V dove vuoi incollarli.");
                        break;
                    }
                    case "done":
                        if (outgoing is { } finished && finished.Id == IdOf(message))
                        {
                            finished.RemoteValid = true;
                            finished.Completed.TrySetResult();
                        }
                        break;
                    case "text":
                    {
                        var id = IdOf(message);
                        transfer = id;
                        ReceiveText(message, id);
                        break;
                    }
                    case "text-done":
                        if (outgoingText is { } sentText && sentText.Id == IdOf(message))
                        {
                            sentText.RemoteValid = true;
                            sentText.Completion.TrySetResult();
                        }
                        break;
                    case "cancel":
                    {
                        var id = IdOf(message);
                        if (incoming is not null && incomingId == id)
                        {
                            DropIncoming();
                            status("Copia file annullata.");
                        }
                        // SendFiles reports the end of an outgoing transfer itself.
                        if (outgoing is { } cancelled && cancelled.Id == id)
                        {
                            StopOutgoing(cancelled);
                            outgoing = null;
                        }
                        if (outgoingText is { } refused && refused.Id == id)
                        {
                            CancelText(notify: false);
                            status("Testo non sincronizzato. Ripeti Copia e Incolla.");
                        }
                        break;
                    }
                    case "paste":
                    {
                        // The other end asks for our clipboard again, even if it was sent before.
                        var snapshot = clipboard.ReadFiles() ?? throw new InvalidOperationException("Appunti occupati. Riprovare.");
                        if (snapshot.Paths.Length > 0) _ = BeginSend(snapshot, true);
                        else if (snapshot.Text is not null) _ = BeginText(snapshot, true);
                        else status("Negli Appunti non ci sono file o testo da incollare.");
                        break;
                    }
                }
            }
            // A message that is not JSON is dropped.
            catch (JsonException) { }
            catch (Exception ex) when (ex is InvalidDataException or IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                if (transfer != Guid.Empty)
                {
                    if (incoming is not null && incomingId == transfer) DropIncoming();
                    TryMessage(new("cancel", transfer.ToString("N")));
                }
                status(Friendly(ex));
            }
        }
    }

    /// <summary>
    /// Stops both transfers under the lock; with notify, the other end is told with `cancel`.
    /// </summary>
    private void CancelLocked(bool notify)
    {
        if (outgoing is { } tx)
        {
            StopOutgoing(tx);
            outgoing = null;
            if (notify) TryMessage(new("cancel", tx.Id.ToString("N")));
        }
        if (incoming is not null)
        {
            if (notify) TryMessage(new("cancel", incomingId.ToString("N")));
            DropIncoming();
        }
        CancelText(notify);
    }

    /// <summary>
    /// SendFiles waits for accept and done without the transfer's token, so both waits are ended
    /// here too.
    /// </summary>
    private static void StopOutgoing(Outgoing tx)
    {
        tx.RequestCancel();
        tx.Accepted.TrySetCanceled();
        tx.Completed.TrySetCanceled();
    }

    /// <summary>
    /// Deletes what was received of an unfinished transfer. A failure to delete is left to
    /// ReceivedFiles.CleanupOld.
    /// </summary>
    private void DropIncoming()
    {
        var files = incoming;
        incoming = null;
        incomingProgress = 0;
        try { files?.Discard(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static Guid IdOf(FileClipboardMessage message) => FileTransfer.Id(message.Id ?? "");
}
