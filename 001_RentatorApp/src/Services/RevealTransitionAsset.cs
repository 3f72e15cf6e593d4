namespace Rentator.App.Services;

/// <summary>
/// A built-in reveal/conceal matte from the reveal-transitions manifest. Paths are absolute; the
/// preview strip is a single row of <see cref="PreviewStripFrameCount"/> frames of
/// <see cref="PreviewStripFrameWidth"/> × <see cref="PreviewStripFrameHeight"/> pixels.
/// <see cref="Duration"/> is the matte video's length, <see cref="DefaultDuration"/> the length a
/// new reveal effect gets.
/// </summary>
public sealed record RevealTransitionAsset(
    string Id,
    string Name,
    string Category,
    string CategoryDisplayName,
    string VideoPath,
    string? PreviewPath,
    string? PreviewStripPath,
    int PreviewStripFrameWidth,
    int PreviewStripFrameHeight,
    int PreviewStripFrameCount,
    TimeSpan Duration,
    TimeSpan DefaultDuration,
    int Width,
    int Height,
    string MatteKind,
    bool SupportsReveal,
    bool SupportsConceal,
    string SourceResourceId,
    string SourceNote);
