namespace Rentator.App.Services;

/// <summary>
/// A built-in animated effect (an overlay video) from the effects-videos manifest. Paths are
/// absolute; the preview strip is a single row of <see cref="PreviewStripFrameCount"/> frames of
/// <see cref="PreviewStripFrameWidth"/> × <see cref="PreviewStripFrameHeight"/> pixels.
/// <see cref="BrowseCategory"/> groups several categories under one browse tab.
/// <see cref="AlphaMatteColor"/> is the background colour keyed out when the video has no alpha
/// channel of its own (empty when none).
/// </summary>
public sealed record EffectVideoAsset(
    string Id,
    string Name,
    string Category,
    string CategoryDisplayName,
    string BrowseCategory,
    string BrowseCategoryDisplayName,
    string VideoPath,
    string? PreviewPath,
    string? PreviewStripPath,
    int PreviewStripFrameWidth,
    int PreviewStripFrameHeight,
    int PreviewStripFrameCount,
    TimeSpan Duration,
    int Width,
    int Height,
    bool HasAlpha,
    string AlphaMatteColor,
    string SourceResourceId);

/// <summary>A browse tab of the effect library: its id (the filter value) and its caption.</summary>
public sealed record EffectVideoBrowseCategory(string Id, string DisplayName);
