/*
 * Turns the effect-video manifest into asset records. Load finds the pack root, reads the manifest
 * and has BuildAsset turn each entry into a record or reject it. ResolveById and the browse-tab
 * list both work from what Load returns, and ResolveById reads the manifest again on every call.
 * Missing manifest fields fall back to defaults picked in BuildAsset, so every returned record has
 * a non-blank category and browse category and a duration of at least 0.1 seconds.
 */
using System.IO;

namespace Rentator.App.Services;

/// <summary>
/// Resolves the built-in effect videos listed in assets/builtin/effects-videos/manifest.json.
/// </summary>
public sealed class EffectVideoLibraryService
{
    public const string PackFolder = "effects-videos";

    /// <summary>The browse category that shows every effect.</summary>
    public const string AllCategoryId = "all";

    public string DefaultRootPath => BuiltInAssetLibrary.DefaultRootPath(PackFolder);

    /// <summary>
    /// Returns an empty list when no root is found or when the manifest or its Items reads as null.
    /// Otherwise records keep manifest order, with rejected entries dropped.
    /// </summary>
    public IReadOnlyList<EffectVideoAsset> Load(string? rootPath = null)
    {
        var root = BuiltInAssetLibrary.FindRoot(PackFolder, rootPath);
        if (root is null || BuiltInAssetLibrary.ReadManifest<EffectVideoManifest>(root)?.Items is not { } items)
            return [];

        // OfType drops the nulls that BuildAsset returns for rejected entries.
        return items
            .Select(item => BuildAsset(root, item))
            .OfType<EffectVideoAsset>()
            .ToList();
    }

    /// <summary>Ids match ignoring case; the first manifest entry wins.</summary>
    public EffectVideoAsset? ResolveById(string id, string? rootPath = null) =>
        Load(rootPath).FirstOrDefault(asset => asset.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// "all" first, then each browse category of <paramref name="assets"/> once (ignoring case),
    /// ordered by caption.
    /// </summary>
    public IReadOnlyList<EffectVideoBrowseCategory> GetBrowseCategories(IReadOnlyList<EffectVideoAsset> assets) =>
        new[] { new EffectVideoBrowseCategory(AllCategoryId, "All") }
            .Concat(assets
                .GroupBy(asset => asset.BrowseCategory, StringComparer.OrdinalIgnoreCase)
                .Select(group => new EffectVideoBrowseCategory(group.First().BrowseCategory, group.First().BrowseCategoryDisplayName))
                .OrderBy(category => category.DisplayName, StringComparer.OrdinalIgnoreCase))
            .ToList();

    /// <summary>
    /// Fills every gap with a default. For example, an entry with blank Category and BrowseCategory
    /// gets category "effects", is browsed under "effects", and reuses the humanized category
    /// caption as its browse caption.
    /// </summary>
    private static EffectVideoAsset? BuildAsset(string root, EffectVideoManifestItem item)
    {
        // An entry without an id, or whose video is absent, is left out.
        if (string.IsNullOrWhiteSpace(item.Id) || BuiltInAssetLibrary.ResolveFile(root, item.VideoPath) is not { } videoPath)
            return null;

        var category = string.IsNullOrWhiteSpace(item.Category) ? "effects" : item.Category;
        var categoryDisplay = string.IsNullOrWhiteSpace(item.CategoryDisplayName) ? BuiltInAssetLibrary.Humanize(category) : item.CategoryDisplayName;
        // Without a browse category of its own, an effect is browsed under its category.
        var browseCategory = string.IsNullOrWhiteSpace(item.BrowseCategory) ? category : item.BrowseCategory;
        // An explicit browse caption wins. Otherwise the category caption is reused only when the
        // browse category was inherited. With BrowseCategory "overlays" and no caption, the
        // caption becomes Humanize("overlays") and not the category's caption.
        var browseDisplay = string.IsNullOrWhiteSpace(item.BrowseCategoryDisplayName)
            ? string.IsNullOrWhiteSpace(item.BrowseCategory) ? categoryDisplay : BuiltInAssetLibrary.Humanize(browseCategory)
            : item.BrowseCategoryDisplayName;
        // Resolved once because it both fills the strip path and decides whether the three frame
        // values are kept. Negative frame values are clamped to 0.
        var previewStripPath = BuiltInAssetLibrary.ResolveFile(root, item.PreviewStripPath);
        // A missing duration gives 2 seconds, and anything below 0.1, such as 0 or -3, becomes 0.1
        // seconds. Size defaults to 1920 × 1080, HasAlpha to false, and the source resource id to
        // the effect's own id.
        return new EffectVideoAsset(
            item.Id,
            string.IsNullOrWhiteSpace(item.Name) ? BuiltInAssetLibrary.Humanize(System.IO.Path.GetFileNameWithoutExtension(videoPath)) : item.Name,
            category,
            categoryDisplay,
            browseCategory,
            browseDisplay,
            videoPath,
            BuiltInAssetLibrary.ResolveFile(root, item.PreviewPath),
            previewStripPath,
            // A strip that did not resolve has no frames to cut.
            previewStripPath is null ? 0 : Math.Max(0, item.PreviewStripFrameWidth ?? 0),
            previewStripPath is null ? 0 : Math.Max(0, item.PreviewStripFrameHeight ?? 0),
            previewStripPath is null ? 0 : Math.Max(0, item.PreviewStripFrameCount ?? 0),
            TimeSpan.FromSeconds(Math.Max(0.1, item.DurationSeconds ?? 2.0)),
            item.Width ?? 1920,
            item.Height ?? 1080,
            item.HasAlpha ?? false,
            item.AlphaMatteColor ?? "",
            item.SourceResourceId ?? item.Id);
    }

    /// <summary>
    /// If the JSON sets Items to null, the pattern check in Load treats it like a missing manifest.
    /// </summary>
    private sealed class EffectVideoManifest
    {
        public List<EffectVideoManifestItem> Items { get; set; } = [];
    }

    /// <summary>
    /// String fields start as "" and are tested with IsNullOrWhiteSpace, so absent, null and blank
    /// values take the same fallback. The nullable numbers and flags tell an absent value apart
    /// from zero, so BuildAsset's defaults apply only when the value is absent.
    /// </summary>
    private sealed class EffectVideoManifestItem
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public string CategoryDisplayName { get; set; } = "";
        public string BrowseCategory { get; set; } = "";
        public string BrowseCategoryDisplayName { get; set; } = "";
        public string VideoPath { get; set; } = "";
        public string? PreviewPath { get; set; }
        public string? PreviewStripPath { get; set; }
        public int? PreviewStripFrameWidth { get; set; }
        public int? PreviewStripFrameHeight { get; set; }
        public int? PreviewStripFrameCount { get; set; }
        public double? DurationSeconds { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public bool? HasAlpha { get; set; }
        public string? AlphaMatteColor { get; set; }
        public string? SourceResourceId { get; set; }
    }
}
