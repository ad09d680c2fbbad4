/*
 * Contracts for a remote desktop session (monitors, screen capture, input), incremental capture,
 * pausing the local mouse, showing a remote cursor, text and file clipboards, local consent steps,
 * and the one-byte tags that label packets on the wire.
 */
namespace Pelsavel.Core;

public interface IDesktopSession:IDisposable
{
 MonitorInfo[] GetMonitors();
 bool IsAvailable {get;}
 int Monitor {get;set;}
 byte[] Capture(int maxWidth,int quality);
 void Input(RemoteInput input);
 void ReleaseAll();
}
public interface IIncrementalDesktop
{
 byte[] CaptureUpdate(int maxWidth,int quality,bool refresh);
}
public interface ILocalMousePause:IDisposable
{
 bool IsPaused {get;}
 bool TryPause(TimeSpan duration);
 void Resume();
}
public interface IRemoteCursorDisplay{bool ShowRemoteCursor{set;}}
/// <summary>
/// A text clipboard is also a file clipboard, so one implementation serves text and file-list
/// transfers.
/// </summary>
public interface ITextClipboard:IFileClipboard
{
 bool TrySetText(string text);
}
public interface IFileClipboard
{
 uint Sequence {get;}
 FileClipboardSnapshot? ReadFiles();
 bool TrySetFiles(string[] paths);
}
public interface ILocalConsentEvidence
{void BeginConsent();bool ConfirmPhysicalConsent();void EndConsent();}
/// <summary>
/// Each value is the first byte of a packet header written by SecureChannel.Send, and each kind has
/// its own payload limit there.
/// </summary>
public enum PacketKind:byte{Message=1,Frame=2,Input=3,Clipboard=4,FileChunk=5,ScreenUpdate=6,Authorized=7}
