// A stand-in for the Pelsavel hub server, for development and tests: options, certificate and pin,
// HTTP endpoints (queue, reboot, updates) and the UDP reflector of the direct path.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Pelsavel.Core;
using Pelsavel.Hub;

int port = 38443;
string? data = null, updates = null, keyPath = null;
for (int i = 0; i < args.Length; i++)
{
    string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
    switch (args[i])
    {
        case "--port": port = int.Parse(Next()); break;
        case "--data": data = Next(); break;
        case "--updates": updates = Next(); break;
        case "--update-key": keyPath = Next(); break;
        default:
            Console.Error.WriteLine("usage: Pelsavel.Hub [--port N] [--data DIR] [--updates DIR] [--update-key PEM]");
            return 2;
    }
}
var projectDir = typeof(Hub).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
    .FirstOrDefault(a => a.Key == "PelsavelHubProjectDir")?.Value;
data = Path.GetFullPath(data ?? Path.Combine(projectDir is not null && Directory.Exists(projectDir)
    ? projectDir : AppContext.BaseDirectory, "data"));
updates = Path.GetFullPath(updates ?? Path.Combine(data, "updates"));
keyPath = Path.GetFullPath(keyPath ?? Path.Combine(AppContext.BaseDirectory, "updates-key.pem"));
Directory.CreateDirectory(data);
Console.WriteLine($"data {data}");

// ---------------------------------------------------------------- certificate, pin, endpoint.json
var pfx = Path.Combine(data, "hub.pfx");
if (!File.Exists(pfx))
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    var now = DateTimeOffset.UtcNow;
    using var created = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(5));
    File.WriteAllBytes(pfx, created.Export(X509ContentType.Pfx));
    Console.WriteLine($"certificate created {pfx}");
}
else Console.WriteLine($"certificate loaded {pfx}");
var certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
var pin = Convert.ToHexString(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
var url = $"https://127.0.0.1:{port}";
var endpointFile = Path.Combine(data, "endpoint.json");
File.WriteAllBytes(endpointFile, Wire.Serialize(new EndpointConfig(url, pin)));
Console.WriteLine($"pin {pin}");
Console.WriteLine($"endpoint {endpointFile}");

// ---------------------------------------------------------------- update signing key
Console.WriteLine($"updates {updates}");
RSA? signer = null;
if (File.Exists(keyPath))
{
    signer = RSA.Create();
    signer.ImportFromPem(File.ReadAllText(keyPath));
    using var stream = typeof(AppUpdates).Assembly.GetManifestResourceStream("Pelsavel.Updates.cer");
    using var raw = new MemoryStream();
    stream?.CopyTo(raw);
    using var embedded = stream is null ? null : X509CertificateLoader.LoadCertificate(raw.ToArray());
    var matches = embedded?.GetRSAPublicKey()?.ExportSubjectPublicKeyInfo().AsSpan()
        .SequenceEqual(signer.ExportSubjectPublicKeyInfo()) == true;
    Console.WriteLine($"update-key {keyPath} matches-core-certificate={matches.ToString().ToLowerInvariant()}");
}
else Console.WriteLine($"update-key missing {keyPath}");

// ---------------------------------------------------------------- web server
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
var app = builder.Build();
app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(15) });

app.Map("/ws/support", Hub.HostSocket);
app.Map("/ws/technician", Hub.TechnicianSocket);
app.Map("/ws/relay/{pairId}", Hub.Relay);

app.MapGet("/api/support/queue", () => Results.Json(Hub.Snapshot(), Wire.Type<SupportQueueSnapshot>()));

IResult Error(int status, string text) => Results.Json(new ErrorResponse(text), Wire.Type<ErrorResponse>(), statusCode: status);

