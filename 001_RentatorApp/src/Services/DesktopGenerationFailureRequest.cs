/*
 * Immutable record for a failed generation, with error code, message and a cancellation flag.
 */
namespace Rentator.App.Services;

public sealed record DesktopGenerationFailureRequest(Guid NodeId, string LeaseToken, string ErrorCode, string ErrorMessage, bool Canceled);
