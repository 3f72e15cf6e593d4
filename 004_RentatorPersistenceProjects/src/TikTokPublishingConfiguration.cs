/*
 * Immutable records carry TikTok publishing settings, a connection-status snapshot, OAuth start
 * data, upload progress and draft publish results. The snapshot factories leave the open ID, scope
 * and both token expiries null.
 */
using System;

namespace Rentator.Persistence.Projects;

public sealed record TikTokPublishingConfiguration(
    string ClientKey,
    string ClientSecret,
    string PortalBaseUrl,
    string Scope)
{
    /// <summary>
    /// True only when both key and secret contain non-whitespace text; PortalBaseUrl and Scope are
    /// not checked.
    /// </summary>
    public bool IsConfigured
        => !string.IsNullOrWhiteSpace(this.ClientKey) &&
            !string.IsNullOrWhiteSpace(this.ClientSecret);
}

public sealed record TikTokConnectionSnapshot(
    bool IsConfigured,
    bool IsConnected,
    string? OpenId,
    string? Scope,
    string Detail,
    DateTimeOffset? AccessTokenExpiresAtUtc,
    DateTimeOffset? RefreshTokenExpiresAtUtc,
    string PortalBaseUrl)
{
    /// <summary>
    /// Both IsConfigured and IsConnected are false; only detail and portal URL are kept.
    /// </summary>
    public static TikTokConnectionSnapshot NotConfigured(string detail, string portalBaseUrl)
        => new(false, false, null, null, detail, null, null, portalBaseUrl);

    /// <summary>
    /// Credentials exist but no account is linked: IsConfigured is true, IsConnected false.
    /// </summary>
    public static TikTokConnectionSnapshot Disconnected(string detail, string portalBaseUrl)
        => new(true, false, null, null, detail, null, null, portalBaseUrl);
}

public sealed record TikTokOAuthStart(
    string AuthorizationUrl,
    string State,
    string PollToken,
    string CallbackUrl,
    DateTimeOffset ExpiresAtUtc);

public sealed record TikTokPublishProgress(
    double Progress,
    string Status);

public sealed record TikTokDraftPublishResult(
    string PublishId,
    string Status,
    string FailReason,
    string Message);
