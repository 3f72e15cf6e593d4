/*
 * Immutable records that carry provider credentials and a revisioned model configuration, each
 * stamped with UTC times.
 */
namespace Rentator.App.Services;

public sealed record DesktopProviderCredentialsResponse(
    DateTimeOffset SyncedAtUtc,
    IReadOnlyList<DesktopProviderCredential> Providers);

public sealed record DesktopProviderCredential(
    string ProviderId,
    string DisplayName,
    bool IsEnabled,
    DateTimeOffset UpdatedAtUtc,
    IReadOnlyDictionary<string, string> Secrets);

/// <summary>
/// Revision is a plain integer stored next to UpdatedAtUtc, and this record sets no ordering rule
/// between them.
/// </summary>
public sealed record DesktopGenerationConfigurationResponse(
    int Revision,
    DateTimeOffset UpdatedAtUtc,
    IReadOnlyList<DesktopGenerationModelDefinition> Models);
