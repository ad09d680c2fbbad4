/*
 * Plain data shapes for the messages exchanged with the relay: signed relay tickets, host events
 * and notices, update envelopes that carry a package plus an Hmac field, and the reboot prepare,
 * confirm and status exchange. Each type holds only init-only properties, so a value is fixed once
 * the object is built. String fields default to the empty string rather than null, except the
 * nullable Error fields. Several types set Version from RelayAuthority.ProtocolVersion unless the
 * caller supplies one.
 */
namespace Pelsavel.Core.Services.Remote;

internal sealed class RelayTicket
{
    /// <summary>
    /// When Version is not set, it takes the shared protocol version at construction.
    /// </summary>
    public int Version { get; init; } = RelayAuthority.ProtocolVersion;
    public long Issued { get; init; }
    /// <summary>
    /// Issued and Expires are plain long values, and nothing here requires Expires to be later than
    /// Issued.
    /// </summary>
    public long Expires { get; init; }
    public string PairId { get; init; } = "";
    public string Role { get; init; } = "";
    public string ClientId { get; init; } = "";
    public string Signature { get; init; } = "";
}

internal sealed class HostEvent
{
    public int Version { get; init; } = RelayAuthority.ProtocolVersion;
    public string Type { get; init; } = "";
    public string PairId { get; init; } = "";
    public string Reason { get; init; } = "";
}

internal sealed class HostNotice
{
    public int Version { get; init; } = RelayAuthority.ProtocolVersion;
    public string Type { get; init; } = "";
    /// <summary>
    /// Bulletin is nullable, so a notice can arrive without one, and readers must check for null
    /// before using it.
    /// </summary>
    public SecurityBulletin? Bulletin { get; init; }
}

internal sealed class UpdateEnvelope
{
    public int Version { get; init; } = RelayAuthority.ProtocolVersion;
    public string Kind { get; init; } = "";
    /// <summary>
    /// Update is nullable, while Kind and Hmac fall back to empty strings when omitted.
    /// </summary>
    public UpdatePackage? Update { get; init; }
    public string Hmac { get; init; } = "";
}

internal sealed class UpdatePackage
{
    public string Id { get; init; } = "";
    public string Platform { get; init; } = "";
    /// <summary>
    /// This Version is a free-form string, unlike the int protocol Version on the envelope that
    /// carries the package.
    /// </summary>
    public string Version { get; init; } = "";
    public string Url { get; init; } = "";
    public string Sha256 { get; init; } = "";
    /// <summary>
    /// Size and Created are longs, so sizes beyond the int range still fit.
    /// </summary>
    public long Size { get; init; }
    public long Created { get; init; }
    public bool Required { get; init; }
}

internal sealed class RebootPreparation
{
    public string Reason { get; init; } = "";
    public string Nonce { get; init; } = "";
    public long ConfirmationExpires { get; init; }
    public string Message { get; init; } = "";
    public string Hmac { get; init; } = "";
}

internal sealed class RebootConfirmation
{
    public string PairId { get; init; } = "";
    /// <summary>
    /// This Nonce mirrors the Nonce field of RebootPreparation and is sent along with the pair's
    /// PairId.
    /// </summary>
    public string Nonce { get; init; } = "";
}

internal sealed class RebootStatus
{
    public bool Confirmed { get; init; }
    public bool Scheduled { get; init; }
    public long Deadline { get; init; }
    /// <summary>
    /// A null Error, rather than an empty string, marks absence here and in the other nullable
    /// Error fields.
    /// </summary>
    public string? Error { get; init; }
}

internal sealed class RebootWebSession
{
    public bool Requested { get; init; }
    public bool Scheduled { get; init; }
    public long Deadline { get; init; }
    public string? Error { get; init; }
}

internal sealed class RelayResponse
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
}

internal sealed class SecurityBulletin
{
    public string Id { get; init; } = "";
    public string Message { get; init; } = "";
}
