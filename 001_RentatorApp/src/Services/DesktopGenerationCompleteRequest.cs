/*
 * Immutable record for a finished generation: node, lease token, output file name and result.
 */
namespace Rentator.App.Services;

public sealed record DesktopGenerationCompleteRequest(Guid NodeId, string LeaseToken, string FileName, DesktopGenerationResult Result);
