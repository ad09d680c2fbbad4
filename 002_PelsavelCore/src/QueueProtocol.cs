using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
namespace Pelsavel.Core;

/// <summary>Sent by a host immediately after joining a specific support queue.</summary>
/// <param name="Hostname">Workstation machine name.</param>
/// <param name="Platform">Operating-system description.</param>
/// <param name="ClientVersion">Client assembly version.</param>
/// <param name="LocalAddresses">Selected local unicast LAN addresses.</param>
/// <param name="PublicKey">P-256 public key used by the support-queue trust flow.</param>
public sealed record QueueHostHello(
    string Hostname,
    string Platform,
    string ClientVersion,
    string[] LocalAddresses,
    string PublicKey,
    /// <summary>Optional managed-device signature for this queue request.</summary>
    ManagedIdentity? Managed = null)
{
    /// <summary>Builds the normal workstation hello, including up to eight eligible LAN addresses.</summary>
    public static QueueHostHello Local(string publicKey)
    {
        string[] ips;
        // If interface enumeration fails, the hello is still sent, with an empty address list.
        try
        {
            // Distinct runs before Take, so an address reported by several interfaces uses one of
            // the eight slots. The eight kept follow the order in which interfaces are enumerated.
            ips = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => !IPAddress.IsLoopback(a) && a.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
                .Select(a => a.ToString()).Distinct().Take(8).ToArray();
        }
        catch (NetworkInformationException) { ips = []; }
        return new(Environment.MachineName, RuntimeInformation.OSDescription,
            typeof(QueueHostHello).Assembly.GetName().Version!.ToString(3), ips, publicKey);
    }
}

/// <summary>Hub-authored immutable context delivered only to the two queue participants.</summary>
public sealed record QueueContext(string RequestId, string HostPublicKey, string TechnicianPublicKey,
    string TechnicianUsername, bool IsJoin = false);

/// <summary>Technician request to speak to one named endpoint.</summary>
/// <param name="RequestId">Hub-issued request identifier.</param>
/// <param name="PublicKey">Technician P-256 public key.</param>
public sealed record QueueConnectRequest(string RequestId, string PublicKey);

/// <summary>A participant in the dedicated multi-slot support-queue topology.</summary>
public sealed record SupportParticipant(string PairId, string Username, string DisplayName, string State,
    bool ControlsInput = false);
