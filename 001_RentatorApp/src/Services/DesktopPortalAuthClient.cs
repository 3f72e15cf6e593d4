/*
 * Immutable records that describe a desktop sign-in request's status and the session it yields,
 * along with the signed-in user.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Rentator.App.Services;

/// <summary>
/// ApprovedAtUtc and ConsumedAtUtc are nullable, while ExpiresAtUtc is always present.
/// </summary>
public sealed record DesktopPortalAuthStatus(
    string RequestId,
    string Status,
    string DeviceName,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset? ApprovedAtUtc,
    DateTimeOffset? ConsumedAtUtc,
    string DesktopReturnUrl);

/// <summary>
/// Access and refresh tokens carry separate expiry times, so each must be checked on its own.
/// </summary>
public sealed record DesktopPortalSession(
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAtUtc,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAtUtc,
    DesktopPortalUser User);

public sealed record DesktopPortalUser(
    string Email,
    string DisplayName,
    string Role);
