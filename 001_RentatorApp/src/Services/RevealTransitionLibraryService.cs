/*
 * Finds the folder of built-in reveal and conceal transition videos and turns its manifest.json
 * into RevealTransitionAsset records. It probes candidate roots in order: an explicit path, then
 * the RENTATOR_BUILTIN_ASSETS_ROOT variable, then each ancestor of the application's base
 * directory (both directly and under an "artifacts" subfolder), and uses the first directory that
 * exists. Each manifest item is resolved against that root and given defaults for missing fields.
 * Items that lack an id or video path, or whose video file is absent, are dropped. Nothing is
 * cached, so every Load or ResolveById call reads the disk again.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Rentator.Persistence;

namespace Rentator.App.Services;

/// <summary>
/// Resolves built-in reveal/conceal transition assets.
/// </summary>
public sealed class RevealTransitionLibraryService
{
    /// <summary>
    /// The path is stored with forward slashes and converted to the platform separator wherever it
    /// is combined.
    /// </summary>
    public const string BuiltInRevealTransitionsRelativePath = "assets/builtin/reveal-transitions";

    /// <summary>
    /// This returns the first existing candidate root. If none exists, it returns the path under
    /// the base directory anyway, so the directory it names may not be present.
    /// </summary>
    public string DefaultRootPath =>
        EnumerateCandidateRoots(explicitRootPath: null).FirstOrDefault(Directory.Exists)
        ?? System.IO.Path.Combine(AppContext.BaseDirectory, BuiltInRevealTransitionsRelativePath.Replace('/', System.IO.Path.DirectorySeparatorChar));

    public IReadOnlyList<RevealTransitionAsset> Load(string? rootPath = null)
    {
        // FirstOrDefault yields null when no candidate exists, and the check below turns that into
        // an empty list rather than an error.
        var root = EnumerateCandidateRoots(rootPath).FirstOrDefault(Directory.Exists);
        if (string.IsNullOrWhiteSpace(root))
            return [];

        var manifestPath = System.IO.Path.Combine(root, "manifest.json");
        // A root without a manifest also gives an empty list and does not throw.
        if (!File.Exists(manifestPath)) return [];
        return LoadManifest(root, manifestPath);
    }

    /// <summary>
    /// The manifest is reloaded on each call. Ids match case-insensitively, and when two items
    /// share an id the first one in manifest order wins.
    /// </summary>
    public RevealTransitionAsset? ResolveById(string id, string? rootPath = null) =>
        Load(rootPath).FirstOrDefault(asset => asset.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    private IEnumerable<string> EnumerateCandidateRoots(string? explicitRootPath)
    {
        if (!string.IsNullOrWhiteSpace(explicitRootPath))
        {
            // An explicit root is the only candidate. If it does not exist, Load returns empty and
            // never falls back to the environment variable or the search paths.
            yield return NormalizeRevealRoot(explicitRootPath);
            yield break;
        }

        var environmentRoot = Environment.GetEnvironmentVariable("RENTATOR_BUILTIN_ASSETS_ROOT");
        if (!string.IsNullOrWhiteSpace(environmentRoot))
            yield return NormalizeRevealRoot(environmentRoot);

        // Example: with base directory C:\App\bin this yields
        // C:\App\bin\assets\builtin\reveal-transitions, then
        // C:\App\bin\artifacts\assets\builtin\reveal-transitions, then the same two paths under
        // C:\App, and so on up to the drive root.
        foreach (var basePath in EnumerateBasePathCandidates(AppContext.BaseDirectory))
        {
            yield return System.IO.Path.Combine(basePath, BuiltInRevealTransitionsRelativePath.Replace('/', System.IO.Path.DirectorySeparatorChar));
            yield return System.IO.Path.Combine(basePath, "artifacts", BuiltInRevealTransitionsRelativePath.Replace('/', System.IO.Path.DirectorySeparatorChar));
        }
    }

    /// <summary>
    /// Only JSON, IO and access errors are caught and turned into an empty list. Any other
    /// exception propagates to the caller. Invalid items are filtered out one by one rather than
    /// failing the whole manifest.
    /// </summary>
    private static IReadOnlyList<RevealTransitionAsset> LoadManifest(string root, string manifestPath)
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<RevealTransitionManifest>(File.ReadAllText(manifestPath), JsonOptions);
            // Items defaults to an empty list, but an explicit "items": null in the JSON still
            // sets it to null, which is why both cases are checked.
            if (manifest?.Items is null) return [];
            return manifest.Items
                .Select(item => BuildAssetFromManifestItem(root, item))
                .Where(asset => asset is not null)
                .Select(asset => asset!)
                .ToList();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static RevealTransitionAsset? BuildAssetFromManifestItem(string root, RevealTransitionManifestItem item)
    {
        // Id and VideoPath are the only required fields. The string properties default to "", but
        // a JSON null can still assign null to them, and IsNullOrWhiteSpace covers both.
        if (string.IsNullOrWhiteSpace(item.Id) || string.IsNullOrWhiteSpace(item.VideoPath)) return null;
        var videoPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, item.VideoPath.Replace('/', System.IO.Path.DirectorySeparatorChar)));
        if (!File.Exists(videoPath)) return null;

        // A missing preview or preview-strip file becomes null instead of rejecting the item.
        var previewPath = ResolveOptionalFile(root, item.PreviewPath);
        var previewStripPath = ResolveOptionalFile(root, item.PreviewStripPath);
        var category = string.IsNullOrWhiteSpace(item.Category) ? "reveals" : item.Category;
        var categoryDisplay = string.IsNullOrWhiteSpace(item.CategoryDisplayName) ? Humanize(category) : item.CategoryDisplayName;
        // The default duration prefers DefaultDurationSeconds, then DurationSeconds, then 1.033 s,
        // clamped to 0.2–8 s. For example, 12 becomes 8 s, and an item with neither field gets
        // 1.033 s.
        var duration = TimeSpan.FromSeconds(Math.Clamp(item.DefaultDurationSeconds ?? item.DurationSeconds ?? 1.033, 0.2, 8.0));
        // The first TimeSpan argument is DurationSeconds with a 0.1 s floor, or the clamped
        // default when that field is absent. For example, DurationSeconds 0.05 with
        // DefaultDurationSeconds 2 gives 0.1 s and 2 s. Negative preview-strip sizes become 0, and
        // missing dimensions fall back to 1920×1080.
        return new RevealTransitionAsset(
            item.Id,
            string.IsNullOrWhiteSpace(item.Name) ? Humanize(System.IO.Path.GetFileNameWithoutExtension(videoPath)) : item.Name,
            category,
            categoryDisplay,
            videoPath,
            previewPath,
            previewStripPath,
            Math.Max(0, item.PreviewStripFrameWidth ?? 0),
            Math.Max(0, item.PreviewStripFrameHeight ?? 0),
            Math.Max(0, item.PreviewStripFrameCount ?? 0),
            TimeSpan.FromSeconds(Math.Max(0.1, item.DurationSeconds ?? duration.TotalSeconds)),
            duration,
            item.Width ?? 1920,
            item.Height ?? 1080,
            string.IsNullOrWhiteSpace(item.MatteKind) ? "luma-white-reveals" : item.MatteKind,
            item.SupportsReveal ?? true,
            item.SupportsConceal ?? true,
            item.SourceResourceId ?? item.Id,
            item.SourceNote ?? "");
    }

    private static string? ResolveOptionalFile(string root, string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) return null;
        var absolutePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, relativePath.Replace('/', System.IO.Path.DirectorySeparatorChar)));
        if (!File.Exists(absolutePath)) return null;
        return absolutePath;
    }

    /// <summary>
    /// This yields the start directory first and then each parent, ending at the filesystem root.
    /// </summary>
    private static IEnumerable<string> EnumerateBasePathCandidates(string startPath)
    {
        var directory = new DirectoryInfo(startPath);
        while (directory is not null)
        {
            yield return directory.FullName;
            directory = directory.Parent;
        }
    }

    /// <summary>
    /// This appends "reveal-transitions" unless the path already ends with that text, compared
    /// case-insensitively. For example, D:/assets/builtin becomes
    /// D:\assets\builtin\reveal-transitions, while a path already ending in that folder name is
    /// returned as is.
    /// </summary>
    private static string NormalizeRevealRoot(string rootPath)
    {
        var root = rootPath.Replace('/', System.IO.Path.DirectorySeparatorChar);
        if (!root.EndsWith("reveal-transitions", StringComparison.OrdinalIgnoreCase))
            return System.IO.Path.Combine(root, "reveal-transitions");
        return root;
    }

    /// <summary>
    /// Example: "softWipeLeft" splits at each case change into "soft Wipe Left", then is lowercased
    /// and title-cased into "Soft Wipe Left". "luma_reveal-01" becomes "Luma Reveal 01". If only
    /// separators remain, such as "--", the original value is returned.
    /// </summary>
    private static string Humanize(string value)
    {
        var compact = WordBoundaryPattern.Replace(value, " ").Replace('-', ' ').Replace('_', ' ').Trim();
        return string.IsNullOrWhiteSpace(compact) ? value : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(compact.ToLowerInvariant());
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// The lookbehind and lookahead match a zero-width position between a lowercase letter or digit
    /// and an uppercase letter, so replacing that position inserts a space without removing any
    /// characters.
    /// </summary>
    private static readonly Regex WordBoundaryPattern = new("(?<=[a-z0-9])(?=[A-Z])", RegexOptions.Compiled);

    private sealed class RevealTransitionManifest
    {
        public List<RevealTransitionManifestItem> Items { get; set; } = [];
    }

    /// <summary>
    /// Nullable numbers and flags let the code tell an absent field from an explicit zero or false,
    /// so only absent values pick up the defaults in BuildAssetFromManifestItem.
    /// </summary>
    private sealed class RevealTransitionManifestItem
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public string CategoryDisplayName { get; set; } = "";
        public string VideoPath { get; set; } = "";
        public string? PreviewPath { get; set; }
        public string? PreviewStripPath { get; set; }
        public int? PreviewStripFrameWidth { get; set; }
        public int? PreviewStripFrameHeight { get; set; }
        public int? PreviewStripFrameCount { get; set; }
        public double? DurationSeconds { get; set; }
        public double? DefaultDurationSeconds { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public string? MatteKind { get; set; }
        public bool? SupportsReveal { get; set; }
        public bool? SupportsConceal { get; set; }
        public string? SourceResourceId { get; set; }
        public string? SourceNote { get; set; }
    }
}
