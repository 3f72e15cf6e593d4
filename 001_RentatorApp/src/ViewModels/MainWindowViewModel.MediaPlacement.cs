/*
 * Places built-in pack items (emoji Lottie animations and effect videos) on the canvas and
 * timeline, and applies reveal mattes to clips already on the timeline. Pack items are looked up
 * by id, ignoring case. A project asset that carries the same built-in id in its Metadata is
 * refreshed from the pack and reused; otherwise a new asset is created, and AddMediaAssetToCanvas
 * does the placement. Reveal changes go through _commandHistory as before/after snapshots, so they
 * can be undone. The remaining helpers size and clamp layers, clone assets between global and
 * project scope, pick track positions and names, and derive timeline preview data.
 */
using System.Globalization;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Returns false and sets StatusMessage only when the id is not in the pack. Once the emoji is
    /// found it returns true.
    /// </summary>
    public bool TryAddEmojiLottieById(
        string emojiId,
        TimeSpan? timelineStart = null,
        double? canvasCenterX = null,
        double? canvasCenterY = null,
        int? preferredTimelineTrackIndex = null)
    {
        // The pack must be loaded before _allEmojiLotties is searched.
        EnsureEmojiLottieLibraryLoaded();
        var emoji = _allEmojiLotties.FirstOrDefault(item =>
            item.Id.Equals(emojiId, StringComparison.OrdinalIgnoreCase));
        if (emoji is null)
        {
            StatusMessage = $"Emoji lottie {emojiId} was not found in the built-in asset pack.";
            return false;
        }

        // The "builtinLottieId" key is written by CreateEmojiLottieMediaAsset. Matching on it lets
        // repeated drops of the same emoji share one project asset.
        var asset = Project.MediaAssets.FirstOrDefault(item =>
            item.Kind == AssetKind.Lottie &&
            item.Metadata.TryGetValue("builtinLottieId", out var existingId) &&
            existingId.Equals(emoji.Id, StringComparison.OrdinalIgnoreCase));
        if (asset is null)
        {
            asset = CreateEmojiLottieMediaAsset(emoji);
        }
        else
        {
            // Paths are refreshed from the pack, and the missing flags are cleared, so an asset
            // once marked missing points at the current pack files.
            asset.SourcePath = emoji.LottiePath;
            asset.ThumbnailPath = emoji.PreviewPath;
            asset.IsMissing = false;
            asset.MissingReason = "";
        }

        // Without an explicit start the clip lands at the playhead. The scrub position moves only
        // when the caller supplied a time.
        var requestedTimelineStart = timelineStart ?? Project.TimelineState.CurrentTime;
        if (timelineStart is not null) TimelineScrubSeconds = timelineStart.Value.TotalSeconds;
        AddMediaAssetToCanvas(
            asset,
            requestedTimelineStart,
            canvasCenterX,
            canvasCenterY,
            canvasCenterX is null && canvasCenterY is null,
            preferredTimelineTrackIndex,
            false,
            null);
        return true;
    }

    /// <summary>
    /// Works like TryAddEmojiLottieById, but success here means AddEffectVideoToCanvas returned a
    /// placement.
    /// </summary>
    public bool TryAddEffectVideoById(
        string effectId,
        TimeSpan? timelineStart = null,
        double? canvasCenterX = null,
        double? canvasCenterY = null,
        int? preferredTimelineTrackIndex = null)
    {
        EnsureEffectVideoLibraryLoaded();
        var effect = _allEffectVideos.FirstOrDefault(item =>
            item.Id.Equals(effectId, StringComparison.OrdinalIgnoreCase));
        if (effect is null)
        {
            StatusMessage = $"Effect video {effectId} was not found in the built-in asset pack.";
            return false;
        }

        var requestedTimelineStart = timelineStart ?? Project.TimelineState.CurrentTime;
        var placement = AddEffectVideoToCanvas(
            effect,
            requestedTimelineStart,
            canvasCenterX,
            canvasCenterY,
            preferredTimelineTrackIndex,
            updateTimelineScrub: timelineStart is not null);
        return placement is not null;
    }

    /// <summary>
    /// Reuses a video asset tagged with "builtinEffectVideoId", or creates one. A reused asset gets
    /// its size, duration, alpha settings and preview-strip keys rewritten, so it matches what
    /// CreateEffectVideoMediaAsset would produce now.
    /// </summary>
    private TimelineMediaPlacement? AddEffectVideoToCanvas(
        EffectVideoAsset effect,
        TimeSpan start,
        double? canvasCenterX,
        double? canvasCenterY,
        int? preferredTimelineTrackIndex,
        bool updateTimelineScrub)
    {
        var asset = Project.MediaAssets.FirstOrDefault(item =>
            item.Kind == AssetKind.Video &&
            item.Metadata.TryGetValue("builtinEffectVideoId", out var existingId) &&
            existingId.Equals(effect.Id, StringComparison.OrdinalIgnoreCase));
        if (asset is null)
        {
            asset = CreateEffectVideoMediaAsset(effect);
        }
        else
        {
            asset.SourcePath = effect.VideoPath;
            asset.ThumbnailPath = effect.PreviewPath;
            asset.Width = effect.Width;
            asset.Height = effect.Height;
            asset.Duration = effect.Duration;
            asset.IsMissing = false;
            asset.MissingReason = "";
            // bool.ToString yields "True" or "False".
            asset.Metadata["hasAlpha"] = effect.HasAlpha.ToString();
            asset.Metadata["alphaMatteColor"] = effect.AlphaMatteColor;
            ApplyEffectPreviewMetadata(asset, effect);
        }

        if (updateTimelineScrub)
        {
            TimelineScrubSeconds = start.TotalSeconds;
        }

        return AddMediaAssetToCanvas(
            asset,
            start,
            canvasCenterX,
            canvasCenterY,
            canvasCenterX is null && canvasCenterY is null,
            preferredTimelineTrackIndex,
            false,
            null);
    }

    /// <summary>
    /// The target clip is found in this order: a clip under the time on the preferred track, then
    /// one on any track, then SelectedClip. If none is found, it fails with a hint in
    /// StatusMessage.
    /// </summary>
    public bool TryApplyRevealTransitionById(
        string revealId,
        TimeSpan? timelineTime = null,
        int? preferredTimelineTrackIndex = null)
    {
        EnsureRevealTransitionLibraryLoaded();
        var reveal = _allRevealTransitions.FirstOrDefault(item =>
            item.Id.Equals(revealId, StringComparison.OrdinalIgnoreCase));
        if (reveal is null)
        {
            StatusMessage = $"Reveal matte {revealId} was not found in the built-in asset pack.";
            return false;
        }

        var time = timelineTime ?? Project.TimelineState.CurrentTime;
        var clip = FindTimelineClipAt(time, preferredTimelineTrackIndex) ?? SelectedClip;
        if (clip is null)
        {
            StatusMessage = "Drop a reveal on top of a timeline clip.";
            return false;
        }

        // before is captured ahead of ApplyRevealEffectBounds. after is the clip's current list
        // plus a clone of the new effect, and these two lists drive the redo and undo actions.
        var before = CloneRevealEffects(clip);
        var effect = CreateRevealEffect(reveal);
        // The offset is relative to the clip. A drop at 12s on a clip starting at 10s passes 2s.
        ApplyRevealEffectBounds(clip, effect, time - clip.Start, effect.Duration);
        var after = CloneRevealEffects(clip);
        after.Add(CloneRevealEffect(effect));
        _commandHistory.Execute(
            Project,
            $"Apply {reveal.Name}",
            EditorCommandScope.Timeline,
            () =>
            {
                RestoreRevealEffects(clip, after);
                // The new effect is found in the restored list by its Id, then selected.
                SelectRevealEffect(clip.RevealEffects.First(item => item.Id == effect.Id));
            },
            () =>
            {
                RestoreRevealEffects(clip, before);
                // Undo removes the effect and selects the clip instead.
                _timelineEditingService.SelectClip(Project, clip.Id);
            },
            $"{clip.Name}: {before.Count} reveal effect(s).",
            $"{clip.Name}: {after.Count} reveal effect(s).");
        // Collections are refreshed only after the command has run, so the UI shows the applied
        // state.
        RefreshCollections();
        StatusMessage = $"Applied {reveal.Name} to {clip.Name}.";
        return true;
    }

    /// <summary>
    /// Duration and ConcealDuration both start at the pack's DefaultDuration. Reveal follows
    /// SupportsReveal, and conceal always starts disabled. SupportsConceal is kept only as an
    /// invariant-culture string in Metadata.
    /// </summary>
    private static RevealEffectInstance CreateRevealEffect(RevealTransitionAsset reveal)
    {
        return new RevealEffectInstance
        {
            AssetId = reveal.Id,
            Name = reveal.Name,
            VideoPath = reveal.VideoPath,
            PreviewPath = reveal.PreviewPath ?? "",
            PreviewStripPath = reveal.PreviewStripPath ?? "",
            PreviewStripFrameWidth = reveal.PreviewStripFrameWidth,
            PreviewStripFrameHeight = reveal.PreviewStripFrameHeight,
            PreviewStripFrameCount = reveal.PreviewStripFrameCount,
            Duration = reveal.DefaultDuration,
            ConcealDuration = reveal.DefaultDuration,
            RevealEnabled = reveal.SupportsReveal,
            ConcealEnabled = false,
            Metadata =
            {
                ["sourceResourceId"] = reveal.SourceResourceId,
                ["matteKind"] = reveal.MatteKind,
                ["supportsConceal"] = reveal.SupportsConceal.ToString(CultureInfo.InvariantCulture)
            }
        };
    }

    /// <summary>
    /// Clip bounds are inclusive at both ends, so the latest-starting clip wins at a boundary. With
    /// clips at 0–5s and 5–8s, time 5s returns the second clip. Returns null when no clip covers
    /// the time.
    /// </summary>
    private TimelineClip? FindTimelineClipAt(TimeSpan time, int? preferredTimelineTrackIndex)
    {
        // The `is >= 0` pattern is false for null, so a missing or out-of-range index goes
        // straight to the search over all tracks.
        if (preferredTimelineTrackIndex is >= 0 &&
            preferredTimelineTrackIndex.Value < Project.TimelineTracks.Count)
        {
            var preferred = Project.TimelineTracks[preferredTimelineTrackIndex.Value].Clips
                .Where(clip => clip.Start <= time && time <= clip.Start + clip.Duration)
                .OrderByDescending(clip => clip.Start)
                .FirstOrDefault();
            if (preferred is not null) return preferred;
        }

        return Project.TimelineTracks
            .SelectMany(track => track.Clips)
            .Where(clip => clip.Start <= time && time <= clip.Start + clip.Duration)
            .OrderByDescending(clip => clip.Start)
            .FirstOrDefault();
    }

    /// <summary>
    /// Width, height and duration are fixed at 512×512 and 3s, whatever the source. The
    /// "builtinLottieId" key is what TryAddEmojiLottieById matches to reuse the asset.
    /// </summary>
    private static MediaAsset CreateEmojiLottieMediaAsset(EmojiLottieAsset emoji)
    {
        return new MediaAsset
        {
            Name = emoji.Name,
            Kind = AssetKind.Lottie,
            SourcePath = emoji.LottiePath,
            ThumbnailPath = emoji.PreviewPath,
            Width = 512,
            Height = 512,
            Duration = TimeSpan.FromSeconds(3),
            Tags = ["emoji", "lottie", emoji.Category, emoji.CategoryDisplayName],
            Metadata =
            {
                ["builtinAssetPack"] = "emoji-lotties",
                ["builtinLottieId"] = emoji.Id,
                ["assetKind"] = AssetKind.Lottie.ToString()
            }
        };
    }

    /// <summary>
    /// Both the canvas-stillstrip and filmstrip keys point at the same preview strip. Numbers are
    /// written with the invariant culture, so ResolveAssetMetadataInt can read them back.
    /// </summary>
    private static MediaAsset CreateEffectVideoMediaAsset(EffectVideoAsset effect)
    {
        return new MediaAsset
        {
            Name = effect.Name,
            Kind = AssetKind.Video,
            SourcePath = effect.VideoPath,
            ThumbnailPath = effect.PreviewPath,
            Width = effect.Width,
            Height = effect.Height,
            Duration = effect.Duration,
            Tags = ["effect", "video", "overlay", effect.Category, effect.CategoryDisplayName],
            Metadata =
            {
                ["builtinAssetPack"] = "effects-videos",
                ["builtinEffectVideoId"] = effect.Id,
                ["builtinEffectSourceResourceId"] = effect.SourceResourceId,
                ["assetKind"] = AssetKind.Video.ToString(),
                ["hasAlpha"] = effect.HasAlpha.ToString(),
                ["alphaMatteColor"] = effect.AlphaMatteColor,
                ["canvasStillstripPath"] = effect.PreviewStripPath ?? "",
                ["canvasStillstripFrameWidth"] = effect.PreviewStripFrameWidth.ToString(CultureInfo.InvariantCulture),
                ["filmstripPath"] = effect.PreviewStripPath ?? "",
                ["filmstripFrameWidth"] = effect.PreviewStripFrameWidth.ToString(CultureInfo.InvariantCulture),
                ["filmstripFrameHeight"] = effect.PreviewStripFrameHeight.ToString(CultureInfo.InvariantCulture),
                ["filmstripFrameCount"] = effect.PreviewStripFrameCount.ToString(CultureInfo.InvariantCulture)
            }
        };
    }

    /// <summary>
    /// Must write the same preview keys and values as CreateEffectVideoMediaAsset, or reused effect
    /// assets will show different previews from new ones.
    /// </summary>
    private static void ApplyEffectPreviewMetadata(MediaAsset asset, EffectVideoAsset effect)
    {
        asset.Metadata["canvasStillstripPath"] = effect.PreviewStripPath ?? "";
        asset.Metadata["canvasStillstripFrameWidth"] = effect.PreviewStripFrameWidth.ToString(CultureInfo.InvariantCulture);
        asset.Metadata["filmstripPath"] = effect.PreviewStripPath ?? "";
        asset.Metadata["filmstripFrameWidth"] = effect.PreviewStripFrameWidth.ToString(CultureInfo.InvariantCulture);
        asset.Metadata["filmstripFrameHeight"] = effect.PreviewStripFrameHeight.ToString(CultureInfo.InvariantCulture);
        asset.Metadata["filmstripFrameCount"] = effect.PreviewStripFrameCount.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// When the layer is at least as large as the canvas, it is centred instead, giving a zero or
    /// negative offset: canvas 1920 and layer 2000 give -40. Otherwise the coordinate is kept
    /// within [0, canvas − layer]: canvas 1920, layer 400 and coordinate 1700 give 1520.
    /// </summary>
    private static double ClampLayerCoordinate(
        double coordinate,
        double canvasLength,
        double layerLength)
    {
        if (canvasLength <= layerLength)
        {
            return (canvasLength - layerLength) / 2;
        }

        return Math.Clamp(coordinate, 0, canvasLength - layerLength);
    }

    /// <summary>
    /// Gets a new hex Guid id unless preserveId is set. The Metadata copy always ignores key case.
    /// "sourceScope" is set to "global", and "globalAssetId" holds the source asset's id.
    /// </summary>
    private static MediaAsset CloneMediaAssetReference(MediaAsset asset, bool preserveId = false)
    {
        return new MediaAsset
        {
            Id = preserveId ? asset.Id : Guid.NewGuid().ToString("N"),
            Name = asset.Name,
            Kind = asset.Kind,
            SourcePath = asset.SourcePath,
            ProjectRelativePath = asset.ProjectRelativePath,
            ThumbnailPath = asset.ThumbnailPath,
            WaveformPreviewPath = asset.WaveformPreviewPath,
            TransparencyPreviewPath = asset.TransparencyPreviewPath,
            Folder = asset.Folder,
            IsFavorite = asset.IsFavorite,
            IsMissing = asset.IsMissing,
            MissingReason = asset.MissingReason,
            HasTransparency = asset.HasTransparency,
            Width = asset.Width,
            Height = asset.Height,
            Duration = asset.Duration,
            ImportedAt = asset.ImportedAt,
            LastVerifiedAt = asset.LastVerifiedAt,
            Tags = asset.Tags.ToList(),
            Metadata = new Dictionary<string, string>(asset.Metadata, StringComparer.OrdinalIgnoreCase)
            {
                ["sourceScope"] = "global",
                ["globalAssetId"] = asset.Id
            }
        };
    }

    /// <summary>
    /// The source Id is not copied. The two global-scope markers that CloneMediaAssetReference adds
    /// are removed, so the project copy no longer reads as a global reference.
    /// </summary>
    private static MediaAsset CloneMediaAssetForProject(MediaAsset asset)
    {
        var clone = new MediaAsset
        {
            Name = asset.Name,
            Kind = asset.Kind,
            SourcePath = asset.SourcePath,
            ProjectRelativePath = asset.ProjectRelativePath,
            ThumbnailPath = asset.ThumbnailPath,
            WaveformPreviewPath = asset.WaveformPreviewPath,
            TransparencyPreviewPath = asset.TransparencyPreviewPath,
            Folder = asset.Folder,
            IsFavorite = asset.IsFavorite,
            IsMissing = asset.IsMissing,
            MissingReason = asset.MissingReason,
            HasTransparency = asset.HasTransparency,
            Width = asset.Width,
            Height = asset.Height,
            Duration = asset.Duration,
            ImportedAt = asset.ImportedAt,
            LastVerifiedAt = asset.LastVerifiedAt,
            Tags = asset.Tags.ToList(),
            Metadata = new Dictionary<string, string>(asset.Metadata, StringComparer.OrdinalIgnoreCase)
        };
        clone.Metadata.Remove("sourceScope");
        clone.Metadata.Remove("globalAssetId");
        return clone;
    }

    /// <summary>
    /// The index is clamped, so the insert stays within the list bounds.
    /// </summary>
    private void InsertDedicatedMediaTrack(TimelineTrack track, TrackKind trackKind)
    {
        var insertIndex = DedicatedMediaTrackInsertIndex(Project.TimelineTracks, trackKind);
        Project.TimelineTracks.Insert(Math.Clamp(insertIndex, 0, Project.TimelineTracks.Count), track);
    }

    /// <summary>
    /// There are three outcomes. With an empty timeline, it returns a new track at index 0. If the
    /// hovered track has the same kind and an adjacent start is found, it returns that track with
    /// the clip snapped; only then are both booleans true. Otherwise it returns a new track at the
    /// clamped index, named for the kind.
    /// </summary>
    private TimelineDropPlacement BuildTimelineDropPlacement(
        TrackKind trackKind,
        int preferredTrackIndex,
        TimelineClip clip,
        TimeSpan requestedStart)
    {
        if (Project.TimelineTracks.Count == 0)
        {
            clip.Start = requestedStart;
            return new TimelineDropPlacement(
                new TimelineTrack { Name = "Timeline row", Kind = trackKind },
                false,
                0,
                false);
        }

        // Clamps the index: with 3 tracks, 9 becomes 2 and -1 becomes 0.
        var safeIndex = Math.Clamp(preferredTrackIndex, 0, Project.TimelineTracks.Count - 1);
        var hoveredTrack = Project.TimelineTracks[safeIndex];
        if (hoveredTrack.Kind == trackKind)
        {
            // Start is set to the requested time before the adjacency search and stays there when
            // no adjacent start is found.
            clip.Start = requestedStart;
            if (TryFindAdjacentClipStart(hoveredTrack, clip, requestedStart, out var adjacentStart))
            {
                clip.Start = adjacentStart;
                return new TimelineDropPlacement(
                    hoveredTrack,
                    true,
                    safeIndex,
                    true);
            }
        }

        clip.Start = requestedStart;
        return new TimelineDropPlacement(
            new TimelineTrack
            {
                Name = BuildDedicatedMediaTrackNameForKind(clip.Name, trackKind),
                Kind = trackKind
            },
            false,
            safeIndex,
            false);
    }

    private static int DedicatedMediaTrackInsertIndex(IReadOnlyList<TimelineTrack> tracks, TrackKind trackKind)
    {
        // Audio tracks are always appended after every existing track.
        if (trackKind == TrackKind.Audio)
        {
            return tracks.Count;
        }

        // Non-audio tracks go right after the last visual track, or at index 0 when there are none.
        // Example: with kinds [Visual, Visual, Audio], the result is 2.
        var lastVideoIndex = tracks
            .Select((track, index) => new { track, index })
            .Where(item => item.track.Kind == TrackKind.Visual)
            .Select(item => item.index + 1)
            .DefaultIfEmpty(0)
            .Max();
        return lastVideoIndex;
    }

    /// <summary>
    /// Only audio assets get the " audio" suffix; other kinds use the asset name as it is.
    /// </summary>
    private static string BuildDedicatedMediaTrackName(MediaAsset asset)
    {
        if (asset.Kind == AssetKind.Audio)
        {
            return BuildDedicatedMediaTrackNameForKind(asset.Name, TrackKind.Audio);
        }

        return asset.Name;
    }

    private static string BuildDedicatedMediaTrackNameForKind(string name, TrackKind trackKind)
    {
        return trackKind == TrackKind.Audio ? $"{name} audio" : name;
    }

    /// <summary>
    /// A non-blank filmstrip path is used first. Otherwise kinds ordered before Audio in the
    /// AssetKind enum fall back to ProjectRelativePath, and all other kinds get an empty path. This
    /// depends on the enum's order.
    /// </summary>
    private string ResolveAssetTimelinePreviewPath(MediaAsset asset)
    {
        if (asset.Metadata.TryGetValue("filmstripPath", out var filmstripPath) &&
            !string.IsNullOrWhiteSpace(filmstripPath))
        {
            return ResolveMediaStoragePath(asset, filmstripPath);
        }

        return asset.Kind < AssetKind.Audio
            ? ResolveMediaStoragePath(asset, asset.ProjectRelativePath)
            : "";
    }

    private void ApplyAssetTimelinePreviewMetadata(TimelineClip clip, MediaAsset asset)
    {
        clip.PreviewImagePath = ResolveAssetTimelinePreviewPath(asset);
        // Each frame value is 0 when the key is missing or not a positive integer.
        clip.PreviewFrameWidth = ResolveAssetMetadataInt(asset, "filmstripFrameWidth");
        clip.PreviewFrameHeight = ResolveAssetMetadataInt(asset, "filmstripFrameHeight");
        clip.PreviewFrameCount = ResolveAssetMetadataInt(asset, "filmstripFrameCount");
    }

    /// <summary>
    /// For example, "48" gives 48, while "-3", "0" and "abc" all give 0.
    /// </summary>
    private static int ResolveAssetMetadataInt(MediaAsset asset, string key)
    {
        return asset.Metadata.TryGetValue(key, out var raw) &&
               int.TryParse(raw, out var value) &&
               value > 0
            ? value
            : 0;
    }

    private static (double Width, double Height) CalculateMediaLayerSize(MediaAsset asset, double canvasWidth, double canvasHeight)
    {
        // Audio clips have no spatial presence, so they get a small fixed footprint.
        if (asset.Kind == AssetKind.Audio)
        {
            // The width is 55% of the canvas but never goes past 520. The height is always 70.
            return (
                Width: Math.Min(520, canvasWidth * 0.55d),
                Height: 70);
        }

        // Lottie emoji overlays get a square, sticker-sized box.
        if (asset.Kind == AssetKind.Lottie)
        {
            // Takes 24% of the shorter canvas side, kept between 140 and 280. A 1920×1080 canvas
            // gives 259.2; a 400-wide canvas gives 96, which is raised to 140.
            var emojiSize = Math.Clamp(Math.Min(canvasWidth, canvasHeight) * 0.24d, 140, 280);
            return (
                Width: emojiSize,
                Height: emojiSize);
        }

        // Unknown source sizes default to 1280×720 for video and 640×360 otherwise.
        var sourceWidth = asset.Width ?? (asset.Kind == AssetKind.Video ? 1280 : 640);
        var sourceHeight = asset.Height ?? (asset.Kind == AssetKind.Video ? 720 : 360);
        // Video may fill the whole canvas. Other kinds are limited to 62% of the width and 56% of
        // the height, but never less than 180 and 140.
        var maxWidth = asset.Kind == AssetKind.Video ? canvasWidth : Math.Max(180, canvasWidth * 0.62);
        var maxHeight = asset.Kind == AssetKind.Video ? canvasHeight : Math.Max(140, canvasHeight * 0.56);
        // The smaller ratio fits both sides while keeping the aspect ratio. A 3840×2160 video on a
        // 1920×1080 canvas gives 0.5, so 1920×1080. Math.Max(1, …) avoids dividing by zero.
        var scale = Math.Min(maxWidth / Math.Max(1, sourceWidth), maxHeight / Math.Max(1, sourceHeight));
        // A bad scale, such as a zero or non-finite canvas size, falls back to 1, which is the
        // source size.
        if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0)
        {
            scale = 1;
        }

        // The 80×60 minimum can change the aspect ratio for very small results.
        return (
            Width: Math.Max(80, sourceWidth * scale),
            Height: Math.Max(60, sourceHeight * scale));
    }

    /// <summary>
    /// Produces 32 bar heights from the seed. string.GetHashCode is randomised per process in .NET,
    /// so the shape repeats only within one run.
    /// </summary>
    private static List<float> BuildTimelineAudioWaveform(string seed)
    {
        var hash = Math.Abs(seed.GetHashCode(StringComparison.Ordinal));
        return Enumerable.Range(0, 32)
            .Select(index =>
            {
                // A half-sine envelope is low at the ends and peaks in the middle. Index 0 gives
                // about 0.095 and index 16 about 0.999.
                var envelope = Math.Sin((index + 1) / 33.0 * Math.PI);
                // Four bits of the hash, shifted by index mod 16, add between 0 and 0.15.
                var variation = ((hash >> (index % 16)) & 15) / 100.0;
                // A middle bar with no variation gives 0.18 + 0.64 × 0.999 ≈ 0.82. The clamp keeps
                // every bar between 0.08 and 0.96.
                return (float)Math.Clamp(0.18 + envelope * 0.64 + variation, 0.08, 0.96);
            })
            .ToList();
    }

    /// <summary>
    /// Fills only null ContentKind and MediaKind values: the first from active-scene layers matched
    /// by LayerId, the second from the resolved asset. ToDictionary throws if two layer ids differ
    /// only by case.
    /// </summary>
    private void EnsureTimelineClipContentKinds()
    {
        var layersById = ActiveScene.Layers.ToDictionary(layer => layer.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var clip in Project.TimelineTracks.SelectMany(track => track.Clips))
        {
            if (clip.ContentKind is null && clip.LayerId is not null && layersById.TryGetValue(clip.LayerId, out var layer))
            {
                clip.ContentKind = layer.Kind;
            }

            if (clip.MediaKind is null && clip.AssetId is not null)
            {
                clip.MediaKind = ResolveMediaAsset(clip.AssetId)?.Kind;
            }
        }
    }
}
