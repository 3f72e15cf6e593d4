/*
 * Turns the animated-emoji manifest into records that point at Lottie files. Load finds the pack
 * root, reads the manifest and builds one record per entry that BuildAsset accepts. ResolveById
 * searches a fresh Load on each call.
 */
using System.IO;

namespace Rentator.App.Services;

/// <summary>
/// Resolves the built-in animated emoji (Lottie JSON files) listed in
/// assets/builtin/emoji-lotties/manifest.json.
/// </summary>
public sealed class EmojiLottieLibraryService
{
    public const string PackFolder = "emoji-lotties";

    public string DefaultRootPath => BuiltInAssetLibrary.DefaultRootPath(PackFolder);

    /// <summary>
    /// Returns an empty list when there is no root or no Items. Otherwise records keep manifest
    /// order, with rejected entries dropped.
    /// </summary>
    public IReadOnlyList<EmojiLottieAsset> Load(string? rootPath = null)
    {
        var root = BuiltInAssetLibrary.FindRoot(PackFolder, rootPath);
        if (root is null || BuiltInAssetLibrary.ReadManifest<EmojiLottieManifest>(root)?.Items is not { } items)
            return [];

        return items
            .Select(item => BuildAsset(root, item))
            .OfType<EmojiLottieAsset>()
            .ToList();
    }

    /// <summary>Ids match ignoring case; the first manifest entry wins.</summary>
    public EmojiLottieAsset? ResolveById(string id, string? rootPath = null) =>
        Load(rootPath).FirstOrDefault(asset => asset.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A blank category becomes "emoji", and blank captions and names are humanized from the
    /// category or from the Lottie file name. For example, a file named party_face.json with no
    /// Name gets Humanize("party_face"). The preview stays null when it does not resolve.
    /// </summary>
    private static EmojiLottieAsset? BuildAsset(string root, EmojiLottieManifestItem item)
    {
        // An entry without an id, or whose Lottie file is absent, is left out.
        if (string.IsNullOrWhiteSpace(item.Id) || BuiltInAssetLibrary.ResolveFile(root, item.LottiePath) is not { } lottiePath)
            return null;

        var category = string.IsNullOrWhiteSpace(item.Category) ? "emoji" : item.Category;
        return new EmojiLottieAsset(
            item.Id,
            string.IsNullOrWhiteSpace(item.Name) ? BuiltInAssetLibrary.Humanize(System.IO.Path.GetFileNameWithoutExtension(lottiePath)) : item.Name,
            category,
            string.IsNullOrWhiteSpace(item.CategoryDisplayName) ? BuiltInAssetLibrary.Humanize(category) : item.CategoryDisplayName,
            lottiePath,
            BuiltInAssetLibrary.ResolveFile(root, item.PreviewPath));
    }

    private sealed class EmojiLottieManifest
    {
        public List<EmojiLottieManifestItem> Items { get; set; } = [];
    }

    /// <summary>
    /// String fields default to "" so that blank and absent values both reach the
    /// IsNullOrWhiteSpace fallbacks.
    /// </summary>
    private sealed class EmojiLottieManifestItem
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public string CategoryDisplayName { get; set; } = "";
        public string LottiePath { get; set; } = "";
        public string? PreviewPath { get; set; }
    }
}
