/*
 * Rebuilds the view model's browser collections (motion phases, categories and presets, templates,
 * saved scenes, layer tree) from current state, and builds the preview models the canvas draws for
 * each layer. BuildLayerPreviewForClip merges layer animation, clip keyframes, object motion and
 * timeline transition opacity into one display transform. It also works out the media file,
 * playback position, still strip and stacking order. For a group layer it recurses through
 * RenderGroupComposite, which builds each visible child's preview, shifts it into the group's
 * coordinates and draws it into a frozen bitmap. A HashSet of group ids is passed down the
 * recursion so that a group reached again inside itself yields no bitmap. Media lookups check
 * project assets before global ones and fall back step by step to whichever file exists.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;
namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Marks the active phase, makes sure the active category belongs to that phase, rebuilds the
    /// category and preset lists with their selection flags, then raises change notifications for
    /// the derived properties.
    /// </summary>
    private void RefreshMotionBrowser()
    {
        foreach (var item in MotionPhases)
        {
            item.IsSelected = item.Phase.Equals(_activeMotionPhase, StringComparison.OrdinalIgnoreCase);
        }

        var categories = ObjectMotionCatalog.Categories(_activeMotionPhase);
        if (!categories.Contains(_activeMotionCategory, StringComparer.OrdinalIgnoreCase))
        {
            // Resetting here, before the lists are rebuilt, means the category flags and the
            // preset query below both use a category that exists; a phase with no categories falls
            // back to "Position".
            _activeMotionCategory = categories.FirstOrDefault() ?? "Position";
        }

        Replace(MotionCategories, categories.Select(item => new MotionCategoryViewModel(item, item.Equals(_activeMotionCategory, StringComparison.OrdinalIgnoreCase))));
        // Preset ids already applied to the selected clip, compared case-insensitively; with no
        // selected clip the set is empty and no preset is marked.
        var selectedMotionIds = SelectedClip?.Motions.Select(item => item.PresetId).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Replace(MotionPresets, ObjectMotionCatalog.For(_activeMotionPhase, _activeMotionCategory).Select(item => new MotionPresetViewModel(item, selectedMotionIds.Contains(item.Id))));
        OnPropertyChanged(nameof(ActiveMotionPhase));
        OnPropertyChanged(nameof(ActiveMotionCategory));
        OnPropertyChanged(nameof(MotionInspectorSummary));
        OnPropertyChanged(nameof(ActiveMotionPreviewLabel));
    }

    private IEnumerable<MediaAsset> ActiveMediaAssets()
    {
        if (!IsGlobalMediaScope)
        {
            // In project scope, assets that count as global references are left out of the list.
            return Project.MediaAssets.Where(asset => !IsGlobalMediaReference(asset));
        }

        return Preferences.GlobalMediaAssets;
    }

    private void RefreshTemplates()
    {
        Replace(TemplatePackages, _templateLibraryService.Search(Project, SearchQuery, TemplateCategory));
        OnPropertyChanged(nameof(TemplateSummary));
    }

    private void RefreshSceneGroups()
    {
        // A blank or whitespace-only query matches every saved scene.
        var query = SearchQuery.Trim();
        // The built-in group list is always emptied here; only saved scenes are filled in.
        Replace(BuiltInSceneGroups, []);
        // A scene matches if the query appears in any of four text fields; results are newest
        // first, and ties are sorted by name.
        var mySceneGroups = Preferences.MyScenes
            .Where(item => string.IsNullOrWhiteSpace(query)
                || item.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || item.Category.Contains(query, StringComparison.OrdinalIgnoreCase)
                || item.Description.Contains(query, StringComparison.OrdinalIgnoreCase)
                || item.PreviewLabel.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.UpdatedAt)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase);
        Replace(MySceneGroups, mySceneGroups);
        OnPropertyChanged(nameof(SceneLibrarySummary));
    }

    private void RefreshLayerTree()
    {
        // The tree is always built for the whole scene. When a group layer is active and found in
        // it, only that group's children are shown; otherwise the roots are shown.
        var rootNodes = _layerTreeService.Build(ActiveScene, Project.Selection, LayerSearchQuery);
        if (ActiveGroupLayer is { } groupLayer && FindLayerTreeNode(rootNodes, groupLayer.Id) is { } groupNode)
        {
            Replace(LayerTreeNodes, groupNode.Children);
            return;
        }

        Replace(LayerTreeNodes, rootNodes);
    }

    /// <summary>
    /// Depth-first pre-order search: each node is tested before its descendants, and the first
    /// match wins. Returns null when no node in any branch matches.
    /// </summary>
    private static LayerTreeNode? FindLayerTreeNode(IEnumerable<LayerTreeNode> nodes, string layerId)
    {
        foreach (var node in nodes)
        {
            if (node.LayerId.Equals(layerId, StringComparison.OrdinalIgnoreCase))
            {
                return node;
            }

            var child = FindLayerTreeNode(node.Children, layerId);
            if (child is not null)
            {
                return child;
            }
        }

        return null;
    }

    private LayerPreviewViewModel BuildLayerPreview(Layer layer)
    {
        return BuildLayerPreviewForClip(layer, ActiveClipForLayer(layer.Id));
    }

    /// <summary>
    /// groupStack starts empty for a top-level call; nested group rendering passes the same set
    /// down. renderTime overrides the timeline's current time for grouped children.
    /// </summary>
    private LayerPreviewViewModel BuildLayerPreviewForClip(Layer layer, TimelineClip? clip, bool applyTimelineTransitionOpacity = true, HashSet<string>? groupStack = null, TimeSpan? renderTime = null)
    {
        groupStack ??= [];
        // The text height is updated before the layer's size is read below, for motion evaluation
        // and group bitmap size.
        UpdateTextLayerAutoHeight(layer);
        var currentTime = renderTime ?? Project.TimelineState.CurrentTime;
        // Local time is measured from the clip start and is negative before the clip begins;
        // without a clip the absolute time is used.
        var localTime = clip is null ? currentTime : currentTime - clip.Start;
        if (clip is not null && clip.LayerAnimation?.IsEnabled is true)
        {
            EnsureLayerAnimationBoundaries(clip.LayerAnimation, layer, clip.Duration, clip.LayerAnimation.EnabledProperties);
        }
        // The four motion sources are combined in the returned model: X, Y and rotation are added,
        // while opacity and scale are multiplied.
        var animatedState = LayerAnimationEvaluator.Evaluate(layer, clip, localTime);
        var keyframeOpacity = EvaluateKeyframeValue(clip, "opacity", localTime, 1d);
        var keyframeScale = EvaluateKeyframeValue(clip, "scale", localTime, 1d);
        var keyframeX = EvaluateKeyframeValue(clip, "x", localTime, 0d);
        var keyframeY = EvaluateKeyframeValue(clip, "y", localTime, 0d);
        var keyframeRotation = EvaluateKeyframeValue(clip, "rotation", localTime, 0d);
        var motionTransform = _objectMotionEngineService.Evaluate(clip, localTime, layer.Width, layer.Height);
        var timelineTransitionOpacity = applyTimelineTransitionOpacity && clip is not null ? TimelineTransitionOpacityForClip(clip, currentTime) : 1d;
        var revealMaskPreview = clip is null ? null : ResolveRevealMaskPreview(clip, localTime);
        var mediaAsset = ResolveMediaAsset(layer.AssetId);
        var mediaPath = ResolveMediaPath(mediaAsset);
        // Speed defaults to 1 and is kept within 0.01 to 16.
        var mediaPlaybackSpeed = Math.Clamp(clip?.Speed ?? 1d, 0.01d, 16d);
        var mediaPosition = clip?.InPoint ?? TimeSpan.Zero;
        // Example: InPoint 2s, local time 3s, speed 2 gives 2s + 6s = 8s. A negative local time
        // counts as zero, so the position never lands before InPoint.
        mediaPosition += TimeSpan.FromTicks((long)(Math.Max(0L, localTime.Ticks) * mediaPlaybackSpeed));
        // The cap applies only when OutPoint lies after InPoint, so an unset or zero OutPoint does
        // not pin playback.
        if (clip is not null && clip.OutPoint > clip.InPoint && mediaPosition > clip.OutPoint)
        {
            mediaPosition = clip.OutPoint;
        }
        var mediaStripPath = ResolveAssetCanvasStillstripPath(mediaAsset);
        var mediaStripFrameWidth = ResolveAssetCanvasStillFrameWidth(mediaAsset);
        var frameDrivenMedia = IsFrameDrivenVideoAsset(mediaAsset);
        var layerIndex = Math.Max(0, ActiveScene.Layers.IndexOf(layer));
        // Index of the track that holds this clip; -1 when there is no clip or no track contains
        // it.
        int trackIndex = clip is null ? -1 : Project.TimelineTracks.FindIndex(track => track.Clips.Any(candidate => candidate.Id.Equals(clip.Id, StringComparison.OrdinalIgnoreCase)));
        // Example: with 3 tracks, a clip on track 0 at layer index 4 gives 3*10000+4 = 30004, and
        // on track 2 gives 10004. Earlier tracks get higher values. Layers without a track keep
        // just their layer index.
        int zIndex = trackIndex >= 0 ? (Project.TimelineTracks.Count - trackIndex) * 10_000 + layerIndex : layerIndex;
        if (frameDrivenMedia)
        {
            // Frame-driven effect videos get 1000 added to the value.
            zIndex += 1000;
        }
        // When the layer has no colour-key settings, default settings are created and stored on
        // the layer itself.
        var colorKey = layer.TransparentColorKey ??= new TransparentColorKeySettings();
        // Shape layers always get scale 1, and the combined opacity is clamped to 0 to 1.
        // Reveal-mask fields fall back to an empty path, zero times and a frame width of 160. Only
        // group layers get a composite bitmap.
        return new LayerPreviewViewModel(
            layer,
            animatedState.X + keyframeX + motionTransform.X,
            animatedState.Y + keyframeY + motionTransform.Y,
            Math.Clamp(animatedState.Opacity * keyframeOpacity * motionTransform.Opacity * timelineTransitionOpacity, 0d, 1d),
            layer.Kind is LayerKind.Shape ? 1d : animatedState.ScaleX * keyframeScale * motionTransform.ScaleX,
            layer.Kind is LayerKind.Shape ? 1d : animatedState.ScaleY * keyframeScale * motionTransform.ScaleY,
            animatedState.Rotation + keyframeRotation + motionTransform.Rotation,
            motionTransform.SkewX,
            motionTransform.SkewY,
            animatedState.BlurRadius,
            animatedState.FillColor, mediaAsset?.Kind ?? AssetKind.Unknown, mediaPath, mediaPosition, Math.Clamp(clip?.Volume ?? 1d, 0d, 1d), mediaPlaybackSpeed, mediaStripPath, mediaStripFrameWidth,
            colorKey.IsEnabled, colorKey.Color, Math.Clamp(colorKey.Tolerance, 0d, 1d), Math.Clamp(colorKey.Softness, 0d, 1d),
            frameDrivenMedia, zIndex, mediaAsset?.Duration ?? clip?.Duration ?? TimeSpan.Zero,
            (revealMaskPreview?.PreviewStripPath) ?? "",
            (revealMaskPreview?.Position) ?? TimeSpan.Zero,
            (revealMaskPreview?.Duration) ?? TimeSpan.Zero,
            revealMaskPreview?.FrameWidth ?? 160,
            layer.Kind is LayerKind.Group ? RenderGroupComposite(layer, clip, currentTime, groupStack) : null);
    }

    private BitmapSource? RenderGroupComposite(Layer group, TimelineClip? groupClip, TimeSpan currentTime, HashSet<string> groupStack)
    {
        // Add fails when this group is already being rendered further up the chain. That is a
        // cycle, so no bitmap is produced.
        if (!groupStack.Add(group.Id))
        {
            return null;
        }

        try
        {
            // The bitmap size is the group's size rounded up, never below 1x1 pixel.
            var width = Math.Max(1, (int)Math.Ceiling(group.Width));
            var height = Math.Max(1, (int)Math.Ceiling(group.Height));
            var groupLocalTime = groupClip is null ? currentTime : currentTime - groupClip.Start;
            // Direct, visible children in scene order, so earlier layers are drawn first and later
            // ones paint over them.
            var childPreviews = ActiveScene.Layers
                .Where(layer => IsDirectChildOfGroup(layer, group.Id))
                .Where(layer => layer.IsVisible)
                .OrderBy(layer => ActiveScene.Layers.IndexOf(layer))
                .Select(child =>
                {
                    var (childClip, childLocalTime) = ResolveGroupedChildClip(child, groupLocalTime, currentTime);
                    return ShouldRenderGroupedLayerAtTime(child, childClip, childLocalTime)
                        ? RebasePreviewToGroup(BuildLayerPreviewForClip(child, childClip, false, groupStack, childLocalTime), group)
                        : null;
                })
                .Where(preview => preview is not null)
                .Cast<LayerPreviewViewModel>()
                .ToList();
            // A group with nothing to draw at this time returns no bitmap.
            if (childPreviews.Count == 0)
            {
                return null;
            }

            var visual = new DrawingVisual();
            using (var drawingContext = visual.RenderOpen())
            {
                // Drawing is clipped to the group's bounds.
                drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, width, height)));
                foreach (var preview in childPreviews)
                {
                    try
                    {
                        // A child that fails to draw with one of the listed exceptions is skipped,
                        // and the remaining children are still drawn.
                        DrawLayerPreview(drawingContext, preview, false);
                    }
                    catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or OverflowException)
                    {
                    }
                }
                drawingContext.Pop();
            }

            // At 96 DPI one pixel equals one device-independent unit. Freezing makes the bitmap
            // read-only so it can be shared across threads.
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or OverflowException)
        {
            return null;
        }
        finally
        {
            // Removing the id in finally lets the same group render again on a later, non-nested
            // path, even after an exception.
            groupStack.Remove(group.Id);
        }
    }

    /// <summary>
    /// Tries the child's clip at group-local time first, then at absolute time. Example: group clip
    /// starts at 5s, current time is 7s, so 2s is tried before 7s. With no clip found, it uses
    /// group-local time.
    /// </summary>
    private (TimelineClip? Clip, TimeSpan LocalTime) ResolveGroupedChildClip(Layer layer, TimeSpan groupLocalTime, TimeSpan currentTime)
    {
        var childClip = ActiveClipForLayerAtTime(layer.Id, groupLocalTime);
        if (childClip is not null)
        {
            return (childClip, groupLocalTime);
        }

        childClip = ActiveClipForLayerAtTime(layer.Id, currentTime);
        return childClip is not null ? (childClip, currentTime) : (null, groupLocalTime);
    }

    private bool ShouldRenderGroupedLayerAtTime(Layer layer, TimelineClip? activeClip, TimeSpan renderTime)
    {
        // A layer with no clip on any track always renders. A layer with clips renders only while
        // one is active or while one of its clips is in a timeline transition at that time.
        var hasTimelineClip = Project.TimelineTracks
            .SelectMany(track => track.Clips)
            .Any(clip => string.Equals(clip.LayerId, layer.Id, StringComparison.OrdinalIgnoreCase));
        if (!hasTimelineClip)
        {
            return true;
        }

        return activeClip is not null
            || ClipsInTimelineTransitionsAtTime(renderTime, false).Any(clip =>
                string.Equals(clip.LayerId, layer.Id, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsDirectChildOfGroup(Layer layer, string groupId)
    {
        // Either the ParentGroupId or the GroupId link makes a layer a direct child.
        return string.Equals(layer.ParentGroupId, groupId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(layer.GroupId, groupId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies every field unchanged except position, which becomes relative to the group's top-left
    /// corner.
    /// </summary>
    private static LayerPreviewViewModel RebasePreviewToGroup(LayerPreviewViewModel preview, Layer group)
    {
        return new LayerPreviewViewModel(
            preview.Layer,
            preview.DisplayX - group.X,
            preview.DisplayY - group.Y,
            preview.DisplayOpacity,
            preview.DisplayScaleX,
            preview.DisplayScaleY,
            preview.DisplayRotation,
            preview.DisplaySkewX,
            preview.DisplaySkewY,
            preview.DisplayBlurRadius,
            preview.AnimatedFillColor,
            preview.MediaKind,
            preview.MediaSourcePath,
            preview.MediaPosition,
            preview.MediaVolume,
            preview.MediaPlaybackSpeed,
            preview.MediaPreviewImagePath,
            preview.MediaPreviewFrameWidth,
            preview.TransparentColorKeyEnabled,
            preview.TransparentColorKeyColor,
            preview.TransparentColorKeyTolerance,
            preview.TransparentColorKeySoftness,
            preview.IsFrameDrivenVideoMediaLayer,
            preview.DisplayZIndex,
            preview.MediaDuration,
            preview.RevealMaskPreviewPath,
            preview.RevealMaskPosition,
            preview.RevealMaskDuration,
            preview.RevealMaskFrameWidth,
            preview.GroupCompositeImage);
    }

    private static RevealMaskPreview? ResolveRevealMaskPreview(TimelineClip clip, TimeSpan localTime)
    {
        // Enabled effects are checked in start order, and the first one whose window covers the
        // local time is returned.
        foreach (var effect in clip.RevealEffects.Where(item => item.IsEnabled).OrderBy(item => item.Start))
        {
            // Skips effects that neither reveal nor conceal, have no preview strip, or have a
            // duration of zero or less.
            if ((!effect.RevealEnabled && !effect.ConcealEnabled)
                || string.IsNullOrWhiteSpace(effect.PreviewStripPath)
                || effect.Duration <= TimeSpan.Zero)
            {
                continue;
            }
            // Conceal is checked before reveal, so when both windows cover the same time the
            // conceal frame is used.
            if (effect.ConcealEnabled)
            {
                var conceal = ClampTimelineEffectDuration(clip, effect.ConcealDuration);
                var concealStart = clip.Duration - conceal;
                if (localTime >= concealStart && localTime <= clip.Duration)
                {
                    // Example: clip 4s with a 1s conceal starts at 3s; at 3.25s progress is 0.25
                    // and the strip position is 750ms, so the strip plays backward. Max(1, …)
                    // avoids dividing by zero, and the 0.999999 cap keeps the position just before
                    // the strip's end.
                    var progress = Math.Clamp((localTime - concealStart).TotalMilliseconds / Math.Max(1d, conceal.TotalMilliseconds), 0d, 1d);
                    var position = TimeSpan.FromMilliseconds(conceal.TotalMilliseconds * Math.Clamp(1d - progress, 0d, 0.999999));
                    return new RevealMaskPreview(effect.PreviewStripPath, position, conceal, effect.PreviewStripFrameWidth > 0 ? effect.PreviewStripFrameWidth : 160);
                }
            }
            if (effect.RevealEnabled)
            {
                var duration = ClampTimelineEffectDuration(clip, effect.Duration);
                if (localTime >= TimeSpan.Zero && localTime <= duration)
                {
                    // Reveal runs forward: with a 1s duration, local time 0.4s gives position
                    // 400ms.
                    var progress = Math.Clamp(localTime.TotalMilliseconds / Math.Max(1d, duration.TotalMilliseconds), 0d, 1d);
                    var position = TimeSpan.FromMilliseconds(duration.TotalMilliseconds * Math.Clamp(progress, 0d, 0.999999));
                    return new RevealMaskPreview(effect.PreviewStripPath, position, duration, effect.PreviewStripFrameWidth > 0 ? effect.PreviewStripFrameWidth : 160);
                }
            }
        }
        return null;
    }

    private static TimeSpan ClampTimelineEffectDuration(TimelineClip clip, TimeSpan duration)
    {
        // Keeps the duration between 100ms and the clip length; a clip of 100ms or less counts as
        // 100ms. Example: a 50ms clip asking for 2s gets 100ms.
        var minimum = TimeSpan.FromMilliseconds(100);
        var clipMaximum = clip.Duration <= minimum ? minimum : clip.Duration;
        return duration < minimum ? minimum : duration > clipMaximum ? clipMaximum : duration;
    }

    private static bool IsFrameDrivenVideoAsset(MediaAsset? asset)
    {
        // Only video assets marked as a built-in effect video, or from the "effects-videos" pack,
        // count as frame-driven.
        return asset is not null
            && asset.Kind == AssetKind.Video
            && (asset.Metadata.ContainsKey("builtinEffectVideoId")
                || (asset.Metadata.TryGetValue("builtinAssetPack", out var pack)
                    && string.Equals(pack, "effects-videos", StringComparison.OrdinalIgnoreCase)));
    }

    private string ResolveAssetCanvasStillstripPath(MediaAsset? asset)
    {
        if (asset is null)
        {
            return "";
        }

        // The effect library's strip wins when it is non-empty. Otherwise the stored strip path is
        // resolved against the asset's storage root, and an empty string means there is no strip.
        if (asset.Metadata.TryGetValue("builtinEffectVideoId", out var effectVideoId)
            && _effectVideoLibraryService.ResolveById(effectVideoId) is { PreviewStripPath.Length: > 0 } effectVideo)
        {
            return effectVideo.PreviewStripPath;
        }

        return asset.Metadata.TryGetValue("canvasStillstripPath", out var path) && !string.IsNullOrWhiteSpace(path)
            ? ResolveMediaStoragePath(asset, path)
            : "";
    }

    private int ResolveAssetCanvasStillFrameWidth(MediaAsset? asset)
    {
        if (asset is null)
        {
            // 96 is the default frame width for a missing asset, a missing or unparsable metadata
            // value, or a non-positive one.
            return 96;
        }

        if (asset.Metadata.TryGetValue("builtinEffectVideoId", out var effectVideoId)
            && _effectVideoLibraryService.ResolveById(effectVideoId) is { PreviewStripFrameWidth: > 0 } effectVideo)
        {
            return effectVideo.PreviewStripFrameWidth;
        }

        return asset.Metadata.TryGetValue("canvasStillstripFrameWidth", out var value)
            && int.TryParse(value, out var width)
            && width > 0
            ? width
            : 96;
    }

    private MediaAsset? ResolveMediaAsset(string? assetId)
    {
        // Whitespace ids resolve to null. Project assets are searched before global assets,
        // case-insensitively.
        return string.IsNullOrWhiteSpace(assetId)
            ? null
            : Project.MediaAssets.FirstOrDefault(item => string.Equals(item.Id, assetId, StringComparison.OrdinalIgnoreCase))
                ?? Preferences.GlobalMediaAssets.FirstOrDefault(item => string.Equals(item.Id, assetId, StringComparison.OrdinalIgnoreCase));
    }

    private string ResolveMediaPath(MediaAsset? asset)
    {
        if (asset is null)
        {
            return "";
        }

        // Fallback order: existing image source, built-in Lottie file for images, built-in effect
        // video for videos, copy stored relative to the storage root, then the original source. An
        // empty string means no existing file was found.
        if (asset.Kind == AssetKind.Image && File.Exists(asset.SourcePath))
        {
            return asset.SourcePath;
        }

        if (asset.Kind == AssetKind.Image
            && asset.Metadata.TryGetValue("builtinLottieId", out var lottieId)
            && _emojiLottieLibraryService.ResolveById(lottieId) is { } lottieAsset
            && File.Exists(lottieAsset.LottiePath))
        {
            return lottieAsset.LottiePath;
        }

        if (asset.Kind == AssetKind.Video
            && asset.Metadata.TryGetValue("builtinEffectVideoId", out var effectVideoId)
            && _effectVideoLibraryService.ResolveById(effectVideoId) is { } effectVideo
            && File.Exists(effectVideo.VideoPath))
        {
            return effectVideo.VideoPath;
        }

        if (!string.IsNullOrWhiteSpace(asset.ProjectRelativePath))
        {
            var copiedPath = ResolveMediaStoragePath(asset, asset.ProjectRelativePath);
            if (File.Exists(copiedPath))
            {
                return copiedPath;
            }
        }

        return File.Exists(asset.SourcePath) ? asset.SourcePath : "";
    }

    public string? ResolvePlayableMediaPath(MediaAsset asset)
    {
        var path = ResolveMediaPath(asset);
        // Returns null instead of an empty path when no file exists.
        return File.Exists(path) ? path : null;
    }

    private string MediaStorageRootForAsset(MediaAsset asset)
    {
        // Global references are stored under the global media root, all other assets under the
        // project folder.
        return IsGlobalMediaReference(asset) ? GlobalMediaStorageRoot() : ProjectFolder;
    }

    private bool IsGlobalMediaReference(MediaAsset asset)
    {
        // Any one of three signs is enough: being in the global asset list, a "global" source
        // scope, or a global asset id in the metadata.
        return Preferences.GlobalMediaAssets.Contains(asset)
            || asset.Metadata.TryGetValue("sourceScope", out var scope) && scope.Equals("global", StringComparison.OrdinalIgnoreCase)
            || asset.Metadata.ContainsKey("globalAssetId");
    }
}
