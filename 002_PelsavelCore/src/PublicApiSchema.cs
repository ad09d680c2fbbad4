/*
 * Declares immutable data shapes for requests and responses, plus a Problem class for error
 * details. None of them hold logic or shared state. The records are set whole through their
 * constructors and Problem through init-only setters, so no value changes after creation.
 */
using System.Text.Json.Serialization;

namespace Pelsavel.Core;

public sealed record EndpointConfigResponse(
    string? RelayWssUrl,
    string? PublicWebUrl,
    string? TermsUrl,
    string? PrivacyUrl);

/// <summary>
/// The two counts are plain ints, so when a missing value is deserialized it arrives as 0, and
/// callers cannot tell an absent value from zero.
/// </summary>
public sealed record PublicDeviceResponse(
    string? DeviceCode,
    string? UserCode,
    string? VerificationUri,
    string? VerificationUriComplete,
    string? BrowserCompletePath,
    string? UserCodePath,
    int ExpiresInSeconds,
    int IntervalSeconds);

/// <summary>
/// Only ClientInstanceId is marked nullable, but that marking is a compile-time hint and does not
/// stop a null from being passed in.
/// </summary>
public sealed record PublicDevicePollRequest(
    string DeviceCode,
    string? ClientInstanceId,
    string Hostname,
    string DeviceFingerprint,
    string AppVersion,
    string PublicKeyBase64url);

public sealed record PublicSupportSessionResponse(
    string Id,
    string Requester,
    string ViewerToken,
    int ClaimExpiresInSeconds);

/// <summary>
/// Nests the ConnectRequest beside the session Id so both travel as one value.
/// </summary>
public sealed record PublicClaimedSupportSession(
    string Id,
    ConnectRequest Connect);

public sealed record PublicChromeRunnerJoinLinkResponse(
    string BrowserUrl,
    string ConnectUrl,
    string RemoteInputUrl,
    string AgentProtocol,
    string AgentMinimumVersion,
    string SupportedAgentVersionsText,
    bool CanConnect);

public sealed record DsaNoticeRequest(
    string SurfaceId,
    string Message,
    string? IllegalContentExplanation,
    string? NoticeFullName,
    string? NoticeEmail,
    string? NoticeOrganisationName,
    string? ProductEvidenceJson,
    string? FactsAndExplanation,
    string? AccuracyOfClaims,
    bool GoodFaithDeclaration,
    string IllegalContentType,
    string Region,
    string OrganisationType,
    bool AccuracyDeclaration,
    bool RightsDeclaration,
    bool ProcessingDeclaration,
    bool HumanConfirmed,
    string? ClientInstanceId);

public sealed record DsaNoticeResponse(Guid NoticeId, bool Queued, string DffmReference);

/// <summary>
/// Each JsonPropertyName fixes the wire name, so the fields bind the same way whatever naming
/// policy the serializer uses.
/// </summary>
public sealed class Problem
{
    [JsonPropertyName("title")]
    public string? Title { get; init; }

    [JsonPropertyName("detail")]
    public string? Detail { get; init; }

    [JsonPropertyName("code")]
    public string? Code { get; init; }

    /// <summary>
    /// Nullable, so a field missing from the payload stays null instead of reading as false.
    /// </summary>
    [JsonPropertyName("upgradeRequired")]
    public bool? UpgradeRequired { get; init; }

    [JsonPropertyName("requiredAgentVersion")]
    public string? RequiredAgentVersion { get; init; }

    [JsonPropertyName("minimumAgentVersion")]
    public string? MinimumAgentVersion { get; init; }

    /// <summary>
    /// Null when the payload gives no wait time.
    /// </summary>
    [JsonPropertyName("retryAfterSeconds")]
    public int? RetryAfterSeconds { get; init; }
}
