/*
 * Times four editor workloads against a project padded out to a moderate size, and stores the
 * outcomes on the project's performance settings. ProfileModerateProject copies the project's
 * assets, layers and clips, tops each list up with generated items, and hands each workload to
 * Measure as a closure that returns a count. Measure runs the closure once under a Stopwatch and
 * turns the time and count into a PerformanceScenarioResult. The project's own collections are
 * only read; the stored scenario results are the one thing replaced.
 */
using System.Diagnostics;
using Rentator.Core.Studio;

namespace Rentator.Persistence.Projects;

public sealed class EditorPerformanceProfiler
{
    /// <summary>
    /// The sizes 1200, 360 and 900 are targets: if the project already holds more items, the lists
    /// keep all of them and nothing is trimmed.
    /// </summary>
    public IReadOnlyList<PerformanceScenarioResult> ProfileModerateProject(StudioProject project)
    {
        List<MediaAsset> assets = BuildModerateAssets(project, 1200);
        List<Layer> layers = BuildModerateLayers(project, 360);
        List<TimelineClip> clips = BuildModerateClips(project, 900);
        // Each workload returns a count that Measure reports as evidence; in the asset browser,
        // turning on lazy loading keeps only assets tagged bulk, a tag every generated filler
        // carries.
        List<PerformanceScenarioResult> results =
        [
            Measure("Asset browser", "Search, favorites, and lazy thumbnail filtering", assets.Count, 45, () => assets
                .Where(asset => asset.Name.Contains("asset", StringComparison.OrdinalIgnoreCase))
                .Where(asset => !project.Settings.Performance.LazyLoadAssetBrowser || asset.Tags.Contains("bulk"))
                .OrderByDescending(asset => asset.IsFavorite)
                .ThenBy(asset => asset.Name)
                .Take(80)
                .ToList().Count),
            Measure("Canvas preview", "Selection bounds with preview-quality scaling", layers.Count, 30, () =>
            {
                double qualityScale = QualityScale(project.Settings.Performance.PreviewQuality);
                var visibleLayers = layers.Where(layer => layer.IsVisible).ToList();
                // The seed uses MaxValue and MinValue so the first visible layer sets every bound;
                // with no visible layers the bounds stay inverted, the width below comes out
                // negative and Math.Max clamps it to 0.
                var (minimumX, minimumY, maximumX, maximumY) = visibleLayers.Aggregate(
                    (double.MaxValue, double.MaxValue, double.MinValue, double.MinValue),
                    (current, layer) => (
                        Math.Min(current.Item1, layer.X * qualityScale),
                        Math.Min(current.Item2, layer.Y * qualityScale),
                        Math.Max(current.Item3, (layer.X + layer.Width) * qualityScale),
                        Math.Max(current.Item4, (layer.Y + layer.Height) * qualityScale)));
                return visibleLayers.Count + (int)Math.Max(0, maximumX - minimumX);
            }),
            Measure("Timeline scrolling", "Virtualized clip window calculation", clips.Count, 35, () =>
            {
                // A clip counts when it overlaps the 12 to 42 second window even partly: index 100
                // starts at 11.5 s and runs 1380 ms (900 + 4×120), ending at 12.88 s, so it is
                // kept.
                TimeSpan windowStart = TimeSpan.FromSeconds(12);
                TimeSpan windowEnd = TimeSpan.FromSeconds(42);
                return clips.Where(clip => clip.Start < windowEnd && clip.Start + clip.Duration > windowStart)
                    .OrderBy(clip => clip.Start)
                    .Take(160)
                    .Count();
            }),
            Measure("Export preparation", "Snapshot scan, audio mix, and cache invalidation plan", project.Scenes.Count + clips.Count, 55, () =>
            {
                // Layers and export profiles come from the real project rather than the padded
                // lists, added to padded clips that have an asset id and to the stored cache
                // entries.
                int activeLayers = project.Scenes.SelectMany(scene => scene.Layers).Count();
                int audioClips = clips.Count(clip => clip.AssetId is not null);
                int cacheChecks = project.Settings.Performance.CacheEntries.Count;
                return activeLayers + audioClips + cacheChecks + project.ExportProfiles.Count;
            }),
        ];
        // Clearing first makes each run replace the previous results instead of appending to them.
        project.Settings.Performance.ScenarioResults.Clear();
        project.Settings.Performance.ScenarioResults.AddRange(results);
        return results;
    }

