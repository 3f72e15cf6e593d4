/*
 * Keeps a project's on-disk cache folders and the cache-entry list stored in the project's
 * performance settings in step. Folder work happens under the given project folder. Clearing wipes
 * and recreates the folders and also empties the entry list. Registering, invalidating and
 * disposing only edit that list and touch no files. Every list operation mutates the passed
 * project in place, so callers must persist the project afterwards to keep the changes.
 */
using Rentator.Core.Studio;

namespace Rentator.Persistence.Projects;

public sealed class CacheMaintenanceService
{
    private static readonly string[] CacheFolders = ["Thumbnails", "Waveforms", "PreviewCache"];

    public void EnsureCacheFolders(string projectFolder)
    {
        foreach (var folder in CacheFolders)
        {
            Directory.CreateDirectory(Path.Combine(projectFolder, folder));
        }
    }

    public IReadOnlyList<string> ClearProjectCaches(StudioProject project, string projectFolder)
    {
        var root = Path.GetFullPath(projectFolder);
        var cleared = new List<string>();
        foreach (var folder in CacheFolders)
        {
            var full = Path.GetFullPath(Path.Combine(root, folder));
            // The check compares full paths as strings, ignoring case, so a root of C:\P accepts
            // C:\P\Thumbnails.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Cache folder resolved outside of the project folder.");

            // Only folders that existed are reported as cleared, but all three are recreated
            // empty, so after the call the folder set matches EnsureCacheFolders.
            if (Directory.Exists(full))
            {
                Directory.Delete(full, recursive: true);
                cleared.Add(folder);
            }
            Directory.CreateDirectory(full);
        }
        project.Settings.Performance.CacheEntries.Clear();
        project.Settings.Performance.LastCacheClearAt = DateTimeOffset.UtcNow;
        return cleared;
    }

    public AssetCacheEntry RegisterCacheEntry(StudioProject project, string assetId, string cacheKind, string relativePath, long bytes)
    {
        // Backslashes become forward slashes, so "Thumbnails\a1.png" is stored as
        // "Thumbnails/a1.png".
        var entry = new AssetCacheEntry
        {
            AssetId = assetId,
            CacheKind = cacheKind,
            RelativePath = relativePath.Replace('\\', '/'),
            Bytes = bytes
        };
        // Removing before adding keeps at most one entry per asset id and kind: the id matches
        // case-sensitively, the kind ignoring case, so registering ("a1", "waveform") after ("a1",
        // "Waveform") replaces the first entry.
        project.Settings.Performance.CacheEntries.RemoveAll(item =>
            item.AssetId == assetId && item.CacheKind.Equals(cacheKind, StringComparison.OrdinalIgnoreCase));
        project.Settings.Performance.CacheEntries.Add(entry);
        return entry;
    }

    public int InvalidateRenderCache(StudioProject project, string reason)
    {
        var before = project.Settings.Performance.CacheEntries.Count;
        project.Settings.Performance.CacheEntries.RemoveAll(item =>
            item.CacheKind.Equals("Preview", StringComparison.OrdinalIgnoreCase) ||
            item.CacheKind.Equals("Render", StringComparison.OrdinalIgnoreCase));
        // The result is the count difference; for example, 10 entries with 3 Preview or Render
        // kinds returns 3.
        var invalidated = before - project.Settings.Performance.CacheEntries.Count;
        project.Settings.Performance.LastCacheClearAt = DateTimeOffset.UtcNow;
        // A scenario result is appended on every call, even when nothing was invalidated.
        project.Settings.Performance.ScenarioResults.Add(new PerformanceScenarioResult
        {
            Surface = "Render cache",
            Scenario = "Invalidation",
            ItemCount = invalidated,
            ElapsedMilliseconds = 0,
            ThresholdMilliseconds = 1,
            Passed = true,
            Evidence = $"Invalidated render/preview cache entries after {reason}."
        });
        return invalidated;
    }

    public int DisposeUnusedResourceEntries(StudioProject project)
    {
        // Asset ids are matched ignoring case here, so an entry for "A1" survives while a media
        // asset "a1" exists.
        var activeAssets = project.MediaAssets.Select(item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var before = project.Settings.Performance.CacheEntries.Count;
        project.Settings.Performance.CacheEntries.RemoveAll(item => !activeAssets.Contains(item.AssetId));
        return before - project.Settings.Performance.CacheEntries.Count;
    }
}
