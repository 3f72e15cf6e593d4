/*
 * Runs CacheMaintenanceService over one project and a temp folder. It registers cache entries,
 * invalidates the render ones, drops entries whose asset the project lacks, and clears the cache
 * folders.
 */
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;

namespace Rentator.Tests.Persistence;

public sealed class CacheMaintenanceServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("rentator-cache-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void CacheRecordsAndFolders_RegisterInvalidateDisposeClear()
    {
        var cache = new CacheMaintenanceService();
        var asset = new MediaAsset { Id = "asset-1" };
        var project = new StudioProject { MediaAssets = [asset] };
        var entries = project.Settings.Performance.CacheEntries;
        cache.EnsureCacheFolders(_root);
        File.WriteAllText(Path.Combine(_root, "Thumbnails", "asset-1.png"), "thumb");
        File.WriteAllText(Path.Combine(_root, "Media.txt"), "kept");

        // A second registration for the same asset whose kind differs only in case replaces the
        // first entry. Backslashes in the path become forward slashes, as the check on entries[0]
        // shows.
        cache.RegisterCacheEntry(project, "asset-1", "Thumbnail", @"Thumbnails\old.png", 1);
        cache.RegisterCacheEntry(project, "asset-1", "thumbnail", @"Thumbnails\asset-1.png", 5);
        cache.RegisterCacheEntry(project, "asset-1", "Preview", "PreviewCache/a.bin", 9);
        cache.RegisterCacheEntry(project, "ASSET-1", "Render", "PreviewCache/r.bin", 9);
        cache.RegisterCacheEntry(project, "removed", "Waveform", "Waveforms/w.bin", 3);
        Assert.Equal("Thumbnails/asset-1.png", entries[0].RelativePath);

        // The Preview and Render entries count as render cache, so 2 are removed, and a scenario
        // result records the given reason in its evidence text.
        Assert.Equal(2, cache.InvalidateRenderCache(project, "an edit"));
        Assert.Equal("Invalidated render/preview cache entries after an edit.", project.Settings.Performance.ScenarioResults.Single().Evidence);
        // Only the Waveform entry's asset "removed" is not in the project, so one entry goes and
        // the asset-1 thumbnail is left.
        Assert.Equal(1, cache.DisposeUnusedResourceEntries(project));
        Assert.Equal("asset-1", Assert.Single(entries).AssetId);

        // Clears the three cache folders in this order, empties the entry list and stamps the
        // clear time. Files outside those folders, such as Media.txt, stay.
        Assert.Equal(new[] { "Thumbnails", "Waveforms", "PreviewCache" }, cache.ClearProjectCaches(project, _root));
        Assert.Empty(entries);
        Assert.Empty(Directory.GetFiles(Path.Combine(_root, "Thumbnails")));
        Assert.True(File.Exists(Path.Combine(_root, "Media.txt")));
        Assert.NotNull(project.Settings.Performance.LastCacheClearAt);
    }
}
