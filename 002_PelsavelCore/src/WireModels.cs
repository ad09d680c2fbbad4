/*
 * Defines the immutable JSON wire shapes for sign-in and MFA, connecting and relaying sessions,
 * update and reboot bodies, relay and clipboard messages, and the support queue. It also defines
 * an enum converter that writes members as snake_case strings, and a source-generated serializer
 * context registered for these types. The context uses Web defaults: property names are written in
 * camelCase and read case-insensitively, and numbers may be read from strings. For example, a
 * RequiresTwoFactor parameter travels as "requiresTwoFactor".
 */
namespace Pelsavel.Core.Models;

using System.Text.Json;
using System.Text.Json.Serialization;

// ---- Endpoint configuration ------------------------------------------------

public sealed record EndpointConfig(string ServerUrl, string CertificatePin);

/// <summary>
/// Each positional parameter is also the JSON property, so renaming a parameter changes the wire
/// name.
/// </summary>
public sealed record AuthenticationSettings(
    bool RequiresTwoFactor,
    string? MfaMethod,
    DateTimeOffset? NotBefore,
    bool RequiresPasswordChange);

// ---- Auth, MFA & remembered devices ----------------------------------------

public sealed record LoginRequest(string? Username, string? Password, string? Code, string? Token);
/// <summary>
/// Both tokens are nullable, so callers must check each one before using it.
/// </summary>
public sealed record LoginResponse(string? AccessToken, string? DeviceToken, AuthenticationSettings Settings);
public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);
public sealed record MfaSetupResponse(string Uri, string Secret);
public sealed record MfaVerifyRequest(string Code, bool RememberDevice);
public sealed record ForgetDeviceRequest(string Token);
public sealed record RememberedDevice(string Id, string? Label, DateTimeOffset CreatedAt, string? UserAgent);

// ---- Connect & relay -------------------------------------------------------

public sealed record ConnectRequest(int? DeviceId = null, string? Username = null);
public sealed record ConnectFailure(string ErrorCode, string ErrorMessage);

/// <summary>
/// When the JSON has no "net" property, the constructor default of null applies.
/// </summary>
public sealed record RelayTicket(string RelayUrl, string SessionId, string Key, string? Net = null);

/// <summary>
/// ConsentRequired is a non-nullable bool, so an absent property reads as false.
/// </summary>
public sealed record HostEvent(
    string Type,
    string? Reference,
    DateTimeOffset? StartedAt,
    RelayTicket? Relay,
    string? Operator,
    string? Detail,
    string? Category,
    bool ConsentRequired
);

public sealed record HostNotice(string Kind, string Message);

// ---- Update & reboot bodies ------------------------------------------------

public sealed record UpdateEnvelope(UpdatePackage Package, string ExpectedHash);
/// <summary>
/// Bytes travels as a base64 string, so a large package grows by about a third on the wire.
/// </summary>
public sealed record UpdatePackage(
    string Id,
    string Label,
    string FileName,
    string QueueOperation,
    byte[] Bytes,
    string ExpectedHash,
    DateTimeOffset? IssuedAt);
public sealed record RebootPreparation(string Id);
public sealed record RebootConfirmation(string Operation, string? Reason);
/// <summary>
/// The flags are plain bools, so a status that omits one reads it as false rather than unknown.
/// </summary>
public sealed record RebootStatus(
    string Operation,
    string? Reason,
    bool RebootRequested,
    bool HostPreparationAccepted,
    bool HostControllerConnected,
    bool OperationFailed,
    bool ControllerReady,
    string? ErrorCode,
    string? ErrorMessage);
public sealed record RebootWebSession(
    bool Live,
    string LocalSessionId,
    string State,
    string? Reference,
    string OperatorId,
    string? OperatorName,
    bool ConsentRequired,
    bool ControlEnabled,
    DateTimeOffset StartedAt,
    DateTimeOffset UpdatedAt);

// ---- Relay messages --------------------------------------------------------

[JsonConverter(typeof(SnakeCaseEnumConverter<SessionMessageType>))]
public enum SessionMessageType
{
    /// <summary>
    /// The converter writes each member by its snake_case name. For example, SessionState becomes
    /// "session_state" and ConnectionStatus becomes "connection_status". Renaming a member
    /// therefore changes what goes on the wire.
    /// </summary>
    SessionState,
    Frame,
    Input,
    ConnectionStatus,
    ConsentRequest,
    ConsentResponse,
    Deny,
    EndSession,
}

