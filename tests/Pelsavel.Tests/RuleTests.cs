/*
 * xUnit tests that pin down rules of the Core and client code by calling each piece directly, with
 * no network or hub: endpoint validation, queue grant wrapping, message round-trips, the direct
 * UDP packet layer, screen update bounds, file copy limits, received file checks, signed update
 * manifests, queue key agreement, and the consent and mouse pause policies. Each test builds its
 * own objects, so they share no state and can run in any order. One test reads an RSA key from
 * stubs/hub relative to the build output, and one writes into a new temporary directory.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Pelsavel.Client.Native;
using Pelsavel.Core;

namespace Pelsavel.Tests;

public class RuleTests
{
    /// <summary>
    /// Each row must fail Validate with a message containing "non valid": plain http, a
    /// four-character pin, a 64-character pin whose first character is not hex, and an empty pin.
    /// The last line then shows that https with a 64-hex pin passes even with mixed letter case.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:38443", "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF")]
    [InlineData("https://127.0.0.1:38443", "1234")]
    [InlineData("https://127.0.0.1:38443", "Z123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF")]
    [InlineData("https://localhost:38443", "")]
    public void EndpointWithoutHttpsOrPinIsRefused(string url, string pin)
    {
        var error = Assert.Throws<InvalidOperationException>(() => new EndpointConfig(url, pin).Validate());
        Assert.Contains("non valid", error.Message);
        new EndpointConfig("https://127.0.0.1:38443", "0123456789abcdef0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF").Validate();
    }

    [Fact]
    public void QueuePacketsPassOnlyUnderTheCurrentGrantAndAllowedKinds()
    {
        // Wrapping binds a payload to a grant. Unwrapping with the same grant gives back kind and
        // data. Another grant, a null grant or an outer kind other than Authorized all give null.
        // An inner Frame kind, or a Message payload of 16 × 1024 + 1 = 16385 bytes, throws
        // instead.
        string grant = Secrets.Token(), other = Secrets.Token();
        var wrapped = new Packet(PacketKind.Authorized, QueueAuthorization.Wrap(grant, PacketKind.Input, [1, 2, 3]));
        var inner = QueueAuthorization.Unwrap(grant, wrapped)!;
        Assert.Equal(PacketKind.Input, inner.Kind);
        Assert.Equal([1, 2, 3], inner.Data);
        Assert.Null(QueueAuthorization.Unwrap(other, wrapped));
        Assert.Null(QueueAuthorization.Unwrap(null, wrapped));
        Assert.Null(QueueAuthorization.Unwrap(grant, new Packet(PacketKind.Input, wrapped.Data)));
        Assert.Throws<InvalidDataException>(() => QueueAuthorization.Unwrap(grant, new Packet(PacketKind.Authorized, QueueAuthorization.Wrap(grant, PacketKind.Frame, [1]))));
        Assert.Throws<InvalidDataException>(() => QueueAuthorization.Unwrap(grant, new Packet(PacketKind.Authorized, QueueAuthorization.Wrap(grant, PacketKind.Message, new byte[16 * 1024 + 1]))));
    }

    [Fact]
    public void OlderSessionMessagesKeepTheirFieldsBesideTheType()
    {
        // The type string maps to the enum, and the unknown "technician" field is kept in Extra.
        // Serializing again must reproduce the input bytes exactly, field order included.
        var json = """{"type":"consent_request","technician":"Mario"}"""u8.ToArray();
        var message = System.Text.Json.JsonSerializer.Deserialize(json, Pelsavel.Core.Models.WireModelsJsonContext.Default.SessionMessage)!;
        Assert.Equal(Pelsavel.Core.Models.SessionMessageType.ConsentRequest, message.Type);
        Assert.Equal("Mario", message.Extra!["technician"]!.ToString());
        Assert.Equal(json, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(message, Pelsavel.Core.Models.WireModelsJsonContext.Default.SessionMessage));
    }

    [Fact]
    public void DirectLayerDecryptsThePeerOnceAndDropsReplaysTamperingAndItsOwnEcho()
    {
        // Both layers share one key and the same reflector and differ only in the boolean. Seal
        // and Open run a layer's outbound and inbound hooks on a copy of the bytes. Seal returns
        // the sealed bytes, and Open returns the length left, which the test reads as 0 when the
        // packet was dropped.
        var key = RandomNumberGenerator.GetBytes(32);
        var reflector = new IPEndPoint(IPAddress.Loopback, 38443);
        using var host = new DirectPacketLayer(key, true, reflector, _ => { });
        using var guest = new DirectPacketLayer(key, false, reflector, _ => { });
        var peer = new IPEndPoint(IPAddress.Loopback, 50000);
        byte[] Seal(DirectPacketLayer layer, byte[] plain) { var data = plain.ToArray(); int offset = 0, length = data.Length; var ep = peer; layer.ProcessOutBoundPacket(ref ep, ref data, ref offset, ref length); return data[..length]; }
        int Open(DirectPacketLayer layer, byte[] sealedPacket) { var data = sealedPacket.ToArray(); int length = data.Length; var ep = peer; layer.ProcessInboundPacket(ref ep, ref data, ref length); return length; }

        var first = Seal(guest, Encoding.ASCII.GetBytes("ciao"));
        Assert.Equal(4, Open(host, first));
        // A packet opened a second time gives 0. So does a packet the guest sealed itself when
        // opened at the guest, and a sealed packet with one bit flipped in its last byte.
        Assert.Equal(0, Open(host, first));
        Assert.Equal(0, Open(guest, Seal(guest, [1, 2])));
        var tampered = Seal(guest, [1, 2, 3]); tampered[^1] ^= 1;
        Assert.Equal(0, Open(host, tampered));
        // late is sealed before 70 newer packets, which the host opens first. Once it falls 70
        // behind the newest, the host refuses it.
        var late = Seal(guest, [9]);
        for (int i = 0; i < 70; i++) Open(host, Seal(guest, [7]));
        Assert.Equal(0, Open(host, late));
    }

    [Fact]
    public void ReflectorAnswerGivesTheReflectedAddressAndIsDropped()
    {
        IPEndPoint? seen = null;
        var reflector = new IPEndPoint(IPAddress.Loopback, 38443);
        using var layer = new DirectPacketLayer(RandomNumberGenerator.GetBytes(32), true, reflector, e => seen = e);
        var answer = new byte[97];
        var probe = DirectProbe.Request(layer.ProbeNonce);
        probe.CopyTo(answer, 1);
        answer[41] = 1; answer[42] = 4;
        IPAddress.Parse("127.0.0.1").MapToIPv6().GetAddressBytes().CopyTo(answer, 43);
        answer[59] = 0xC3; answer[60] = 0x50;
        int length = answer.Length; var from = reflector;
        layer.ProcessInboundPacket(ref from, ref answer, ref length);
        Assert.Equal(0, length);
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, 50000), seen);
    }

    [Fact]
    public void ScreenUpdatesMustStayInsideTheScreenAndAResetIsOneFullTile()
    {
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xD9];
        Assert.Equal(16 + 20 + 4, new ScreenUpdate(100, 100, true, [new(0, 0, 100, 100, jpeg)]).Encode().Length);
        Assert.Throws<InvalidDataException>(() => new ScreenUpdate(100, 100, true, [new(0, 0, 50, 100, jpeg)]).Encode());
        Assert.Throws<InvalidDataException>(() => new ScreenUpdate(100, 100, false, [new(60, 0, 50, 10, jpeg)]).Encode());
        Assert.Throws<InvalidDataException>(() => new ScreenUpdate(4096, 4096, false, [new(0, 0, 10, 10, jpeg)]).Encode());
    }

    [Fact]
    public void FileCopiesAreLimitedInCountSizeAndNames()
    {
        // Validate refuses 101 files with that exact message, two files of 300,000,000 bytes each,
        // and two names that differ only in letter case. ValidName refuses "con .txt" and a name
        // containing a slash, and accepts an ordinary name.
        Assert.Equal("Selezionare da 1 a 100 file.", Assert.Throws<InvalidDataException>(() => FileTransfer.Validate([.. Enumerable.Range(0, 101).Select(i => new ClipboardFile($"f{i}.txt", 1))])).Message);
        Assert.Throws<InvalidDataException>(() => FileTransfer.Validate([new("a.bin", 300_000_000), new("b.bin", 300_000_000)]));
        Assert.Throws<InvalidDataException>(() => FileTransfer.Validate([new("a.txt", 1), new("A.TXT", 1)]));
        Assert.False(FileTransfer.ValidName("con .txt"));
        Assert.False(FileTransfer.ValidName("a/b.txt"));
        Assert.True(FileTransfer.ValidName("relazione.pdf"));
    }

    [Fact]
    public void ReceivedFilesTakeBlocksInOrderAndCheckTheHash()
    {
        // Two rounds share one temporary root. In the first, writing from position 3 before
        // position 0 throws, and finishing with a hash that does not match the content throws. In
        // the second, an in-order write, the content's real SHA-256 as uppercase hex, Commit and
        // Complete give a path whose bytes equal the content.
        var root = Directory.CreateTempSubdirectory("pelsavel-rx").FullName;
        byte[] content = Encoding.UTF8.GetBytes("contenuto");
        using (var files = new ReceivedFiles(root, [new("a.txt", content.Length)]))
        {
            Assert.Throws<InvalidDataException>(() => files.Write(0, 3, content.AsSpan(3)));
            files.Write(0, 0, content);
            Assert.Throws<InvalidDataException>(() => files.FinishFile(0, new string('0', 64)));
        }
        using (var files = new ReceivedFiles(root, [new("a.txt", content.Length)]))
        {
            files.Write(0, 0, content);
            files.FinishFile(0, Convert.ToHexString(SHA256.HashData(content)));
            files.Commit();
            Assert.Equal(content, File.ReadAllBytes(files.Complete()[0]));
        }
    }

    [Fact]
    public void UpdateManifestsNeedTheSignatureTheComponentAndAValidVersion()
    {
        using var key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/hub/updates-key.pem")));
        // Envelope signs the UTF-8 payload with SHA-256 and PKCS#1 v1.5 padding and stores the
        // signature as base64. Payload serializes an UpdatePackage with size 10 and a 64-character
        // hash of 'a'.
        byte[] Envelope(string payload, RSA signer) => Wire.Serialize(new UpdateEnvelope(payload,
            Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))));
        string Payload(string component, string version) => Encoding.UTF8.GetString(Wire.Serialize(new UpdatePackage(component, version, 10, new string('a', 64))));

        // Verify returns the package for the matching component and version. It throws
        // InvalidDataException for another component or for "1.02.3", and CryptographicException
        // when the signature comes from an unrelated 2048-bit key.
        Assert.Equal("1.2.3", AppUpdates.Verify(Envelope(Payload("cliente-win", "1.2.3"), key), "cliente-win").Version);
        Assert.Throws<InvalidDataException>(() => AppUpdates.Verify(Envelope(Payload("tecnico-win", "1.2.3"), key), "cliente-win"));
        Assert.Throws<InvalidDataException>(() => AppUpdates.Verify(Envelope(Payload("cliente-win", "1.02.3"), key), "cliente-win"));
        using var stranger = RSA.Create(2048);
        Assert.Throws<CryptographicException>(() => AppUpdates.Verify(Envelope(Payload("cliente-win", "1.2.3"), stranger), "cliente-win"));
    }

    [Fact]
    public void QueueKeysAgreeOnlyForTheTicketsPairAndRotate()
    {
        using var host = new QueueKeyAgreement();
        using var technician = new QueueKeyAgreement();
        // The ticket's QueueContext carries both public keys. Both sides derive the same secret
        // for it, and a different one once only PairId changes. After Rotate, the host's new key
        // no longer matches the ticket, so Derive throws.
        var ticket = new RelayTicket("pair", "t", "Mario", "123456789", new QueueContext("req", host.PublicKey, technician.PublicKey, "mario"));
        Assert.Equal(host.Derive(ticket), technician.Derive(ticket));
        Assert.NotEqual(host.Derive(ticket), technician.Derive(ticket with { PairId = "other" }));
        var before = host.PublicKey;
        host.Rotate();
        Assert.NotEqual(before, host.PublicKey);
        Assert.Throws<InvalidDataException>(() => host.Derive(ticket));
    }

    [Fact]
    public void PhysicalConsentCountsOnlyARecentRealClickOrKey()
    {
        // Consent begins at 1000. A mouse event with 0x01 in its second argument does not confirm
        // at 1150. One without that flag at 1200 does not confirm at 2300, 1100 later. A key at
        // 2400 confirms at 2500, and a second Confirm fails, so one event confirms only once.
        var consent = new PhysicalConsentPolicy();
        consent.Begin(1000);
        consent.Mouse(0, 0x01, 0x0202, 1100, 1100);
        Assert.False(consent.Confirm(1150));
        consent.Mouse(0, 0, 0x0202, 1200, 1200);
        Assert.False(consent.Confirm(2300));
        consent.Keyboard(0, 0x0D, 0, 0x0100, 2400, 2400);
        Assert.True(consent.Confirm(2500));
        Assert.False(consent.Confirm(2500));
    }

    [Fact]
    public void MousePauseSwallowsOnlyPhysicalMouseUntilEscapeOrSixtySeconds()
    {
        // A 5-minute pause requested at 0 stops suppressing at 60,000, as the test name's sixty
        // seconds says. A mouse event with 0x01 in its second argument is never suppressed. At
        // 70,000 a new pause starts: 0x1B with 0x10 in its third argument leaves it paused, and
        // the same key with 0 there ends it.
        var policy = new MousePausePolicy();
        Assert.True(policy.TryPause(policy.Capture(), TimeSpan.FromMinutes(5), 0));
        Assert.True(policy.ShouldSuppressMouse(0, 0, 59_999));
        Assert.False(policy.ShouldSuppressMouse(0, 0x01, 100));
        Assert.False(policy.ShouldSuppressMouse(0, 0, 60_000));
        Assert.True(policy.TryPause(policy.Capture(), TimeSpan.FromSeconds(10), 70_000));
        policy.Keyboard(0, 0x1B, 0x10, 0x0100);
        Assert.True(policy.IsPaused(70_001));
        policy.Keyboard(0, 0x1B, 0, 0x0100);
        Assert.False(policy.IsPaused(70_002));
    }
}
