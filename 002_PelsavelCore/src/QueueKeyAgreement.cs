using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace Pelsavel.Core;

/// <summary>
/// Holds one P-256 key pair for this side. Its public half is matched against the ticket's host and
/// technician keys to tell which role this side plays. The agreement runs on BouncyCastle, since
/// Wine's CNG cannot create the P-256 key that ECDiffieHellman needs.
/// </summary>
public sealed class QueueKeyAgreement : IDisposable
{
    private AsymmetricCipherKeyPair key = Generate();
    public string PublicKey => Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(key.Public).GetDerEncoded());

    private static AsymmetricCipherKeyPair Generate()
    {
        ECKeyPairGenerator generator = new();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        return generator.GenerateKeyPair();
    }

    private static ECPublicKeyParameters Import(string? encoded)
    {
        // Length is checked before Base64 decoding. A P-256 SubjectPublicKeyInfo is 91 bytes,
        // which is 124 Base64 characters, well inside these bounds.
        if (encoded is null || encoded.Length is < 80 or > 256)
        { throw new InvalidDataException("Chiave di collegamento non valida."); }
        byte[] raw = Convert.FromBase64String(encoded);
        // Trailing bytes (FromByteArray refuses them), other key types and other curves are all
        // refused, so the agreement only ever runs on P-256.
        if (PublicKeyFactory.CreateKey(SubjectPublicKeyInfo.GetInstance(Asn1Object.FromByteArray(raw)))
            is not ECPublicKeyParameters { Parameters: ECNamedDomainParameters named } peer ||
            !named.Name.Equals(SecObjectIdentifiers.SecP256r1))
        { throw new InvalidDataException("Curva di collegamento non valida."); }
        return peer;
    }

    public byte[] Derive(RelayTicket ticket)
    {
        QueueContext q = ticket.Queue ?? throw new InvalidDataException("Contesto automatico mancante.");
        bool host = Secrets.FixedEquals(PublicKey, q.HostPublicKey);
        if (!host && !Secrets.FixedEquals(PublicKey, q.TechnicianPublicKey))
        { throw new InvalidDataException("Chiave locale non abbinata."); }
        ECPublicKeyParameters peer = Import(host ? q.TechnicianPublicKey : q.HostPublicKey);
        using MemoryStream context = new();
        using (BinaryWriter w = new(context, Encoding.UTF8, true))
        {
            // Both sides must write these values in this exact order to get the same salt.
            // BinaryWriter length-prefixes each string, so neighbouring fields cannot run
            // together. A null field throws.
            foreach (string value in new[] {
                "pelsavel-queue-v1", q.RequestId,
                ticket.SessionId, ticket.PairId, q.TechnicianUsername, ticket.TechnicianName,
                q.HostPublicKey, q.TechnicianPublicKey, q.IsJoin ? "join" : "root"
            })
            { w.Write(value ?? throw new InvalidDataException("Identità collegamento mancante.")); }
        }
        byte[] salt = SHA256.HashData(context.ToArray());
        // The raw secret is the shared point's X coordinate, 32 bytes big-endian.
        ECDHBasicAgreement agreement = new();
        agreement.Init(key.Private);
        byte[] raw = BigIntegers.AsUnsignedByteArray(agreement.GetFieldSize(), agreement.CalculateAgreement(peer));
        try
        {
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, raw, 32, salt, Encoding.ASCII.GetBytes("Pelsavel queue TLS-SRP v1"));
        }
        finally
        {
            // The raw shared secret is wiped even when HKDF throws.
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>
    /// Replaces the key pair, so a new round never reuses the previous public key.
    /// </summary>
    public void Rotate()
    {
        key = Generate();
    }

    /// <summary>
    /// BouncyCastle keys hold no native handle, so there is nothing to release.
    /// </summary>
    public void Dispose() { }
}
