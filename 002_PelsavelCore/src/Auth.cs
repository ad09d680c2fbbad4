/*
 * Immutable request and response records for login, password change, multi-factor setup and
 * verification, and remembered devices; they only carry data.
 */
namespace Pelsavel.Core;

public sealed record LoginRequest(
    string Username,
    string Password,
    string? Otp = null,
    string? TrustedDevice = null);

/// <summary>
/// Flags default to false and device fields to null, so a plain successful login sets only token,
/// name and expiry.
/// </summary>
public sealed record LoginResponse(
    string Token,
    string DisplayName,
    DateTimeOffset Expires,
    bool PasswordChangeRequired = false,
    bool MfaRequired = false,
    bool MfaEnrollmentRequired = false,
    string? TrustedDeviceToken = null,
    DateTimeOffset? TrustedUntil = null);

public sealed record ChangePasswordRequest(
    string CurrentPassword,
    string RequestedPassword);

public sealed record MfaSetupResponse(
    string Token,
    string ManualCode,
    string OtpAuthUri,
    IReadOnlyList<string> RecoveryCodes,
    DateTimeOffset Expires);

public sealed record MfaVerifyRequest(
    string Code,
    string? TrustedDevice = null);

/// <summary>
/// Code defaults to null, so the request may be sent without one.
/// </summary>
public sealed record ForgetDeviceRequest(string? Code = null);

public sealed record RememberedDevice(
    string PublicId,
    DateTimeOffset CreatedUtc,
    DateTimeOffset LastSeenUtc,
    DateTimeOffset ExpiresUtc,
    bool Current);
