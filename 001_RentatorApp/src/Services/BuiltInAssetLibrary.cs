using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Rentator.App.Services;

/// <summary>
/// What the built-in asset libraries (emoji lotties, effect videos, GLSL transitions) share: where a
/// pack folder is found, how its manifest.json is read and how its relative paths resolve. The
/// layout and the RENTATOR_BUILTIN_ASSETS_ROOT setting are those of
/// <see cref="RevealTransitionLibraryService"/>: assets/builtin/&lt;pack&gt;/manifest.json.
/// </summary>
internal static class BuiltInAssetLibrary
{
    public static string DefaultRootPath(string packFolder) =>
        FindRoot(packFolder, explicitRootPath: null)
        ?? System.IO.Path.Combine(AppContext.BaseDirectory, "assets", "builtin", packFolder);

    /// <summary>
    /// An explicit root is the only candidate when given; otherwise the environment setting (the
    /// builtin folder or the pack folder itself), then assets/builtin/&lt;pack&gt; (or under
    /// "artifacts") in the base directory and each of its parents. The first existing one wins.
    /// </summary>
    public static string? FindRoot(string packFolder, string? explicitRootPath) =>
        EnumerateCandidateRoots(packFolder, explicitRootPath).FirstOrDefault(Directory.Exists);

    /// <summary>
    /// Reads root/manifest.json; a missing or unreadable manifest gives null, so the library shows
    /// no assets instead of failing.
    /// </summary>
    public static T? ReadManifest<T>(string root) where T : class
    {
        var manifestPath = System.IO.Path.Combine(root, "manifest.json");
        if (!File.Exists(manifestPath)) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(manifestPath), JsonOptions);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Resolves a manifest path ('/'-separated, relative to the pack root) to an absolute path of a
    /// file that exists, or null.
    /// </summary>
    public static string? ResolveFile(string root, string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) return null;
        var absolutePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, relativePath.Replace('/', System.IO.Path.DirectorySeparatorChar)));
        return File.Exists(absolutePath) ? absolutePath : null;
    }

    /// <summary>"softWipe_left" becomes "Soft Wipe Left".</summary>
    public static string Humanize(string value)
    {
        var compact = WordBoundaryPattern.Replace(value, " ").Replace('-', ' ').Replace('_', ' ').Trim();
        return string.IsNullOrWhiteSpace(compact) ? value : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(compact.ToLowerInvariant());
    }

    private static IEnumerable<string> EnumerateCandidateRoots(string packFolder, string? explicitRootPath)
    {
        if (!string.IsNullOrWhiteSpace(explicitRootPath))
        {
            yield return NormalizeRoot(packFolder, explicitRootPath);
            yield break;
        }

        var environmentRoot = Environment.GetEnvironmentVariable("RENTATOR_BUILTIN_ASSETS_ROOT");
        if (!string.IsNullOrWhiteSpace(environmentRoot))
            yield return NormalizeRoot(packFolder, environmentRoot);

        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            yield return System.IO.Path.Combine(directory.FullName, "assets", "builtin", packFolder);
            yield return System.IO.Path.Combine(directory.FullName, "artifacts", "assets", "builtin", packFolder);
        }
    }

    private static string NormalizeRoot(string packFolder, string rootPath)
    {
        var root = rootPath.Replace('/', System.IO.Path.DirectorySeparatorChar).TrimEnd(System.IO.Path.DirectorySeparatorChar);
        return root.EndsWith(packFolder, StringComparison.OrdinalIgnoreCase) ? root : System.IO.Path.Combine(root, packFolder);
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly Regex WordBoundaryPattern = new("(?<=[a-z0-9])(?=[A-Z])", RegexOptions.Compiled);
}
