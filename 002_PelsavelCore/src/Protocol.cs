/*
 * Validates clipboard text and file lists exchanged with a remote side, frames file data into
 * chunks with a 28-byte header, and rebuilds received chunks into a per-transfer folder under a
 * cache root. The receiver takes files strictly in order: each Write must continue at the current
 * file index and offset, FinishFile checks that file's SHA-256 before moving on, and Commit marks
 * the folder complete only once every file is finished. Disposing without a commit tries to delete
 * the transfer folder, and CleanupOld tries to delete day-old folders; both give up on any reparse
 * point.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Pelsavel.Core;

public sealed record FileClipboardSnapshot(uint Sequence, string[] Paths, bool ReceivedRemotely = false, string? Text = null);

public static class TextClipboard
{
    public static void Validate(string? text)
    {
        // The limit counts UTF-16 chars, not bytes.
        if (text is null || text.Length > 16_384 || text.Contains('\0')) throw new InvalidDataException("Testo negli appunti non valido o superiore a 16.384 caratteri.");
        // A throwing UTF8Encoding raises EncoderFallbackException on lone surrogates, which is
        // rethrown as InvalidDataException; the byte count itself is discarded.
        try { _ = new UTF8Encoding(false, true).GetByteCount(text); } catch (EncoderFallbackException) { throw new InvalidDataException("Testo Unicode non valido negli appunti."); }
    }
}

public static class FileTransfer
{
    /// <summary>
    /// Accepts only 32 hex digits without hyphens ("N" format) and rejects the all-zero Guid.
    /// </summary>
    public static Guid Id(string value) =>
        Guid.TryParseExact(value, "N", out var id) && id != Guid.Empty ? id : throw new InvalidDataException("Identificativo copia non valido.");
    public static void Validate(ClipboardFile[]? files)
    {
        if (files is null || files.Length is < 1 or > 100) throw new InvalidDataException("Selezionare da 1 a 100 file.");
        // Names are compared case-insensitively, so "a.txt" and "A.TXT" count as duplicates.
        long total = 0; var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            if (f is null || !ValidName(f.Name) || !names.Add(f.Name)) throw new InvalidDataException("Nomi di file non validi o duplicati.");
            // Each file and the running total are capped at 536,870,912 bytes. Two files of
            // 300,000,000 bytes each pass the per-file check, but the second raises the total to
            // 600,000,000 and throws.
            if (f.Length is < 0 or > 536_870_912 || (total += f.Length) > 536_870_912) throw new InvalidDataException("Limite della copia: 512 MB complessivi.");
        }
    }
    public static bool ValidName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 180 || name.EndsWith(' ') || name.EndsWith('.') || name.Any(c => c < ' ' || "<>:\"/\\|?*".Contains(c))) return false;
        // The stem is the text before the first dot, so "nul.tar.gz" yields "NUL" and is rejected.
        var stem = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        var reserved = stem is "CON" or "PRN" or "AUX" or "NUL" or "CLOCK$" or "CONIN$" or "CONOUT$" ||
            (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && "123456789¹²³".Contains(stem[3]));
        return !reserved;
    }
    public static byte[] Chunk(Guid id, int index, long offset, ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length is < 1 or > 32_768) throw new InvalidDataException("Blocco file non valido.");
        // Layout: bytes 0-15 hold the Guid, 16-19 the index and 20-27 the offset (both
        // little-endian), and the data starts at byte 28. This gives frames of 29 to 32,796 bytes.
        byte[] payload = new byte[28 + bytes.Length]; id.TryWriteBytes(payload);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(16), index);
        BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(20), offset);
        bytes.CopyTo(payload.AsSpan(28)); return payload;
    }
    public static (Guid Id, int Index, long Offset) ChunkHeader(byte[] bytes)
    {
        // Mirrors Chunk's bounds: a frame must carry at least one data byte. Only the header is
        // returned; callers read the data from offset 28.
        if (bytes.Length <= 28 || bytes.Length > 32_796) throw new InvalidDataException("Blocco file non valido.");
        return (new(bytes.AsSpan(0, 16)), BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(16)), BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(20)));
    }
}

/// <summary>
/// Writes one transfer's files into a fresh folder, tracking the current file index and offset,
/// plus an open stream and hash that exist only while a file is in progress.
/// </summary>
public sealed class ReceivedFiles : IDisposable
{
    private readonly ClipboardFile[] files;
    private readonly string directory, cacheRoot;
    private readonly string[] paths;
    private FileStream? output;
    private IncrementalHash? hash;
    private int index;
    private long offset;
    private bool committed;
    public long BytesReceived { get; private set; }
    public long TotalBytes { get; }
    public int Count => files.Length;
    public ReceivedFiles(string cacheRoot, ClipboardFile[] files)
    {
        FileTransfer.Validate(files);
        // Copies the array so later changes by the caller do not alter the expected list. After
        // Validate the sum cannot exceed the 512 MB cap.
        this.files = [.. files]; TotalBytes = files.Sum(f => f.Length);
        this.cacheRoot = Path.GetFullPath(cacheRoot); Directory.CreateDirectory(this.cacheRoot);
        if ((File.GetAttributes(this.cacheRoot) & FileAttributes.ReparsePoint) != 0) throw new IOException("Cartella appunti non valida.");
        // The random "N"-format name is the only form DeleteOwned will delete.
        directory = Path.Combine(this.cacheRoot, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(Path.Combine(directory, "files"));
        paths = files.Select(f => Path.Combine(directory, "files", f.Name)).ToArray();
    }
    private void Open()
    {
        // Opens the current file lazily, so repeated calls while a file is in progress do nothing.
        if (output is not null) return;
        if (index >= files.Length) throw new InvalidDataException("Troppi file ricevuti.");
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0 || (File.GetAttributes(Path.Combine(directory, "files")) & FileAttributes.ReparsePoint) != 0) throw new IOException("Cartella appunti modificata.");
        // CreateNew throws if a file already exists at that path.
        output = new(paths[index], FileMode.CreateNew, FileAccess.Write, FileShare.None, 32_768);
        hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    }
    public void Write(int fileIndex, long fileOffset, ReadOnlySpan<byte> data)
    {
        // A chunk must not run past the declared length: with a 100-byte file at offset 80, a
        // 30-byte chunk is rejected.
        if (index >= files.Length || fileIndex != index || fileOffset != offset || data.Length is < 1 or > 32_768 || data.Length > files[index].Length - offset) throw new InvalidDataException("Sequenza o dimensione del file non valida.");
        Open(); output!.Write(data); hash!.AppendData(data); offset += data.Length; BytesReceived += data.Length;
    }
    public void FinishFile(int fileIndex, string expectedHash)
    {
        if (index >= files.Length || fileIndex != index || offset != files[index].Length || expectedHash?.Length != 64) throw new InvalidDataException("File incompleto.");
        // Calling Open here creates and hashes a zero-length file, which never receives a Write.
        Open(); byte[] expected;
        try { expected = Convert.FromHexString(expectedHash); } catch (FormatException) { throw new InvalidDataException("Impronta non valida."); }
        // 64 hex chars decode to 32 bytes, the SHA-256 size. FixedTimeEquals returns false when
        // the lengths differ.
        if (!CryptographicOperations.FixedTimeEquals(hash!.GetHashAndReset(), expected)) throw new InvalidDataException("Impronta del file non valida.");
        output!.Flush(); output.Dispose(); output = null; hash.Dispose(); hash = null; index++; offset = 0;
    }
    public string[] Complete() { if (index != files.Length || output is not null) throw new InvalidDataException("Copia incompleta."); return [.. paths]; }
    /// <summary>
    /// Setting committed keeps the folder when Dispose runs.
    /// </summary>
    public void Commit() { Complete(); File.WriteAllText(Path.Combine(directory, "completed"), "PelsavelClipboardV1"); committed = true; }
    /// <summary>
    /// Clearing committed makes Dispose delete even a committed transfer.
    /// </summary>
    public void Discard() { committed = false; Dispose(); }
    public void Dispose()
    {
        output?.Dispose(); output = null; hash?.Dispose(); hash = null;
        if (!committed) DeleteOwned(cacheRoot, directory);
    }
    private static void DeleteOwned(string root, string target)
    {
        root = Path.GetFullPath(root); target = Path.GetFullPath(target);
        // Deletes only a direct child of root whose name parses as an "N"-format Guid.
        if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || Path.GetDirectoryName(target) != root || !Guid.TryParseExact(Path.GetFileName(target), "N", out _)) return;
        // IO and access failures are swallowed, so the folder may remain for CleanupOld.
        try
        {
            // Walks the tree depth-first. Any reparse point found aborts the whole deletion.
            var stack = new Stack<string>(); stack.Push(target);
            while (stack.TryPop(out var current))
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return;
                foreach (var child in Directory.EnumerateFileSystemEntries(current))
                {
                    var attributes = File.GetAttributes(child); if ((attributes & FileAttributes.ReparsePoint) != 0) return;
                    if ((attributes & FileAttributes.Directory) != 0) stack.Push(child);
                }
            }
            Directory.Delete(target, true);
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    public static void CleanupOld(string root)
    {
        root = Path.GetFullPath(root);
        try
        {
            if (!Directory.Exists(root) || (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) return;
            // Folders last written more than a day ago, committed or not, go through DeleteOwned
            // and its name and reparse checks.
            foreach (var child in Directory.EnumerateDirectories(root))
                if (Directory.GetLastWriteTimeUtc(child) < DateTime.UtcNow.AddDays(-1)) DeleteOwned(root, child);
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