app.MapPost("/api/reboot/{pairId}/{action}", async (HttpContext ctx, string pairId, string action) =>
{
    if (action is not ("prepare" or "depart")) return Results.NotFound();
    var bearer = Hub.Bearer(ctx);
    if (bearer is null) return Error(401, "Autorizzazione mancante.");
    var (valid, host) = Hub.CheckTicket(pairId, bearer);
    if (!valid) return Error(401, "Autorizzazione non valida.");
    if (!host) return Error(403, "Solo il cliente di questa sessione può chiedere il riavvio.");
    if (action == "depart")
    {
        Hub.Log($"depart {pairId}");
        return Results.NoContent();
    }
    RebootPreparation? preparation = null;
    try { preparation = await JsonSerializer.DeserializeAsync(ctx.Request.Body, Wire.Type<RebootPreparation>()); }
    catch (JsonException) { }
    if (preparation?.Managed is null) return Error(400, "Richiesta di riavvio non valida.");
    // No device is enrolled with this stand-in, so there is nothing to check the identity against.
    Hub.Log($"reboot-prepare pair={pairId} refused=not-enrolled");
    return Error(403, "Dispositivo gestito non registrato.");
});

app.MapGet("/api/updates/{component}/latest", (string component) =>
{
    var file = AppUpdates.Filename(component);
    var folder = Path.Combine(updates, component);
    var best = file is null || !Directory.Exists(folder) ? null : Directory.GetDirectories(folder)
        .Select(d => Path.GetFileName(d)).Where(v => AppUpdates.VersionIsValid(v) && File.Exists(Path.Combine(folder, v!, file)))
        .MaxBy(v => Version.Parse(v!));
    if (best is null) return Results.NotFound();
    if (signer is null) return Error(500, "Chiave di firma degli aggiornamenti assente.");
    var path = Path.Combine(folder, best, file!);
    byte[] hash;
    long length;
    using (var stream = File.OpenRead(path)) { length = stream.Length; hash = SHA256.HashData(stream); }
    var payload = Encoding.UTF8.GetString(Wire.Serialize(new UpdatePackage(component, best, length,
        Convert.ToHexStringLower(hash))));
    var signature = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256,
        RSASignaturePadding.Pkcs1));
    Hub.Log($"update served component={component} version={best} manifest bytes={length}");
    return Results.Json(new UpdateEnvelope(payload, signature), Wire.Type<UpdateEnvelope>());
});

app.MapGet("/api/updates/{component}/{version}", (string component, string version) =>
{
    var file = AppUpdates.Filename(component);
    if (file is null || !AppUpdates.VersionIsValid(version)) return Results.NotFound();
    var path = Path.Combine(updates, component, version, file);
    if (!File.Exists(path)) return Results.NotFound();
    Hub.Log($"update served component={component} version={version} file bytes={new FileInfo(path).Length}");
    return Results.File(path, "application/octet-stream", file);
});

// ---------------------------------------------------------------- UDP reflector
using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
_ = Task.Run(async () =>
{
    while (true)
    {
        UdpReceiveResult received;
        try { received = await udp.ReceiveAsync(); }
        catch (SocketException) { continue; }
        catch (ObjectDisposedException) { return; }
        var probe = received.Buffer;
        if (!DirectProbe.IsProbe(probe, false)) continue;
        var reply = new byte[97];
        // Header byte, marker and nonce come back as they were; then the address the probe came from.
        probe.AsSpan(0, 41).CopyTo(reply);
        reply[41] = 1;
        var from = received.RemoteEndPoint;
        reply[42] = (byte)(from.Address.AddressFamily == AddressFamily.InterNetwork || from.Address.IsIPv4MappedToIPv6 ? 4 : 6);
        from.Address.MapToIPv6().GetAddressBytes().CopyTo(reply, 43);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(59), (ushort)from.Port);
        try { await udp.SendAsync(reply, from); }
        catch (SocketException) { continue; }
        Hub.Log($"probe answered from={from}");
    }
});

Console.WriteLine($"listening {url} udp 127.0.0.1:{port}");
await app.RunAsync();
return 0;
