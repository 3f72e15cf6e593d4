/*
 * Immutable positional records carry a worker node's registration, its stored state, heartbeat
 * request and reply, and job claim, with value-based equality.
 */
namespace Rentator.App.Services
{
    public sealed record DesktopGenerationNodeRegistration(
        string DeviceId,
        string DisplayName,
        string AppVersion,
        IReadOnlyList<string> Capabilities,
        IReadOnlyList<DesktopGenerationMediaCatalog>? MediaCatalogs = null);

    public sealed record DesktopGenerationMediaCatalog(
        string Id,
        string DisplayName);

    public sealed record DesktopGenerationNode(
        Guid Id,
        string DeviceId,
        string DisplayName,
        string AppVersion,
        IReadOnlyList<string> Capabilities,
        string Status,
        bool IsEnabled,
        DateTimeOffset? LastSeenAtUtc,
        DateTimeOffset? LastJobAtUtc,
        DateTimeOffset CreatedAtUtc,
        DateTimeOffset UpdatedAtUtc);

    /// <summary>
    /// ActiveJobId is nullable, so a heartbeat can be sent with no job.
    /// </summary>
    public sealed record DesktopGenerationHeartbeatRequest(
        Guid NodeId,
        string Status,
        Guid? ActiveJobId);

    /// <summary>
    /// CancelRequested and IsEnabled come back on each heartbeat reply.
    /// </summary>
    public sealed record DesktopGenerationHeartbeat(
        bool IsEnabled,
        bool CancelRequested,
        DateTimeOffset ServerTimeUtc);

    public sealed record DesktopGenerationJobClaimRequest(
        Guid NodeId);
}
