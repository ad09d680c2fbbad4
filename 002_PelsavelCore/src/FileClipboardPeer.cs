/*
 * Keeps the local clipboard's files and text in step with a remote peer over a packet link. A
 * background poller checks the clipboard sequence number every 250 ms. When the number changes and
 * the content was not placed by the remote side, it announces a local change and starts either a
 * file offer or a text message. File transfers run on their own task: offer, wait for acceptance,
 * stream each file as chunks with a per-file SHA-256, then wait for the remote confirmation.
 * Control messages pass through a bounded queue drained by a single writer task, while chunks and
 * file-done go out directly. Shared state is guarded by gate, and the Allowed check is repeated
 * before each step.
 */
using System.Security.Cryptography;
using System.Threading.Channels;

namespace Pelsavel.Core;

// Handshake:
// A copia: local-change -> se ci sono file: offer
// B incolla: request -> A accepted -> A manda file in modalita' raw
// B verifica: se tutto ok -> done
public sealed record ClipboardFile(string Name, long Length);
/// <summary>
/// Type selects the meaning, such as offer, file-done, cancel, text or text-done. Id carries a
/// transfer Guid in "N" format, Index a file position and Hash a lowercase hex SHA-256. For
/// "enable", Text only flags text support.
/// </summary>
public sealed record FileClipboardMessage(
    string Type,
    string? Id = null,
    ClipboardFile[]? Files = null,
    int Index = 0,
    string? Hash = null,
    string? Text = null);

public sealed partial class FileClipboardPeer : IDisposable
{
    private readonly IFileClipboard clipboard;
    private readonly Action<PacketKind, byte[]> send;
    private readonly Func<bool> available;
    private readonly Action<string> status;
    private readonly string cacheRoot;
    private readonly CancellationTokenSource lifetime;
    private readonly Task poller;
    private readonly Task writer;
    /// <summary>
    /// Cleared in SendFiles only while it still points at the same instance, so a newer transfer is
    /// not wiped by an older one finishing.
    /// </summary>
    private Outgoing? outgoing;
    private ReceivedFiles? incoming;
    private Guid incomingId;
    /// <summary>
    /// Last clipboard sequence already handled; the poller acts only when the live sequence differs
    /// from it.
    /// </summary>
    private uint observed;
    private bool enabled;
    private bool suspended;
    private bool disposed;
    private long incomingProgress;
    private bool textEnabled;
    private OutgoingText? outgoingText;
    private readonly object gate = new();
    /// <summary>
    /// Holds 64 items; Enqueue uses TryWrite, so a full queue makes it throw instead of waiting.
    /// </summary>
    private readonly Channel<SendItem> packets = Channel.CreateBounded<SendItem>(64);

    public FileClipboardPeer(
        IFileClipboard clipboard,
        Action<PacketKind, byte[]> send,
        Func<bool> available,
        Action<string> status,
        CancellationToken token,
        string? cacheRoot = null)
    {
        this.clipboard = clipboard;
        this.send = send;
        this.available = available;
        this.status = status;
        this.cacheRoot = cacheRoot ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Pelsavel", "Assistenza", "Appunti");
        // Cancelled by the caller's token, by Dispose, or by the writer when send throws; every
        // wait in this class observes it.
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        writer = Task.Run(WritePackets);
        poller = Task.Run(Poll);
        // Tells the other end that syncing may start, and whether text is understood here.
        TryMessage(new("enable", Text: clipboard is ITextClipboard ? "text" : null));
    }

