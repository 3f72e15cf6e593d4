namespace Rentator.App.Services;

/// <summary>
/// Immutable record with an auth request's id, token, verification URL and expiry time.
/// </summary>
public sealed record DesktopPortalAuthRequest(string RequestId, string RequestToken, string VerificationUrl, DateTimeOffset ExpiresAtUtc);
