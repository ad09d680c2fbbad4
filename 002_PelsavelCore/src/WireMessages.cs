using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelsavel.Core;

/// <summary>
/// Under the Web defaults of WireJsonContext, positional parameter names become camelCase JSON keys
/// (index, name, width, primary) and are read case-insensitively, so renaming a parameter changes
/// the wire format for both sides.
/// </summary>
public sealed record MonitorInfo(int Index, string Name, int Width, int Height, bool Primary);
public sealed record ConnectRequest(string PublicKey);
public sealed record QueueHostHello(int Position, int Length);
/// <summary>
/// Like the other records here, this binds through its constructor, so a property missing from the
/// JSON arrives as null rather than failing.
/// </summary>
public sealed record QueueConnectRequest(string RequestId, string PublicKey);
public sealed record QueueContext(string RequestId, string HostPublicKey, string TechnicianPublicKey, string TechnicianUsername, bool IsJoin);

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
internal partial class WireJsonContext : JsonSerializerContext
{
}
