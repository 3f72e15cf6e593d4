/*
 * Immutable records describing the outcome of a desktop generation run: scene count, duration and
 * per-platform copy text, plus an optional plan, media assets and publish details. Each media
 * asset carries its file metadata and optional candidate rank, score and time range.
 */
namespace Rentator.App.Services;

/// <summary>
/// Trailing parameters default to null, so a result can be built with only the counts and copy
/// text.
/// </summary>
public sealed record DesktopGenerationResult(
    int SceneCount,
    double DurationSeconds,
    string TikTokCopy,
    string FacebookCopy,
    RemoteGenerationPlan? Plan = null,
    IReadOnlyList<DesktopGenerationMediaAsset>? Media = null,
    string? PublishId = null,
    string? PublishStatus = null,
    string? PublishMessage = null);

/// <summary>
/// Bytes is nullable, so an asset can be recorded without a known size.
/// </summary>
public sealed record DesktopGenerationMediaAsset(
    string Id,
    string Kind,
    string Label,
    string Prompt,
    string Status,
    string Detail,
    string? SceneId,
    string? MessageId,
    string Source,
    string CatalogId,
    string FileName,
    string ContentType,
    long? Bytes,
    string? Url = null,
    int? CandidateRank = null,
    double? CandidateScore = null,
    double? CandidateStartSeconds = null,
    double? CandidateEndSeconds = null,
    string? CandidateVideoName = null);
