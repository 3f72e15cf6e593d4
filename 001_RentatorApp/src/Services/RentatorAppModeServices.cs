/*
 * Declares immutable records for describing a generation model, summarizing a credit balance and
 * asking to reserve credits; being records, each compares by value.
 */
using System;
using System.Collections.Generic;

namespace Rentator.App.Services
{
    /// <summary>
    /// Per-second USD prices exist only for 720p and 1080p and may each be null.
    /// </summary>
    public sealed record DesktopGenerationModelDefinition(
        string Id,
        string Kind,
        string ProviderId,
        string Transport,
        string ModelId,
        string DisplayName,
        bool IsEnabled,
        bool IsDefault,
        IReadOnlyList<string> Resolutions,
        IReadOnlyList<int> DurationsSeconds,
        decimal? UsdPerSecond720p,
        decimal? UsdPerSecond1080p,
        bool SupportsImageReference,
        bool SupportsVideoExtension);

    /// <summary>
    /// Credits are whole numbers, and the update time carries its UTC offset.
    /// </summary>
    public sealed record DesktopCreditSummary(
        int BalanceCredits,
        int DefaultGrantCredits,
        DateTimeOffset UpdatedAtUtc);

    /// <summary>
    /// Only ProviderId and Operation are required; every other field defaults to null, so callers
    /// set just the sizing values their operation uses.
    /// </summary>
    public sealed record DesktopCreditReservationRequest(
        string ProviderId,
        string Operation,
        string? Model = null,
        string? UnitKind = null,
        decimal? Units = null,
        int? DurationSeconds = null,
        int? Width = null,
        int? Height = null,
        string? Resolution = null,
        int? OutputCount = null,
        int? MaxTokens = null,
        int? InputCharacters = null,
        string? IdempotencyKey = null,
        string? Description = null,
        IReadOnlyDictionary<string, string?>? Metadata = null);
}
