using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Pelsavel.Core;

/// <summary>
/// Holds one P-256 key pair for this side. Its public half is matched against the ticket's host and
/// technician keys to tell which role this side plays.
/// </summary>
public sealed class QueueKeyAgreement : IDisposable
{
    private ECDiffieHellman key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    public string PublicKey => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    private static ECDiffieHellman Import(string? encoded)
    {
        // Length is checked before Base64 decoding. A P-256 SubjectPublicKeyInfo is 91 bytes,
        // which is 124 Base64 characters, well inside these bounds.
        if (encoded is null || encoded.Length is < 80 or > 256)
        { throw new InvalidDataException("Chiave di collegamento non valida."); }
        byte[] raw = Convert.FromBase64String(encoded);
        ECDiffieHellman peer = ECDiffieHellman.Create();
        try
        {
            peer.ImportSubjectPublicKeyInfo(raw, out int read);
            // Trailing bytes, other key sizes and other 256-bit curves are all refused, so the
            // agreement only ever runs on P-256.
            if (read != raw.Length || peer.KeySize != 256 ||
                peer.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
            { throw new InvalidDataException("Curva di collegamento non valida."); }
            return peer;
        }
        catch
        {
            // The caller never receives the key on failure, so it is disposed here.
            peer.Dispose();
            throw;
        }
    }

    public byte[] Derive(RelayTicket ticket)
    {
        QueueContext q = ticket.Queue ?? throw new InvalidDataException("Contesto automatico mancante.");
        bool host = Secrets.FixedEquals(PublicKey, q.HostPublicKey);
        if (!host && !Secrets.FixedEquals(PublicKey, q.TechnicianPublicKey))
        { throw new InvalidDataException("Chiave locale non abbinata."); }
        using ECDiffieHellman peer = Import(host ? q.TechnicianPublicKey : q.HostPublicKey);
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
        byte[] raw = key.DeriveRawSecretAgreement(peer.PublicKey);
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
        ECDiffieHellman old = key;
        key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        old.Dispose();
    }

    public void Dispose() { key.Dispose(); }
}