    /// <summary>
    /// Only the single action call is timed; Passed is true at or below the threshold, so a 30 ms
    /// limit accepts exactly 30 ms.
    /// </summary>
    private static PerformanceScenarioResult Measure(
        string surface,
        string scenario,
        int itemCount,
        double thresholdMilliseconds,
        Func<int> action)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        int visibleCount = action();
        stopwatch.Stop();
        return new PerformanceScenarioResult
        {
            Surface = surface,
            Scenario = scenario,
            ItemCount = itemCount,
            ElapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds,
            ThresholdMilliseconds = thresholdMilliseconds,
            Passed = stopwatch.Elapsed.TotalMilliseconds <= thresholdMilliseconds,
            Evidence = $"Processed {visibleCount} visible items from {itemCount} candidates under a {thresholdMilliseconds:0.##} ms threshold.",
        };
    }

    private static List<MediaAsset> BuildModerateAssets(StudioProject project, int targetCount)
    {
        // Generated numbering starts at the existing count so it continues after the copies; index
        // 15 becomes an audio asset in Brand (divisible by 5 and 3) and is not a favorite.
        var assets = project.MediaAssets.Select(CloneAsset).ToList();
        for (int index = assets.Count; index < targetCount; index++)
        {
            assets.Add(new MediaAsset
            {
                Name = $"Bulk asset {index:0000}",
                Kind = index % 5 == 0 ? AssetKind.Audio : AssetKind.Image,
                Folder = index % 3 == 0 ? "Brand" : "Imported",
                IsFavorite = index % 11 == 0,
                Tags = ["bulk", index % 5 == 0 ? "audio" : "image"],
                ThumbnailPath = $"Thumbnails/{index:0000}.thumb",
            });
        }
        return assets;
    }

    private static List<Layer> BuildModerateLayers(StudioProject project, int targetCount)
    {
        // Generated layers step 72 by 48 on a 24 by 16 grid and every ninth index is hidden; index
        // 27 sits at (216, 528), is 216 by 180, and is invisible.
        var layers = project.Scenes.SelectMany(scene => scene.Layers).Select(CloneLayer).ToList();
        for (int index = layers.Count; index < targetCount; index++)
        {
            layers.Add(new Layer
            {
                Name = $"Layer {index:000}",
                Kind = index % 4 == 0 ? LayerKind.Media : LayerKind.Shape,
                X = (index % 24) * 72,
                Y = (index % 16) * 48,
                Width = 180 + (index % 5) * 18,
                Height = 96 + (index % 7) * 14,
                IsVisible = index % 9 != 0,
                IsSelected = index % 31 == 0,
            });
        }
        return layers;
    }

    private static List<TimelineClip> BuildModerateClips(StudioProject project, int targetCount)
    {
        // Every third generated clip gets an asset id, and starts advance 115 ms per index, so
        // index 200 begins at 23 s.
        var clips = project.TimelineTracks.SelectMany(track => track.Clips).Select(CloneClip).ToList();
        for (int index = clips.Count; index < targetCount; index++)
        {
            clips.Add(new TimelineClip
            {
                Name = $"Clip {index:0000}",
                AssetId = index % 3 == 0 ? $"asset-{index:0000}" : null,
                Start = TimeSpan.FromMilliseconds(index * 115L),
                Duration = TimeSpan.FromMilliseconds(900 + (index % 8) * 120L),
            });
        }
        return clips;
    }

    /// <summary>
    /// Any quality name other than the three listed falls back to 0.75.
    /// </summary>
    private static double QualityScale(string previewQuality) => previewQuality switch
    {
        "Draft" => 0.5,
        "Still" => 0.25,
        "Full" => 1,
        _ => 0.75,
    };

    /// <summary>
    /// Tags gets its own list so changing the copy's tags leaves the project's asset untouched.
    /// </summary>
    private static MediaAsset CloneAsset(MediaAsset asset) => new()
    {
        Id = asset.Id,
        Name = asset.Name,
        Kind = asset.Kind,
        Folder = asset.Folder,
        IsFavorite = asset.IsFavorite,
        Tags = asset.Tags.ToList(),
        ThumbnailPath = asset.ThumbnailPath,
    };

    private static Layer CloneLayer(Layer layer) => new()
    {
        Id = layer.Id,
        Name = layer.Name,
        Kind = layer.Kind,
        X = layer.X,
        Y = layer.Y,
        Width = layer.Width,
        Height = layer.Height,
        IsVisible = layer.IsVisible,
        IsSelected = layer.IsSelected,
    };

    private static TimelineClip CloneClip(TimelineClip clip) => new()
    {
        Id = clip.Id,
        Name = clip.Name,
        AssetId = clip.AssetId,
        LayerId = clip.LayerId,
        Start = clip.Start,
        Duration = clip.Duration,
        InPoint = clip.InPoint,
        OutPoint = clip.OutPoint,
        PreviewImagePath = clip.PreviewImagePath,
        PreviewFrameWidth = clip.PreviewFrameWidth,
        PreviewFrameHeight = clip.PreviewFrameHeight,
        PreviewFrameCount = clip.PreviewFrameCount,
    };
}
