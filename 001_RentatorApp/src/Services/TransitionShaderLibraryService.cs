/*
 * Loads the built-in GLSL transition pack and turns its manifest into transition assets. Load
 * finds the pack root and reads the manifest, then passes each item to BuildAsset. BuildAsset
 * resolves the item's file paths against that root and fills in defaults for blank fields. An
 * empty list comes back when no root is found or the manifest has no item list.
 */
using System.IO;

namespace Rentator.App.Services;

/// <summary>
/// Resolves the built-in GLSL transitions listed in assets/builtin/transitions-glsl/manifest.json.
/// </summary>
public sealed class TransitionShaderLibraryService
{
    /// <summary>
    /// Folder name handed to BuiltInAssetLibrary both for the default root and for locating the
    /// pack.
    /// </summary>
    public const string PackFolder = "transitions-glsl";

    public string DefaultRootPath => BuiltInAssetLibrary.DefaultRootPath(PackFolder);

    public IReadOnlyList<TransitionShaderAsset> Load(string? rootPath = null)
    {
        var root = BuiltInAssetLibrary.FindRoot(PackFolder, rootPath);
        if (root is null || BuiltInAssetLibrary.ReadManifest<TransitionShaderManifest>(root)?.Items is not { } items)
            return [];

        // Items keep manifest order; entries BuildAsset rejects come back null and OfType drops
        // them, so the result can be shorter than the manifest.
        return items
            .Select(item => BuildAsset(root, item))
            .OfType<TransitionShaderAsset>()
            .ToList();
    }

    private static TransitionShaderAsset? BuildAsset(string root, TransitionShaderManifestItem item)
    {
        // An entry without an id, or whose shader file is absent, is left out.
        if (string.IsNullOrWhiteSpace(item.Id) || BuiltInAssetLibrary.ResolveFile(root, item.ShaderPath) is not { } shaderPath)
            return null;

        // Category only feeds the humanized display name when the manifest gives none, falling
        // back to "transitions".
        var category = string.IsNullOrWhiteSpace(item.Category) ? "transitions" : item.Category;
        // A blank name falls back to the humanized shader file name; provenance falls back to the
        // item id when no resource id is given.
        return new TransitionShaderAsset(
            item.Id,
            string.IsNullOrWhiteSpace(item.Name) ? BuiltInAssetLibrary.Humanize(System.IO.Path.GetFileNameWithoutExtension(shaderPath)) : item.Name,
            string.IsNullOrWhiteSpace(item.CategoryDisplayName) ? BuiltInAssetLibrary.Humanize(category) : item.CategoryDisplayName,
            item.Direction ?? "",
            shaderPath,
            BuiltInAssetLibrary.ResolveFile(root, item.PreviewPath),
            BuiltInAssetLibrary.ResolveFile(root, item.PreviewVideoPath),
            // A new transition lasts 0.1–5 s; without a length in the manifest it lasts 0.8 s.
            TimeSpan.FromSeconds(Math.Clamp(item.DefaultDurationSeconds ?? 0.8, 0.1, 5.0)),
            item.Owner ?? "",
            item.Author ?? "",
            item.License ?? "",
            item.SourceResourceId ?? item.Id,
            item.SourceNote ?? "");
    }

    private sealed class TransitionShaderManifest
    {
        /// <summary>
        /// Starts empty so a manifest without an items entry yields no assets.
        /// </summary>
        public List<TransitionShaderManifestItem> Items { get; set; } = [];
    }

    private sealed class TransitionShaderManifestItem
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public string CategoryDisplayName { get; set; } = "";
        public string? Direction { get; set; }
        public string ShaderPath { get; set; } = "";
        public string? PreviewPath { get; set; }
        public string? PreviewVideoPath { get; set; }
        /// <summary>
        /// Null gives 0.8 s; other values are clamped, so 12 becomes 5 s and 0.05 becomes 0.1 s.
        /// </summary>
        public double? DefaultDurationSeconds { get; set; }
        public string? Owner { get; set; }
        public string? Author { get; set; }
        public string? License { get; set; }
        public string? SourceResourceId { get; set; }
        public string? SourceNote { get; set; }
    }
}
