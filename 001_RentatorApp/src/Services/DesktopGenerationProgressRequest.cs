/*
 * Immutable record for a generation progress update: status, decimal progress, stage and message
 * per node and lease.
 */
namespace Rentator.App.Services;

public sealed record DesktopGenerationProgressRequest(Guid NodeId, string LeaseToken, string Status, decimal Progress, string Stage, string Message);
