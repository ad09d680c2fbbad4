/*
 * Runs framed packets over a WebSocket inside TLS authenticated with SRP. Both sides build the
 * same SRP identity from relay ticket ids and use either the session password or a 32-byte queue
 * secret as the SRP password; the host acts as TLS server. Packets are a kind byte, a big-endian
 * length and the payload, with writes serialized by a lock. Read loops past direct-offer and
 * direct-answer messages: the non-host starts with OfferDirect, the host answers with its
 * candidates, and the transport falls back to the relay after 7 s unless a direct route is active.
 * ConfigureDirect must run before any direct message arrives, or that message throws.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace Pelsavel.Core;

public sealed class SecureChannel:IDisposable
{
 readonly WebSocketByteStream transport;readonly TlsProtocol protocol;
 readonly object writeGate=new();readonly CancellationTokenSource directLifetime=new();
 readonly Stream stream;
 /// <summary>
 /// A 0/1 flag set with Interlocked so Dispose runs once; Send checks it under writeGate so no
 /// write starts after disposal.
 /// </summary>
 int disposed;
 EndpointConfig? directConfig;
 bool directHost;
 bool allowLoopback;
 /// <summary>
 /// A 0/1 guard claimed by either OfferDirect or an incoming offer, so each channel negotiates at
 /// most once; a second attempt throws.
 /// </summary>
 int directStarted;
 DirectPath? directPath;
 public bool DirectConfigured=>directConfig is not null;
 public void ConfigureDirect(EndpointConfig config,bool host,Action<string?> routeChanged,bool allowLoopbackForTests=false)
 {directConfig=config;directHost=host;allowLoopback=allowLoopbackForTests;transport.RouteChanged=routeChanged;}
 async Task<DirectPath> CreateDirect(byte[] key)
 {
  var server=new Uri(directConfig!.ServerUrl);
  var addresses=await Dns.GetHostAddressesAsync(server.DnsSafeHost,directLifetime.Token);
  // Prefers an IPv4 address of the relay server's host; an empty result makes First throw, which
  // Negotiate catches by falling back.
  var address=addresses.FirstOrDefault(a=>a.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork)??addresses.First();
  var path=new DirectPath(key,directHost,new IPEndPoint(address,server.Port),transport.ReceiveTransport,transport.Activate,transport.FallBack,directLifetime.Token,allowLoopback);
  // Stored so a later direct-answer can call Connect on it and Dispose can release it.
  directPath=path;transport.Attach(path);return path;
 }
 bool HandleDirect(SessionMessage message)
 {
  // Any other message returns false so Read hands it to the caller.
  if(message.Type is not("direct-offer"or"direct-answer"))return false;
  if(directConfig is null)throw new InvalidDataException("Collegamento diretto non autorizzato.");
  var offer=message.Direct??throw new InvalidDataException();
  // At most 8 candidates are accepted from the peer.
  if(offer.Candidates is null||offer.Candidates.Length>8)throw new InvalidDataException();
  if(message.Type=="direct-offer")
  {
   // Only the host accepts offers, the key must be 32 bytes, and only once; Negotiate runs on the
   // thread pool so Read is not blocked by DNS and the 7 s wait.
   if(!directHost||offer.Key?.Length!=32||Interlocked.CompareExchange(ref directStarted,1,0)!=0)throw new InvalidDataException();
   _=Task.Run(()=>Negotiate(offer.Key,offer.Candidates));
  }
  else
  {
   if(directHost)throw new InvalidDataException("Risposta diretta ricevuta dal ruolo cliente.");
   // An answer is only valid after this side's own Negotiate has created directPath.
   if(directPath is null)throw new InvalidDataException("Risposta diretta senza negoziazione.");
   if(offer.Key is not null)throw new InvalidDataException("Chiave inattesa nella risposta diretta.");
   directPath.Connect(offer.Candidates);
  }
  return true;
 }
 SecureChannel(WebSocketByteStream transport,TlsProtocol protocol){this.transport=transport;this.protocol=protocol;stream=protocol.Stream;}

/// <summary>Opens an end-to-end channel. <paramref name="host"/> accepts the client.</summary>
public static SecureChannel Open(ClientWebSocket socket,bool host,string password,RelayTicket ticket,CancellationToken ct)
{
 // The validated password's ASCII bytes become the SRP password; OpenCore zeroes them when it
 // finishes.
 var key=Encoding.ASCII.GetBytes(Secrets.ValidateSessionPassword(password));
 // The identity ties the handshake to this session and pair, so both sides must hold the same
 // ticket.
 var identity=Encoding.UTF8.GetBytes($"pelsavel-v2/{ticket.SessionId}/{ticket.PairId}");
 return OpenCore(socket,host,key,identity,ct);
}

public static SecureChannel OpenQueue(ClientWebSocket socket,bool host,byte[] secret,RelayTicket ticket,CancellationToken ct)
{
 if(secret.Length!=32||ticket.Queue is null)throw new InvalidDataException("Chiave automatica non valida.");
 var identity=Encoding.UTF8.GetBytes($"pelsavel-queue-v1/{ticket.Queue.RequestId}/{ticket.SessionId}/{ticket.PairId}");
 // The secret is copied because OpenCore zeroes its key, leaving the caller's array intact.
 return OpenCore(socket,host,secret.ToArray(),identity,ct);
}

static SecureChannel OpenCore(ClientWebSocket socket,bool host,byte[] key,byte[] identity,CancellationToken ct)
{
 // Aborts the socket if the handshake takes longer than 20 s; the timer is disposed on return, so
 // it covers only the handshake.
 using var watchdog=new Timer(_=>socket.Abort(),null,TimeSpan.FromSeconds(20),Timeout.InfiniteTimeSpan);
 var transport=new WebSocketByteStream(socket,ct);
 try
 {
 var crypto=new BcTlsCrypto(new SecureRandom());
 if(host)
 {
  var protocol=new TlsServerProtocol(transport);
  var cryptoConfig=new TlsSrpConfig();cryptoConfig.SetExplicitNG([Group.N,Group.G]);
  // A fresh salt per session; the verifier is derived from salt, identity and key, and the key is
  // zeroed afterwards.
  var salt=RandomNumberGenerator.GetBytes(32);
  var verifier=crypto.CreateSrp6VerifierGenerator(cryptoConfig).GenerateVerifier(salt,identity,key);
  protocol.Accept(new Server(crypto,new Identity(identity,new TlsSrpLoginParameters(identity,cryptoConfig,verifier,salt))));
  return new SecureChannel(transport,protocol);
 }
 var client=new TlsClientProtocol(transport);
 client.Connect(new Client(crypto,identity,key));
 return new SecureChannel(transport,client);
 }
 catch{transport.Dispose();throw;}
 finally{CryptographicOperations.ZeroMemory(key);}
}

/// <summary>
/// Reads the next packet. Direct-path messages are handled here and never returned.
/// </summary>
public Packet Read()
{
 Span<byte> header=stackalloc byte[5];
 for(;;)
 {
  // The header is the kind byte and a big-endian length; an unknown kind or a length past the
  // kind's limit fails before the payload is read.
  stream.ReadExactly(header);
  var kind=(PacketKind)header[0];var length=BinaryPrimitives.ReadInt32BigEndian(header[1..]);
  // For example header 02 00 50 00 00 is a Frame of 5,242,880 bytes, exactly its limit, and is
  // accepted; one byte more is rejected.
  if(length<0||length>PacketLimit(kind))throw new InvalidDataException("Pacchetto troppo grande.");
  var packet=new Packet(kind,new byte[length]);stream.ReadExactly(packet.Data);
  if(kind!=PacketKind.Message||!HandleDirect(packet.As<SessionMessage>()))return packet;
 }
}

/// <summary>
/// The offering side's start of the direct path: sends a fresh key with this side's candidates and
/// falls back to the relay when no direct route is up after 7 s or any step fails.
/// </summary>
public Task OfferDirect()
{
 if(directConfig is null||directHost||Interlocked.CompareExchange(ref directStarted,1,0)!=0)throw new InvalidOperationException("Collegamento diretto non disponibile.");
 return Negotiate(RandomNumberGenerator.GetBytes(32),null);
}

/// <summary>
/// Both sides' start of the direct path: an offer carries the key with this side's candidates; an
/// answer (to an offer's candidates) carries only the candidates and connects to the offer's.
/// </summary>
async Task Negotiate(byte[] key,DirectEndpoint[]? offered)
{
 // An offer (offered null) sends the key with the candidates; an answer sends no key and connects
 // to the offered candidates. If Dispose cancels the wait, the cancellation lands in catch and
 // falls back.
 try{var path=await CreateDirect(key);var candidates=await path.Candidates();SendJson(PacketKind.Message,new SessionMessage(offered is null?"direct-offer":"direct-answer",Direct:new DirectOffer(offered is null?key:null!,candidates)));if(offered is not null)path.Connect(offered);await Task.Delay(7000,directLifetime.Token);if(!transport.IsDirect)transport.FallBack();}
 catch(Exception){transport.FallBack();}
 finally{CryptographicOperations.ZeroMemory(key);}
}

public void SendJson(PacketKind kind,object value)=>Send(kind,Wire.Serialize(value));
public void Send(PacketKind kind,byte[] payload)
{
 // Size is checked before taking the lock; an unknown kind throws from PacketLimit.
 if(payload.Length>PacketLimit(kind))throw new InvalidDataException("Pacchetto troppo grande.");
 lock(writeGate)
 {
  ObjectDisposedException.ThrowIf(disposed!=0,this);
  Span<byte> header=stackalloc byte[5];header[0]=(byte)kind;BinaryPrimitives.WriteInt32BigEndian(header[1..],payload.Length);
  stream.Write(header);stream.Write(payload);stream.Flush();
 }
}

static int PacketLimit(PacketKind kind)=>kind switch{
 PacketKind.Frame=>5*1024*1024,PacketKind.ScreenUpdate=>16*1024*1024,PacketKind.Clipboard=>128*1024,
 PacketKind.FileChunk=>32796,PacketKind.Authorized=>Math.Max(128*1024,32796)+33,PacketKind.Message or PacketKind.Input=>16*1024,
 _=>throw new InvalidDataException("Tipo di pacchetto non valido.")};

public void Dispose()
{
 if(Interlocked.Exchange(ref disposed,1)!=0)return;
 // Cancels pending direct waits before disposing the path and transport; errors from closing TLS
 // are ignored because the transport is already gone.
 directLifetime.Cancel();directPath?.Dispose();transport.Dispose();try{protocol.Close();}catch(Exception){}
}

static Srp6Group Group=>Srp6StandardGroups.rfc5054_3072;
/// <summary>
/// A single suite; both roles also demand extended master secret and encrypt-then-MAC, failing the
/// handshake otherwise.
/// </summary>
static int[] Suites=>[CipherSuite.TLS_SRP_SHA_WITH_AES_256_CBC_SHA];

sealed class Server(BcTlsCrypto crypto,TlsSrpIdentityManager identity):SrpTlsServer(crypto,identity)
{
 protected override int[] GetSupportedCipherSuites()=>Suites;
 public override bool RequiresExtendedMasterSecret()=>true;
 public override void ProcessClientExtensions(IDictionary<int,byte[]>? extensions)
 {if(!TlsExtensionsUtilities.HasEncryptThenMacExtension(extensions))throw new TlsFatalAlert(AlertDescription.handshake_failure);base.ProcessClientExtensions(extensions);}
}

sealed class Client(BcTlsCrypto crypto,byte[] identity,byte[] key):SrpTlsClient(crypto,identity,key)
{
 protected override int[] GetSupportedCipherSuites()=>Suites;
 public override bool RequiresExtendedMasterSecret()=>true;
 /// <summary>
 /// The client accepts only the 3072-bit group the server configures.
 /// </summary>
 public override TlsSrpConfigVerifier GetSrpConfigVerifier()=>new DefaultTlsSrpConfigVerifier([Group]);
 public override void ProcessServerExtensions(IDictionary<int,byte[]>? extensions)
 {if(!TlsExtensionsUtilities.HasEncryptThenMacExtension(extensions))throw new TlsFatalAlert(AlertDescription.handshake_failure);base.ProcessServerExtensions(extensions);}
}

sealed class Identity(byte[] identity,TlsSrpLoginParameters parameters):TlsSrpIdentityManager
{
 byte[] expected=identity;TlsSrpLoginParameters login=parameters;
 public TlsSrpLoginParameters GetLoginParameters(byte[] offered)
 {
  // Constant-time comparison; any other identity ends the handshake with unknown_psk_identity.
  if(!CryptographicOperations.FixedTimeEquals(expected,offered))throw new TlsFatalAlert(AlertDescription.unknown_psk_identity);
  return login;
 }
}
}
