using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelsavel.Core;

/// <summary>
/// Serialized through WireJsonContext with web defaults, so the wire names are "token" and
/// "expires". Renaming a parameter renames the JSON field. Expires keeps its UTC offset in the ISO
/// 8601 text.
/// </summary>
public sealed record RememberedDevice(
    string Token,
    DateTimeOffset Expires
);

/// <summary>
/// A field missing from incoming JSON takes its parameter default. So a message carrying only a
/// kind reads as X and Y of 0, Code 0 and Down false. Web defaults match names case-insensitively
/// and also accept numbers written as strings.
/// </summary>
public sealed record RemoteInput(
    string Kind,
    double X = 0,
    double Y = 0,
    int Code = 0,
    bool Down = false
);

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
[JsonSerializable(typeof(RemoteInput))]
[JsonSerializable(typeof(FileClipboardMessage))]
[JsonSerializable(typeof(QueueHostHello))]
[JsonSerializable(typeof(QueueConnectRequest))]
[JsonSerializable(typeof(SupportQueueSnapshot))]
[JsonSerializable(typeof(SupportHistoryPage))]
internal partial class WireJsonContext : JsonSerializerContext;