/// <summary>
/// Only "type" binds to a parameter. Every other property of a read message lands in Extra as a
/// JsonElement, and on write those entries come out again as top-level properties beside "type".
/// </summary>
public sealed record SessionMessage(SessionMessageType Type)
{
    // Extension data binds only to a settable property, outside the constructor and initializers.
    [JsonExtensionData] public Dictionary<string, object?>? Extra { get; set; }
}

/// <summary>
/// The four modifier flags are non-nullable, so an input without them reads as no modifier held.
/// The coordinates, delta, speed and sequence stay null when absent.
/// </summary>
public sealed record RemoteInput(
    string Kind,
    double? X,
    double? Y,
    string? Button,
    int? Delta,
    string? Action,
    string? Key,
    string? Code,
    bool Ctrl,
    bool Alt,
    bool Shift,
    bool Meta,
    int? Speed,
    string? Generation,
    string? SharedId,
    int? Sequence);

/// <summary>
/// Read and written as "offered", "accepted", "declined" and "unknown".
/// </summary>
[JsonConverter(typeof(SnakeCaseEnumConverter<FileClipboardItemState>))]
public enum FileClipboardItemState
{
    Offered,
    Accepted,
    Declined,
    Unknown
}

public sealed record ClipboardFile(string FileName, long FileSize);

/// <summary>
/// Type is a plain string and not an enum, so any value is accepted on read. Index falls back to 0
/// when the property is absent.
/// </summary>
public sealed record FileClipboardMessage(
    string Type,
    string? Id = null,
    ClipboardFile[]? Files = null,
    int Index = 0,
    string? Hash = null,
    string? Text = null);

// ---- Queue -----------------------------------------------------------------

public sealed record QueueHostHello(string StationId);
public sealed record QueueConnectRequest(int? DeviceId, string? Username, string? PresenceId);
/// <summary>
/// WaitingPosition is nullable, while Online and Waiting are not, so a missing count reads as 0.
/// </summary>
public sealed record SupportQueueSnapshot(
    string StationId,
    string Label,
    string OperatingSystem,
    bool HostReady,
    bool OtherSessionActive,
    int Online,
    int Waiting,
    int? WaitingPosition);
/// <summary>
/// Sessions is typed as object, so read elements arrive as JsonElement. The context registers that
/// type, so a page that has been read can be written back.
/// </summary>
public sealed record SupportHistoryPage(IReadOnlyList<object> Sessions, int Total, int Page, int Limit);

/// <summary>Writes and reads enum members by their snake_case names.</summary>
public sealed class SnakeCaseEnumConverter<T>() : JsonStringEnumConverter<T>(JsonNamingPolicy.SnakeCaseLower)
    where T : struct, Enum;

// ---- Serialization context -------------------------------------------------

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(EndpointConfig))]
[JsonSerializable(typeof(AuthenticationSettings))]
[JsonSerializable(typeof(LoginRequest))]
[JsonSerializable(typeof(LoginResponse))]
[JsonSerializable(typeof(ChangePasswordRequest))]
[JsonSerializable(typeof(MfaSetupResponse))]
[JsonSerializable(typeof(MfaVerifyRequest))]
[JsonSerializable(typeof(ForgetDeviceRequest))]
[JsonSerializable(typeof(RememberedDevice))]
[JsonSerializable(typeof(ConnectRequest))]
[JsonSerializable(typeof(ConnectFailure))]
[JsonSerializable(typeof(RelayTicket))]
[JsonSerializable(typeof(HostEvent))]
[JsonSerializable(typeof(HostNotice))]
[JsonSerializable(typeof(UpdateEnvelope))]
[JsonSerializable(typeof(UpdatePackage))]
[JsonSerializable(typeof(RebootPreparation))]
[JsonSerializable(typeof(RebootConfirmation))]
[JsonSerializable(typeof(RebootStatus))]
[JsonSerializable(typeof(RebootWebSession))]
[JsonSerializable(typeof(SessionMessage))]
// The values that SessionMessage.Extra reads, so a read message can be written back.
[JsonSerializable(typeof(JsonElement))]
[JsonSerializable(typeof(RemoteInput))]
[JsonSerializable(typeof(FileClipboardMessage))]
[JsonSerializable(typeof(QueueHostHello))]
[JsonSerializable(typeof(QueueConnectRequest))]
[JsonSerializable(typeof(SupportQueueSnapshot))]
[JsonSerializable(typeof(SupportHistoryPage))]
// The generator names its files after the class alone, so this context cannot share the name of
// Pelsavel.Core.WireJsonContext.
internal partial class WireModelsJsonContext : JsonSerializerContext;
