namespace Pelsavel.Core;

/// <summary>
/// The three flags default to false and both trusted-device fields to null, so callers can leave
/// them out.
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

public sealed record ChangePasswordRequest(string NewPassword);

public sealed record MfaSetupResponse(string Secret, string OtpAuthUri);

public sealed record MfaVerifyRequest(string Otp, bool RememberDevice = false);

public sealed record ForgetDeviceRequest(string Token);

public sealed record RememberedDevice(string Token, DateTimeOffset Expires);
