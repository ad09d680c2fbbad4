/*
 * Sends and receives JSON control messages as single WebSocket text messages. Type metadata comes
 * from WireJsonContext.Default, so only types that context knows can be written or read, and both
 * directions reject messages over 16 KiB.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Pelsavel.Core;

public static class Wire
{
    public static JsonTypeInfo<T> Type<T>() => (JsonTypeInfo<T>?)WireJsonContext.Default.GetTypeInfo(typeof(T))
        ?? throw new InvalidDataException("Tipo di messaggio non supportato.");
    public static async Task SendJson(WebSocket socket, object value, CancellationToken ct)
    {
        byte[] bytes = Serialize(value);
        if (bytes.Length > 16 * 1024) throw new InvalidDataException("Messaggio troppo grande.");
        await socket.SendAsync(bytes.AsMemory(), WebSocketMessageType.Text, true, ct);
    }
    /// <summary>
    /// Collects fragments until EndOfMessage. A close, a non-text frame or more than 16 KiB in
    /// total throws, and a JSON null is rejected rather than returned.
    /// </summary>
    public static async Task<T> ReadJson<T>(WebSocket socket, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        byte[] chunk = new byte[4096];
        ValueWebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(chunk.AsMemory(), ct);
            if (result.MessageType == WebSocketMessageType.Close) throw new EndOfStreamException();
            if (result.MessageType != WebSocketMessageType.Text || buffer.Length + result.Count > 16 * 1024) throw new InvalidDataException("Protocollo non valido.");
            buffer.Write(chunk, 0, result.Count);
        } while (!result.EndOfMessage);
        return JsonSerializer.Deserialize<T>(buffer.ToArray(), Type<T>()) ?? throw new InvalidDataException("Messaggio vuoto.");
    }
    public static byte[] Serialize(object value) => JsonSerializer.SerializeToUtf8Bytes(value, WireJsonContext.Default.GetTypeInfo(value.GetType())
        ?? throw new InvalidDataException("Tipo di messaggio non supportato."));
}
public sealed record AuthenticationSettings(bool RequireMfa = false, string[]? AllowedTechnicians = null, bool MfaEnrollmentSupported = false);