    /// <summary>
    /// Calls available() on every evaluation and is read under gate.
    /// </summary>
    private bool Allowed => enabled && !suspended && !disposed && !lifetime.IsCancellationRequested && available();
    private void Message(FileClipboardMessage message) => Enqueue(PacketKind.Clipboard, Wire.Serialize(message));
    private Task Enqueue(PacketKind kind, byte[] data)
    {
        var item = new SendItem(kind, data);
        if (!packets.Writer.TryWrite(item)) throw new IOException("Canale copia file occupato.");
        // Reads the fault so an unawaited failed send does not surface as an unobserved task
        // exception.
        item.Sent.Task.ContinueWith(t => _ = t.Exception, CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return item.Sent.Task;
    }
    private Task SendMessage(FileClipboardMessage message, CancellationToken token)
        => Enqueue(PacketKind.Clipboard, Wire.Serialize(message)).WaitAsync(token);

    private async Task WritePackets()
    {
        try
        {
            // A single consumer, so queued packets are sent in the order they were enqueued.
            await foreach (var item in packets.Reader.ReadAllAsync(lifetime.Token))
            {
                try
                {
                    send(item.Kind, item.Data);
                    item.Sent.TrySetResult();
                }
                catch (Exception ex)
                {
                    item.Sent.TrySetException(ex);
                    // Rethrowing ends the loop, and the outer catch then cancels lifetime,
                    // stopping the poller and all transfers.
                    throw;
                }
            }
        }
        catch (Exception)
        {
            lifetime.Cancel();
        }
        finally
        {
            while (packets.Reader.TryRead(out var item)) item.Sent.TrySetCanceled();
        }
    }

    private void ChangeEnabled(bool value)
    {
        enabled = value;
        // Resetting observed keeps whatever is on the clipboard at switch time from being sent.
        observed = clipboard.Sequence;
        if (!value) CancelLocked(notify: false);
        status(value ? "Copia file attiva. Usa Ctrl+C e Ctrl+V; attendi il completamento del trasferimento." : "Copia file disattivata.");
    }

    public void Suspend(bool value)
    {
        lock (gate)
        {
            // Repeating the current state, or calling after Dispose, does nothing.
            if (suspended == value || disposed) return;
            suspended = value;
            observed = clipboard.Sequence;
            // Suspending cancels transfers and notifies the peer; resuming only resets observed.
            if (value) { CancelLocked(notify: true); status("Copia file sospesa con il desktop."); }
        }
    }

    // Le operazioni di presenza non devono interrompere il desktop.
    private void TryMessage(FileClipboardMessage message)
    {
        try { Message(message); }
        catch (Exception) { }
    }

    private async Task Poll()
    {
        bool cleaned = false;
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250), lifetime.Token);
                lock (gate)
                {
                    if (!Allowed) continue;
                    // Old cache folders are removed once, on the first tick where syncing is
                    // allowed.
                    if (!cleaned) { ReceivedFiles.CleanupOld(cacheRoot); cleaned = true; }
                    uint sequence = clipboard.Sequence;
                    if (sequence == observed) continue;
                    try
                    {
                        var snapshot = clipboard.ReadFiles();
                        // observed is left unchanged, so a null snapshot is retried on the next
                        // tick.
                        if (snapshot is null) continue;
                        // Takes the snapshot's own sequence, since the clipboard may have changed
                        // after the earlier read.
                        observed = snapshot.Sequence;
                        if (snapshot.ReceivedRemotely) continue;
                        Message(new("local-change"));
                        // Files take precedence; text is sent only when the clipboard holds no
                        // file paths.
                        if (snapshot.Paths.Length > 0) _= BeginSend(snapshot, false);
                        else if (textEnabled && snapshot.Text is not null) BeginText(snapshot, false);
                    }
                    catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
                    {
                        // Marking the failing sequence as observed stops the same error from
                        // repeating every 250 ms.
                        observed = sequence;
                        status(Friendly(ex));
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { status("Sincronizzazione file terminata."); }
    }

    private Task BeginSend(FileClipboardSnapshot snapshot, bool explicitPaste)
    {
        var active = outgoing;
        // Alla conferma server la preparazione locale può ancora durare: un Incolla esplicito non è un duplicato.
        if (active is not null && active.Sequence == snapshot.Sequence && (!explicitPaste ||
            (!active.Completion.Task.IsCompleted || (active.RemoteValid && active.Completion.Task.IsCompletedSuccessfully)))) return active.Completion.Task;
        if (outgoing is { } previous) StopOutgoing(previous);
        var files = snapshot.Paths.Select(path =>
        {
            var info = new FileInfo(path);
            if (!info.Exists || (info.Attributes & FileAttributes.Directory) != 0)
                throw new InvalidOperationException("Copia file: selezionare file esistenti. Per una cartella, creare prima uno ZIP.");
            return new ClipboardFile(info.Name, info.Length);
        }).ToArray();
        FileTransfer.Validate(files);
        // The paths are copied so that the transfer does not depend on the snapshot's array.
        var tx = new Outgoing(snapshot.Sequence, snapshot.Paths.ToArray(), files, lifetime.Token);
        outgoing = tx;
        // Caps the whole transfer at 15 minutes; the token is checked by reads and CheckSend.
        tx.Cancel.CancelAfter(TimeSpan.FromMinutes(15));
        _= Task.Run(() => SendFiles(tx));
        tx.Completion.Task.ContinueWith(t => _ = t.Exception, CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return tx.Completion.Task;
    }

    private void CheckSend(Outgoing tx)
    {
        tx.Cancel.Token.ThrowIfCancellationRequested();
        // Fails either on the transfer's own cancellation or when syncing is no longer allowed.
        lock (gate) if (!Allowed) throw new OperationCanceledException();
    }

    private async Task SendFiles(Outgoing tx)
    {
        // totalBytes uses the lengths measured in BeginSend, not the current file sizes.
        long totalBytes = tx.Files.Sum(f => f.Length), sent = 0;
        var buffer = new byte[512 * 1024];
        try
        {
            Message(new("offer", tx.Id.ToString("N"), tx.Files, 0));
            // A missing acceptance within 20 s throws TimeoutException, reported by the catch
            // below as an expired transfer.
            await tx.Accepted.Task.WaitAsync(TimeSpan.FromSeconds(20), lifetime.Token);
            CheckSend(tx);
            for (int index = 0; index < tx.Paths.Length; index++)
            {
                using var stream = new FileStream(tx.Paths[index],
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // Only the recorded length is sent: a shorter file ends in read == 0 and
                // InvalidDataException, and extra bytes in a longer file are ignored.
                long remaining = tx.Files[index].Length;
                while (remaining > 0)
                {
                    int read = await stream.ReadAsync(buffer.AsMemory(0,
                        (int)Math.Min(buffer.Length, remaining)), tx.Cancel.Token);
                    if (read == 0) throw new InvalidDataException("File modificato durante la copia.");
                    CheckSend(tx);
                    // Chunk copies each slice of at most 32 768 bytes, because the buffer is
                    // overwritten on the next read. The read began at this file offset.
                    long offset = tx.Files[index].Length - remaining;
                    // Example: a full 524 288-byte read at offset 1 048 576 yields 16 chunks at
                    // offsets 1 048 576, 1 081 344, and so on, each 32 768 bytes.
                    for (int part = 0; part < read; part += 32_768)
                        lock (gate) send(PacketKind.FileChunk, FileTransfer.Chunk(tx.Id, index, offset + part, buffer.AsSpan(part, Math.Min(32_768, read - part))));
                    // The hash covers exactly the bytes sent, so the receiver can compare it per
                    // file.
                    digest.AppendData(buffer, 0, read);
                    remaining -= read; sent += read;
                    status(Progress("Invio", sent, totalBytes, index + 1));
                }
                CheckSend(tx);
                // Sent on the chunks' own path: through the queue it could pass the next file's chunks.
                lock (gate) send(PacketKind.Clipboard, Wire.Serialize(new FileClipboardMessage("file-done", tx.Id.ToString("N"), null, index,
                    Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant())));
            }
            // Completed is signalled elsewhere on the peer's confirmation; the wait gives up after
            // 5 minutes.
            await tx.Completed.Task.WaitAsync(TimeSpan.FromMinutes(5), lifetime.Token);
            CheckSend(tx);
            tx.Completion.TrySetResult();
            status("File negli Appunti locali. Premi Ctrl+V dove vuoi incollarli.");
        }
        catch (Exception ex)
        {
            // Any failure, timeout or cancellation leaves Completion cancelled and tells the peer
            // to drop the transfer.
            tx.Completion.TrySetCanceled();
            TryMessage(new("cancel", tx.Id.ToString("N")));
            status(ex is TimeoutException ? "Trasferimento file scaduto. Ripeti copia e incolla." : Friendly(ex));
        }
        finally
        {
            // Disposed here, which is why RequestCancel tolerates ObjectDisposedException.
            tx.Cancel.Dispose();
            lock (gate) if (ReferenceEquals(outgoing, tx)) outgoing = null;
        }
    }

    /// <summary>
    /// Example: 5 242 880 of 10 485 760 bytes on file 2 gives "Invio: 2 file, 50% (5.0 / 10.0 MB)."
    /// A total of 0 reports 100% and avoids division by zero.
    /// </summary>
    private static string Progress(string direction, long bytes, long total, int count)
        => $"{direction}: {count} file, {(total == 0 ? 100 : bytes * 100 / total)}% ({bytes / 1048576.0:0.0} / {total / 1048576.0:0.0} MB).";

    /// <summary>
    /// These two exception types carry messages meant for the user; anything else gets the generic
    /// text.
    /// </summary>
    private static string Friendly(Exception e) => e is InvalidDataException or InvalidOperationException ? e.Message
        : "Copia file non riuscita. Verificare spazio libero, permessi e riprovare.";

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            lifetime.Cancel();
            CancelLocked(false);
            packets.Writer.TryComplete();
        }
        // lifetime is disposed only after the poller and writer end, so neither touches a disposed
        // source.
        Task.WhenAll(poller, writer).ContinueWith(_ => lifetime.Dispose(), TaskScheduler.Default);
    }

    private Task BeginText(FileClipboardSnapshot snapshot, bool explicitPaste)
    {
        if (!textEnabled || clipboard is not ITextClipboard)
            throw new InvalidOperationException("Per incollare il testo aggiorna anche il client del cliente.");
        TextClipboard.Validate(snapshot.Text);
        var active = outgoingText;
        // Reuses a pending text send with the same sequence, or a successful one unless an
        // explicit paste finds the remote value invalid.
        if (active is not null && active.Sequence == snapshot.Sequence && (!active.Completion.Task.IsCompleted ||
            (active.Completion.Task.IsCompletedSuccessfully && (!explicitPaste || active.RemoteValid))))
            return active.Completion.Task.WaitAsync(TimeSpan.FromSeconds(5), lifetime.Token);
        // The peer is told about the previous text only if it was still pending.
        CancelText(notify: true);
        var transfer = new OutgoingText(snapshot.Sequence);
        outgoingText = transfer;
        Message(new("text", transfer.Id.ToString("N"), Text: snapshot.Text));
        var wait = WaitForText(transfer);
        wait.ContinueWith(t => _ = t.Exception, CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return wait;
    }

    private async Task WaitForText(OutgoingText transfer)
    {
        // Completion is signalled elsewhere on text-done; 5 s without it counts as a failure.
        try { await transfer.Completion.Task.WaitAsync(TimeSpan.FromSeconds(5), lifetime.Token); }
        catch (Exception)
        {
            lock (gate)
            {
                transfer.Completion.TrySetCanceled();
                // Only the current transfer notifies the peer and the user; a replaced one fails
                // silently.
                if (ReferenceEquals(outgoingText, transfer))
                {
                    TryMessage(new("cancel", transfer.Id.ToString("N")));
                    status("Testo non sincronizzato. Ripeti Copia e Incolla.");
                }
            }
            // InvalidOperationException makes Friendly show this message to the user.
            throw new InvalidOperationException("Testo non sincronizzato: il comando Incolla non è stato inviato. Riprovare.");
        }
    }

    private void ReceiveText(FileClipboardMessage message, Guid id)
    {
        if (!textEnabled || clipboard is not ITextClipboard text) throw new InvalidOperationException("Sincronizzazione testo non abilitata.");
        TextClipboard.Validate(message.Text);
        if (!Allowed || !text.TrySetText(message.Text!)) throw new IOException("Appunti occupati. Riprovare la copia.");
        // Marks the text just written as seen so the poller does not send it back.
        observed = clipboard.Sequence;
        // Il valore remoto non è più incollabile: un vecchio invio non deve completare un nuovo Copia.
        if (outgoingText is not null) outgoingText.RemoteValid = false;
        Message(new("text-done", id.ToString("N")));
        status("Testo sincronizzato negli appunti.");
    }

    private void CancelText(bool notify)
    {
        var transfer = outgoingText;
        if (transfer is null) return;
        // Captured before cancelling, because TrySetCanceled completes the task.
        bool wasActive = !transfer.Completion.Task.IsCompleted;
        transfer.Completion.TrySetCanceled();
        if (notify && wasActive) TryMessage(new("cancel", transfer.Id.ToString("N")));
        outgoingText = null;
    }

    /// <summary>
    /// Sent completes once send returns, faults if send throws, and is cancelled if the item is
    /// still queued at shutdown.
    /// </summary>
    private sealed record SendItem(PacketKind Kind, byte[] Data)
    {
        public PacketKind Kind { get; } = Kind;
        public byte[] Data { get; } = Data;
        public TaskCompletionSource Sent { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    /// <summary>
    /// Accepted is the peer's acceptance, Completed its final confirmation, and Completion the
    /// result handed to callers of BeginSend.
    /// </summary>
    private sealed class Outgoing(uint Sequence, string[] Paths, ClipboardFile[] Files, CancellationToken token)
    {
        public Guid Id { get; } = Guid.NewGuid();
        public uint Sequence { get; } = Sequence;
        public string[] Paths { get; } = Paths;
        public ClipboardFile[] Files { get; } = Files;
        public CancellationTokenSource Cancel { get; } = CancellationTokenSource.CreateLinkedTokenSource(token);
        public TaskCompletionSource Accepted { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Completed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool RemoteValid;
        /// <summary>
        /// Cancel may already be disposed once SendFiles has finished.
        /// </summary>
        public void RequestCancel() { try { Cancel.Cancel(); } catch (ObjectDisposedException) { } }
    }

    private sealed class OutgoingText(uint Sequence)
    {
        public Guid Id { get; } = Guid.NewGuid();
        public uint Sequence { get; } = Sequence;
        public TaskCompletionSource Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool RemoteValid;
    }
}
