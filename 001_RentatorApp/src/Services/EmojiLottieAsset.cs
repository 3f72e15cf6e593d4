namespace Rentator.App.Services;

/// <summary>
/// A built-in animated emoji from the emoji-lotties manifest. Paths are absolute;
/// <see cref="PreviewPath"/> is null when the pack has no preview image for it.
/// </summary>
public sealed record EmojiLottieAsset(
    string Id,
    string Name,
    string Category,
    string CategoryDisplayName,
    string LottiePath,
    string? PreviewPath);
