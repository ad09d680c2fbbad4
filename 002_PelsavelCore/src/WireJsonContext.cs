using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelsavel.Core;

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
[JsonSerializable(typeof(ErrorResponse))]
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
