// Stand-in for the technician's program, for development and tests: a clipboard kept in a folder.
using System.Security.Cryptography;
using Pelsavel.Core;

namespace Pelsavel.Technician;

/// <summary>
/// The technician's clipboard. `copy`/`copytext` set local content; what the customer sends is
/// copied into DIR/clipboard and printed, and is marked ReceivedRemotely so it is not echoed back.
/// </summary>
sealed class FolderClipboard(string folder, Action<string> print) : ITextClipboard
{
    readonly object gate = new();
    FileClipboardSnapshot current = new(0, []);

    public uint Sequence { get { lock (gate) return current.Sequence; } }

    public FileClipboardSnapshot? ReadFiles() { lock (gate) return current; }

    /// <summary>A local copy of files (the `copy` command).</summary>
    public void CopyFiles(string[] paths)
    {
        foreach (var path in paths)
            if (!File.Exists(path)) throw new FileNotFoundException("no such file: " + path);
        lock (gate) current = new(current.Sequence + 1, [.. paths.Select(Path.GetFullPath)]);
    }

    /// <summary>A local copy of text (the `copytext` command).</summary>
    public void CopyText(string text)
    {
        TextClipboard.Validate(text);
        lock (gate) current = new(current.Sequence + 1, [], false, text);
    }

    public bool TrySetFiles(string[] paths)
    {
        Directory.CreateDirectory(folder);
        var copied = new List<string>();
        var line = new List<string>();
        foreach (var path in paths)
        {
            var target = Path.Combine(folder, Path.GetFileName(path));
            File.Copy(path, target, true);
            copied.Add(target);
            using var stream = File.OpenRead(target);
            line.Add(Path.GetFileName(target) + " " + Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant());
        }
        lock (gate) current = new(current.Sequence + 1, [.. copied], true);
        print("clipboard files: " + string.Join(" ", line));
        return true;
    }

    public bool TrySetText(string text)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "text.txt"), text);
        lock (gate) current = new(current.Sequence + 1, [], true, text);
        print("clipboard text: " + text.Replace("\r", "\\r").Replace("\n", "\\n"));
        return true;
    }
}
