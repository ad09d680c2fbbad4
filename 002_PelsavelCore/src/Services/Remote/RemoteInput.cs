/*
 * Message shapes for a remote session: a general session message with many optional parts, input
 * events, and chunked file messages. SessionMessage is a class whose constructor takes every
 * property as an optional argument and copies each one in. Callers therefore name only the parts
 * they need, and the rest keep the constructor defaults. RemoteInput and FileClipboardMessage are
 * positional records in which every parameter after the first has a default. In RemoteInput, the
 * m-prefixed fields hold button, position, size, wheel and lock-key state, and the k-prefixed
 * fields hold a code and its down state.
 */
namespace Pelsavel.Core.Services.Remote;

public class SessionMessage
{
    /// <summary>
    /// When omitted, Quality is 55, MaxWidth is 1600, Monitor is 0 and ShowRemoteCursor is true.
    /// Because the properties are init-only, an object initializer can still override any of them
    /// after the constructor runs.
    /// </summary>
    public SessionMessage(string Type, string? Text = null, MonitorInfo[]? Monitors = null, int Monitor = 0, int Quality = 55, int MaxWidth = 1600, string[]? Capabilities = null, DirectOffer? Direct = null, string? Grant = null, string? ParticipantId = null, SupportParticipant[]? Participants = null, string? TargetPairId = null, bool ShowRemoteCursor = true)
    {
        this.Type = Type;
        this.Text = Text;
        this.Monitors = Monitors;
        this.Monitor = Monitor;
        this.Quality = Quality;
        this.MaxWidth = MaxWidth;
        this.Capabilities = Capabilities;
        this.Direct = Direct;
        this.Grant = Grant;
        this.ParticipantId = ParticipantId;
        this.Participants = Participants;
        this.TargetPairId = TargetPairId;
        this.ShowRemoteCursor= ShowRemoteCursor;
    }

    /// <summary>
    /// Type is the only argument without a default, so every message must be given one.
    /// </summary>
    public string Type { get; init; }
    public string? Text { get; init; }
    public MonitorInfo[]? Monitors { get; init; }
    public int Monitor { get; init; }
    public int Quality { get; init; } 
    public int MaxWidth { get; init; }
    public string[]? Capabilities { get; init; }
    public DirectOffer? Direct { get; init; }
    public string? Grant { get; init; }
    public string? ParticipantId { get; init; }
    public SupportParticipant[]? Participants { get; init; }
    public string? TargetPairId { get; init; }
    public bool ShowRemoteCursor { get; init; }
}

/// <summary>
/// Only Control is required. Omitted fields become 0, false or null, so a reader cannot tell an
/// omitted coordinate from a real 0.
/// </summary>
public record RemoteInput(
    string Control,
    string? Action = null,
    int MonitorCount = 0,
    int CurrentMonitor = 0,
    int mButton = 0,
    bool mIsDown = false,
    int mX = 0,
    int mY = 0,
    int mW = 0,
    int mH = 0,
    int mWheelDelta = 0,
    int mScreenWidth = 0,
    int mScreenHeight = 0,
    bool mShiftKeyPressed = false,
    bool mCapsLockKeyPressed = false,
    bool mScrollLockKeyPressed = false,
    bool mNumberLockKeyPressed = false,
    int kCode = 0,
    bool kIsDown = false,
    string? data = null,
    int data_pos = 0,
    int data_len = 0,
    string? data2 = null);

/// <summary>
/// ChunkSize defaults to 65536, while TotalChunks and ChunkIndex default to 0. Size is a long, so
/// it can exceed the int range used by the chunk fields.
/// </summary>
public record FileClipboardMessage(
    string Type,
    string? Id = null,
    string? Name = null,
    long Size = 0,
    string? Mime = null,
    string? Checksum = null,
    int ChunkSize = 65536,
    int TotalChunks = 0,
    int ChunkIndex = 0,
    string? Data = null);
