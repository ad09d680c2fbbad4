using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelsavel.Core;

/// <summary>Envelope firmato: Payload detiene il carico e Signature la sua firma.</summary>
public sealed record UpdateEnvelope(string Payload, string Signature);

/// <summary>Pacchetto descritto dal manifest verificato: componente, versione, dimensione in byte e SHA-256.</summary>
public sealed record UpdatePackage(
    string Component, string Version, long Bytes, string Sha256);

public static class AppUpdates
{
    /// <summary>Mappa il component pubblico sul nome dell&apos;unico file ricevibile; null rifiuta l&apos;input.</summary>
    public static string? Filename(string component) => component switch
    {
        "tecnico-win" => "PelsavelTecnico.exe",
        "cliente-win" => "PelsavelAssistenza.exe",
        "cliente-mac" => "PelsavelAssistenza-Mac.zip",
        _ => null
    };

    /// <summary>Accetta soltanto maggiore.minore.riparazione formato due punti, con zeri iniziali vietati fuori dallo zero isolato.</summary>
    public static bool VersionIsValid(string? text) => Version.TryParse(text, out var parsed)
        && parsed.Build >= 0 && parsed.Revision < 0 && parsed.ToString(3) == text;

    /// <summary>Avvia una copia più recente già scaricata oppure ne scarica una in background; un processo amministratore non si aggiorna.</summary>
    public static bool Start(string component, Version assembly, string[] args)
    {
        // Any command-line argument or unknown component disables updating.
        if (args.Length != 0 || Filename(component) == null) return false;
        try
        {
            using (var identity = WindowsIdentity.GetCurrent())
                if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return false;
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelsavel",
                "Aggiornamenti", component);
            Directory.CreateDirectory(root);
            var current = Version.Parse(assembly.ToString(3));
            // A missing, corrupt or unsigned local copy falls through to a fresh download.
            try { if (TryLaunch(root, component, current)) return true; } catch (Exception) { }
            _ = Task.Run(async () =>
            {
                // Failures are ignored. A completed download is only used on the next start.
                try { await Download(EndpointConfig.Load(), root, component, current); } catch (Exception) { }
            });
        }
        catch (Exception) { }
        // True is returned only when a newer copy was started, so the caller can exit.
        return false;
    }

    /// <summary>Avvia la copia verificata sotto i dati applicazione locali se superiore.</summary>
    internal static bool TryLaunch(string root, string component, Version current)
    {
        var index = Path.Combine(root, "latest.json");
        if (!File.Exists(index)) return false;
        var local = Verify(ReadManifest(index), component);
        // Only a strictly newer version is launched.
        if (Version.Parse(local.Version) <= current) return false;
        var directory = Path.Combine(root, local.Version);
        var path = Path.Combine(directory, Filename(component)!);
        // The handle stays open through Process.Start, so the checked file cannot be rewritten
        // between the hash check and the launch.
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (!Intact(file, local)) return false;
            // The macOS archive is verified but never started here.
            if (component == "cliente-mac") return false;
            using var proc = Process.Start(new ProcessStartInfo(path) { WorkingDirectory = directory, UseShellExecute = false });
            return proc != null;
        }
    }

    /// <summary>Legge, condividendo lettura ed eliminazione, un manifest tra 32 byte e otto kibibyte senza verificarne la firma.</summary>
    internal static byte[] ReadManifest(string path)
    {
        // FileShare.Delete lets Download replace latest.json while it is being read.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        if (file.Length < 32 || file.Length > 8192) throw new InvalidDataException("Manifest aggiornamento non valido.");
        var bytes = new byte[file.Length];
        file.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>Carica la chiave pubblica RSA dal certificato incorporato e verifica con essa il manifest.</summary>
    internal static UpdatePackage Verify(byte[] bytes, string component)
    {
        using var resource = typeof(AppUpdates).Assembly.GetManifestResourceStream("Pelsavel.Updates.cer")!;
        using var raw = new MemoryStream();
        resource.CopyTo(raw);
        using var certificate = X509CertificateLoader.LoadCertificate(raw.ToArray());
        // A certificate without an RSA key is rejected.
        using var publicKey = certificate.GetRSAPublicKey() ?? throw new CryptographicException();
        return Verify(bytes, component, publicKey);
    }

    /// <summary>Verifica la firma RSA del carico, poi componente, versione, dimensione e formato SHA-256.</summary>
    internal static UpdatePackage Verify(byte[] bytes, string component, RSA publicKey)
    {
        var envelope = JsonSerializer.Deserialize(bytes, Wire.Type<UpdateEnvelope>());
        if (envelope?.Payload is null || envelope.Signature is null) throw new InvalidDataException("Manifest aggiornamento non valido.");
        var payload = System.Text.Encoding.UTF8.GetBytes(envelope.Payload);
        if (!publicKey.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("Firma aggiornamento non valida.");
        var package = JsonSerializer.Deserialize(payload, Wire.Type<UpdatePackage>());
        if (package is null || package.Component != component || !VersionIsValid(package.Version) || package.Bytes < 1
            || package.Sha256 is not { Length: 64 } || !package.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Manifest aggiornamento non valido.");
        return package;
    }

    /// <summary>Confronta dimensione e SHA-256 del flusso con il pacchetto, prima di qualsiasi avvio locale.</summary>
    internal static bool Intact(FileStream file, UpdatePackage package)
        => file.Length == package.Bytes
        && CryptographicOperations.FixedTimeEquals(SHA256.HashData(file), Convert.FromHexString(package.Sha256));

    /// <summary>Scarica solo una versione autenticata più recente, lega il manifest all'eseguibile esatto e scrive ogni file finale in modo atomico.</summary>
    internal static async Task Download(EndpointConfig endpoint, string root, string component, Version current)
    {
        endpoint.Validate();
        // FileShare.None makes a second concurrent download fail here. That failure is swallowed
        // by the background task in Start.
        using var writer = new FileStream(Path.Combine(root, "download.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false,
            ServerCertificateCustomValidationCallback = (_, cert, _, _) => endpoint.AcceptCertificate(cert) })
        { BaseAddress = new Uri(endpoint.ServerUrl), MaxResponseContentBufferSize = 8192 };
        // One deadline covers the manifest and the package download together.
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(20));
        var ct = deadline.Token;
        var channel = "/api/updates/" + component + "/";
        var envelope = await http.GetByteArrayAsync(channel + "latest", ct);
        var package = Verify(envelope, component);
        var advertised = Version.Parse(package.Version);
        var index = Path.Combine(root, "latest.json");
        if (advertised <= current) return;
        if (File.Exists(index))
        {
            try
            {
                var local = Verify(ReadManifest(index), component);
                // && binds tighter than ||. Skip when the local copy is newer than advertised, or
                // when it has the same version but a different hash, so one signed build never
                // overwrites another under one version.
                if (Version.Parse(local.Version) > advertised || local.Version == package.Version
                    && !local.Sha256.Equals(package.Sha256, StringComparison.OrdinalIgnoreCase)) return;
            }
            // Un manifest locale manipolato non deve impedire di riparare la copia corrotta firmata dal server.
            catch (Exception ex) when (ex is InvalidDataException or CryptographicException or JsonException or FormatException) { }
        }
        var directory = Path.Combine(root, package.Version);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, Filename(component)!);
        var cached = false;
        // A file already matching the signed size and hash is reused without downloading.
        if (File.Exists(path))
        {
            using var local = File.OpenRead(path);
            cached = Intact(local, package);
        }
        var partial = path + ".download";
        if (!cached)
        {
            using var response = await http.GetAsync(channel + package.Version, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length is null and is rejected as well.
            if (response.Content.Headers.ContentLength != package.Bytes) throw new InvalidDataException();
            using var stream = await response.Content.ReadAsStreamAsync(ct);
            using (var output = new FileStream(partial, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                var buffer = new byte[65536];
                while (await stream.ReadAsync(buffer, ct) is var n && n > 0)
                {
                    // Checked before each write, so the partial file never grows past the signed
                    // size even if the body runs longer than Content-Length.
                    if (output.Position + n > package.Bytes) throw new InvalidDataException();
                    await output.WriteAsync(buffer.AsMemory(0, n), ct);
                }
                // SHA256.HashData reads from the current position, so the stream is rewound to
                // hash the whole file.
                output.Position = 0;
                if (!Intact(output, package)) throw new CryptographicException("Integrità aggiornamento non valida.");
                output.Flush(true);
            }
            // The final name only ever receives content that passed the size and hash check and
            // was flushed to disk.
            File.Move(partial, path, true);
        }
        // The manifest is replaced last, after its file is in place, so TryLaunch never finds a
        // newer manifest without its executable.
        await File.WriteAllBytesAsync(index + ".tmp", envelope, ct);
        File.Move(index + ".tmp", index, true);
    }
}

/// <summary>Interfaccia utente del client di assistenza.</summary>
public interface IAssistanceUi
{
    void Registered(string id, string password, DateTimeOffset expires);
    void Status(string message);
    void Connected(string technician);
    Task<bool> Consent(string technician, bool resume, CancellationToken ct);
    /// <summary>
    /// Null means the container does not offer the feature.
    /// </summary>
    IFileClipboard? Clipboard => null;
    ILocalMousePause? LocalMousePause => null;
    /// <summary>Informa il client sugli appunti in uso o rimossi; un'interfaccia vecchia o lockdown può usare il default vuoto.</summary>
    void ClipboardStatus(string message) { }
    ManagedIdentity? IdentifyManagedDevice(string publicKey) => null;
    Task<bool> ConsentManaged(string technician, CancellationToken ct) => Task.FromResult(false);
    /// <summary>Riavvia Windows; il default rifiuta con NotSupportedException.</summary>
    Task RestartWindows() => Task.FromException(new NotSupportedException());
    /// <summary>Informa il client che il server ha fissato l'elenco esatto dei partecipanti; contenitori vecchi possono usare il default vuoto.</summary>
    void Participants(SupportParticipant[] participants) { }
    /// <summary>Chiede il consenso a sospendere il mouse locale; il default nega.</summary>
    Task<bool> ConsentMousePause(string technician, CancellationToken ct) => Task.FromResult(false);
    /// <summary>Mostra lo stato del puntatore locale; contenitori vecchi possono ignorarlo.</summary>
    void MousePauseState(string state) { }
}

/// <summary>Indirizzo e porta di un candidato per la connessione diretta.</summary>
public sealed record DirectEndpoint(string Address, int Port);

/// <summary>Offerta di connessione diretta: chiave e candidati.</summary>
public sealed record DirectOffer(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] byte[] Key,
    DirectEndpoint[] Candidates);

/// <summary>Datagramma di sondaggio diretto riconosciuto prima di qualsiasi decodifica.</summary>
public static class DirectProbe
{
    public static bool IsProbe(ReadOnlySpan<byte> packet, bool response)
        => packet.Length == 97 && packet.Slice(1, 8).SequenceEqual("TNVPRB01"u8)
        && packet[41] == (response ? 1 : 0);

    /// <summary>Compone la richiesta di sondaggio con il nonce indicato.</summary>
    public static byte[] Request(byte[] nonce)
    {
        var datagram = new byte[96];
        "TNVPRB01"u8.CopyTo(datagram);
        // The nonce follows the eight-byte marker.
        nonce.CopyTo(datagram, 8);
        return datagram;
    }
}
