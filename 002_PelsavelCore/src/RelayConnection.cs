/*
 * Connects this side to the relay server over HTTPS and secure WebSockets, and accepts the server
 * only while its certificate is within its dates and the SHA-256 of its public key matches the
 * configured pin. EndpointConfig is read from an embedded JSON resource and validated before
 * RelayConnection builds its HttpClient. The HttpClient handler and every socket share the same
 * pin check. The reboot calls POST to /api/reboot/{pair}/{action} with the ticket as bearer token.
 * ScreenUpdate checks a screen frame and serializes it to a binary layout, and Secrets creates and
 * compares tokens and eight-digit session passwords.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Pelsavel.Core
{
    public sealed record EndpointConfig(string ServerUrl, string CertificatePin)
    {
        public static EndpointConfig Load()
        {
            using Stream? s = typeof(EndpointConfig).Assembly
                .GetManifestResourceStream("Pelsavel.Endpoint.json");
            // Without the embedded Pelsavel.Endpoint.json resource, this falls back to a localhost
            // endpoint.
            return s is null
                ? new EndpointConfig("https://localhost:38443", "")
                : JsonSerializer.Deserialize(s, Wire.Type<EndpointConfig>())
                    ?? throw new InvalidDataException();
        }
        /// <summary>
        /// Refuses an address that is not https and a pin that is not 64 hex digits.
        /// </summary>
        public void Validate()
        {
            // Relative addresses and http addresses fail here. Socket later rewrites the scheme to
            // wss and keeps this host and port.
            if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidOperationException("Indirizzo del server non valido: usare un indirizzo https.");
            }
            // The property pattern also rejects a null pin.
            if (CertificatePin is not { Length: 64 } || !CertificatePin.All(Uri.IsHexDigit))
            {
                throw new InvalidOperationException("Impronta del certificato del server non valida: servono 64 cifre esadecimali.");
            }
        }
        /// <summary>
        /// Pins the key, not the whole certificate: the SubjectPublicKeyInfo is hashed, hex-encoded
        /// in upper case and compared in fixed time with the upper-cased pin. A lower-case pin
        /// therefore still matches, and so does a reissued certificate with the same key.
        /// </summary>
        public bool AcceptCertificate(X509Certificate? cert)
        {
            if (cert is null)
            {
                return false;
            }
            using X509Certificate2 certificate = new X509Certificate2(cert);
            DateTime now = DateTime.UtcNow;
            // NotBefore and NotAfter come back in local time, so both are converted to UTC before
            // comparing with UtcNow.
            return now >= certificate.NotBefore.ToUniversalTime() &&
                now <= certificate.NotAfter.ToUniversalTime() &&
                Secrets.FixedEquals(Convert.ToHexString(
                    SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo())),
                    CertificatePin.ToUpperInvariant());
        }
    }

    public sealed class RelayConnection : IDisposable
    {
        private readonly EndpointConfig config;
        private readonly HttpClient http;
        public RelayConnection(EndpointConfig config)
        {
            // Validation runs before anything is stored, so an invalid config never yields a
            // usable connection.
            config.Validate();
            this.config = config;
            HttpClientHandler h = new HttpClientHandler();
            h.ServerCertificateCustomValidationCallback =
                (_, c, _, _) => config.AcceptCertificate(c);
            // The 20-second timeout applies only to the reboot requests. The sockets are built
            // separately in Socket.
            http = new HttpClient(h)
            {
                BaseAddress = new Uri(config.ServerUrl),
                Timeout = TimeSpan.FromSeconds(20)
            };
        }
        /// <summary>
        /// Opens /ws/support with no bearer header and sends the hello as the first message. If
        /// that send fails, the socket is disposed; otherwise the caller owns it.
        /// </summary>
        public async Task<ClientWebSocket> QueueHost(QueueHostHello hello,
            CancellationToken ct)
        {
            ClientWebSocket socket = await Socket("/ws/support", null, ct);
            try
            {
                await Wire.SendJson(socket, hello, ct);
                return socket;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
        public async Task<ClientWebSocket> Relay(RelayTicket ticket,
            CancellationToken ct)
        {
            // The pair id goes into the path and the ticket into the Authorization header.
            return await Socket("/ws/relay/" + ticket.PairId, ticket.Ticket, ct);
        }
        public Task<RebootStatus> PrepareReboot(RelayTicket host,
            ManagedIdentity managed, CancellationToken ct)
        {
            return RebootStatusRequest(host.PairId, "prepare", host.Ticket,
                JsonContent.Create(new RebootPreparation(managed),
                Wire.Type<RebootPreparation>()), ct);
        }
        public Task DepartForReboot(RelayTicket host, CancellationToken ct)
        {
            return RebootNotice(host.PairId, "depart", host.Ticket, null, ct);
        }
        private async Task<RebootStatus> RebootStatusRequest(string id, string action,
            string bearer, HttpContent? content, CancellationToken ct)
        {
            using HttpResponseMessage response = await RebootRequest(id, action, bearer, content, ct);
            // A successful response with a JSON null body is turned into an error rather than a
            // null status.
            return await response.Content.ReadFromJsonAsync(Wire.Type<RebootStatus>(), ct)
                ?? throw new InvalidDataException("Stato riavvio assente.");
        }
        private async Task RebootNotice(string id, string action, string bearer,
            HttpContent? content, CancellationToken ct)
        {
            // Only success matters here, so the response is disposed at once without reading it.
            using (await RebootRequest(id, action, bearer, content, ct)) { }
        }
        /// <summary>
        /// On success the caller receives and disposes the response. On failure the response is
        /// disposed here and the server's error text, if readable, becomes the exception message.
        /// </summary>
        private async Task<HttpResponseMessage> RebootRequest(string id, string action,
            string bearer, HttpContent? content, CancellationToken ct)
        {
            using HttpRequestMessage request = new(HttpMethod.Post, "/api/reboot/" + id + "/" + action);
            // The depart call passes null, so it sends a POST with no body.
            if (content is not null)
            { request.Content = content; }
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
            HttpResponseMessage response = await http.SendAsync(request, ct);
            if (response.IsSuccessStatusCode)
            { return response; }
            using (response)
            {
                ErrorResponse? error = null;
                // An empty or non-JSON body gets the generic message.
                try { error = await response.Content.ReadFromJsonAsync(Wire.Type<ErrorResponse>(), ct); }
                catch (JsonException) { }
                throw new InvalidOperationException(error?.Error ?? "Richiesta rifiutata.");
            }
        }
        private async Task<ClientWebSocket> Socket(string path, string? ticket,
            CancellationToken ct)
        {
            ClientWebSocket socket = new ClientWebSocket();
            socket.Options.RemoteCertificateValidationCallback =
                (_, c, _, _) => config.AcceptCertificate(c);
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            if (ticket is not null)
            {
                socket.Options.SetRequestHeader("Authorization", "Bearer " + ticket);
            }
            UriBuilder uri = new UriBuilder(config.ServerUrl);
            uri.Scheme = "wss";
            uri.Path = path;
            try
            {
                await socket.ConnectAsync(uri.Uri, ct);
                return socket;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
        public void Dispose() { http.Dispose(); }
    }

    public sealed record ScreenTile(int X, int Y, int Width, int Height, byte[] Jpeg);

    public sealed record ScreenUpdate(int Width, int Height, bool Reset, ScreenTile[] Tiles)
    {
        /// <summary>
        /// Validate runs first. BinaryWriter writes little-endian Int32 values: width, height,
        /// reset as 1 or 0, tile count, then for each tile X, Y, width, height, JPEG length and the
        /// JPEG bytes.
        /// </summary>
        public byte[] Encode()
        {
            Validate();
            using MemoryStream memory = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(memory))
            {
                w.Write(Width);
                w.Write(Height);
                w.Write(Reset ? 1 : 0);
                w.Write(Tiles.Length);
                foreach (ScreenTile t in Tiles)
                {
                    w.Write(t.X);
                    w.Write(t.Y);
                    w.Write(t.Width);
                    w.Write(t.Height);
                    w.Write(t.Jpeg.Length);
                    w.Write(t.Jpeg);
                }
                // The 16 MiB cap is checked after every tile is written, on the whole encoded
                // size.
                if (memory.Length > 16 * 1024 * 1024)
                {
                    throw new InvalidDataException("Aggiornamento schermo troppo grande.");
                }
                return memory.ToArray();
            }
        }
        public void Validate()
        {
            // Each side must be 1 to 4096, and the area must be at most 9,000,000. For example,
            // 3840x2160 (8,294,400) passes and 4096x2304 (9,437,184) is refused.
            if (Width is < 1 or > 4096 || Height is < 1 or > 4096 ||
                (long)Width * Height > 9_000_000L || Tiles.Length is < 1 or > 256)
            {
                throw new InvalidDataException("Dimensioni schermo non valide.");
            }
            long covered = 0;
            foreach (ScreenTile tile in Tiles)
            {
                // The bounds are written as subtractions so that X plus width is never computed.
                // On a 1920-wide screen a 64-wide tile may start at X 1856 at most.
                if (tile.X < 0 || tile.Y < 0 || tile.Width < 1 || tile.Height < 1 ||
                    tile.X > Width - tile.Width || tile.Y > Height - tile.Height ||
                    tile.Jpeg.Length < 4)
                {
                    throw new InvalidDataException("Zona dello schermo non valida.");
                }
                covered += (long)tile.Width * tile.Height;
            }
            // Only the summed tile area is bounded. On a 100x100 screen, two 100x50 tiles pass and
            // a third throws.
            if (covered > (long)Width * Height)
            {
                throw new InvalidDataException("Troppe zone dello schermo.");
            }
            // A reset frame must be one tile that covers the whole screen from 0,0.
            if (Reset && (Tiles.Length != 1 || Tiles[0].X != 0 || Tiles[0].Y != 0 ||
                Tiles[0].Width != Width || Tiles[0].Height != Height))
            {
                throw new InvalidDataException("Schermata iniziale incompleta.");
            }
        }
    }

    public static class Secrets
    {
        /// <summary>
        /// Yields 64 upper-case hex characters, the form that FromHexString in Wrap and Unwrap
        /// decodes to 32 bytes.
        /// </summary>
        public static string Token()
        {
            byte[] bytes = RandomNumberGenerator.GetBytes(32);
            return Convert.ToHexString(bytes);
        }
        public static string SessionPassword()
        {
            // The range is 0 to 99,999,999, and D8 pads with leading zeros, so 42 becomes
            // 00000042.
            int value = RandomNumberGenerator.GetInt32(100_000_000);
            return value.ToString("D8", System.Globalization.CultureInfo.InvariantCulture);
        }
        public static string NormalizePassword(string? value)
        {
            // Strips whitespace and hyphens and upper-cases the rest. For example, "1234-5678 "
            // becomes 12345678, and null becomes an empty string.
            return new string((value ?? "")
                .Where(c => !char.IsWhiteSpace(c) && c != '-')
                .ToArray()).ToUpperInvariant();
        }
        public static string ValidateSessionPassword(string? value)
        {
            value = NormalizePassword(value);
            // IsAsciiDigit accepts only 0 to 9, so digits from other scripts fail.
            if (value.Length != 8 || value.Any(c => !char.IsAsciiDigit(c)))
            {
                throw new ArgumentException("Inserisci le 8 cifre comunicate dal cliente. Gli spazi sono facoltativi.");
            }
            return value;
        }
        /// <summary>
        /// Compares the UTF-8 bytes in time that does not depend on where they first differ.
        /// Strings of different byte lengths return false.
        /// </summary>
        public static bool FixedEquals(string a, string b)
        {
            byte[] x = Encoding.UTF8.GetBytes(a);
            byte[] y = Encoding.UTF8.GetBytes(b);
            return CryptographicOperations.FixedTimeEquals(x, y);
        }
    }
}
