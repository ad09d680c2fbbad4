using System.Security.Cryptography;
using System.Text;
namespace Pelsavel.Core;
/// <summary>
/// Proves control of an already enrolled device without sending a password.
/// The ECDSA key remains on the client.
/// </summary>
/// <param name="DeviceId">Stable enrolled device identifier.</param>
/// <param name="Proof">Signature over a server-issued nonce and identifier.</param>
public sealed record ManagedIdentity(string DeviceId, string Proof)
{
    /// <summary>Builds the exact bytes that must be signed for a hub challenge.</summary>
    public static byte[] Transcript(string device, string challenge) =>
        Encoding.UTF8.GetBytes($"pelsavel-managed-v1\n{device}\n{challenge}");

    /// <summary>Signs a hub challenge using the provisioned ECDSA key.</summary>
    public static ManagedIdentity Sign(string device, ECDsa key, string challenge) => new(
        device,
        Convert.ToHexString(key.SignData(Transcript(device, challenge), HashAlgorithmName.SHA256)));
}
