/*
 * Keeps the editor's canvas and timeline preview in step with the project at the current playhead.
 * The ensure methods first fill in video filmstrips, clip preview metadata and layer animation
 * keys. RefreshPlaybackFrame then gathers the layers visible at the current time, reconciles the
 * observable preview collections in place, renders GLSL transition frames only while playback is
 * paused, and hands audio sources to the playback object. DrawLayerPreview draws one layer preview
 * into a WPF DrawingContext under pushed opacity and transforms, and picks a static draw helper by
 * layer kind. Change notifications are raised in bulk so bound views re-read derived values.
 */
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Runs in two passes: every video asset gets a filmstrip ensured under its storage root, then
    /// every clip with a non-blank asset id receives timeline preview metadata from its asset. A
    /// clip whose asset id does not resolve is left unchanged.
    /// </summary>
    private void EnsureVideoPreviewMetadata()
    {
        foreach (var asset in Project.MediaAssets.Where(item => item.Kind == AssetKind.Video))
        {
            MediaLibraryService.EnsureVideoFilmstrip(MediaStorageRootForAsset(asset), asset);
        }

        foreach (var clip in Project.TimelineTracks.SelectMany(track => track.Clips))
        {
            if (string.IsNullOrWhiteSpace(clip.AssetId))
            {
                continue;
            }

            var asset = ResolveMediaAsset(clip.AssetId);
            if (asset is not null)
            {
                ApplyAssetTimelinePreviewMetadata(clip, asset);
            }
        }
    }

    /// <summary>
    /// For each clip, gives it a LayerAnimation if it has none, then repairs keys and selection
    /// only for animations that are enabled, have at least one enabled property, and whose clip
    /// maps to a layer.
    /// </summary>
    private void EnsureLayerAnimations()
    {
        foreach (var clip in Project.TimelineTracks.SelectMany(track => track.Clips))
        {
            // Runs before the enabled check, so every clip, including disabled or layerless ones,
            // leaves this loop with a non-null animation.
            clip.LayerAnimation ??= new LayerPropertyAnimation();
            var animation = clip.LayerAnimation;
            if (animation is not { IsEnabled: true, EnabledProperties: not LayerAnimationProperty.None })
            {
                continue;
            }

            var layer = LayerForClip(clip);
            if (layer is null)
            {
                continue;
            }

            // Boundary keys are ensured over the clip's own duration and only for the properties
            // that are enabled.
            EnsureLayerAnimationBoundaries(animation, layer, clip.Duration, animation.EnabledProperties);
            // A blank selection, or one naming a key that no longer exists, is replaced by the key
            // nearest the clip-local playhead time. With no keys at all it becomes an empty
            // string.
            if (string.IsNullOrWhiteSpace(animation.SelectedTimeKeyId) ||
                animation.TimeKeys.All(key => key.Id != animation.SelectedTimeKeyId))
            {
                animation.SelectedTimeKeyId = NearestLayerAnimationTimeKey(animation, LocalTimeForClip(clip))?.Id ?? "";
            }

            // Called for every qualifying clip, whether or not the selected key was just replaced.
            UpdateLayerAnimationTimeKeySelection(clip);
        }
    }

    /// <summary>
    /// With refreshCollections true (the default), everything is delegated to RefreshCollections
    /// and none of the notifications below are raised here. Passing false raises the canvas,
    /// timeline, selection and inspector properties without rebuilding any collection.
    /// </summary>
    private void NotifyEditorStateChanged(bool refreshCollections = true)
    {
        if (refreshCollections)
        {
            RefreshCollections();
            return;
        }

        OnPropertyChanged(nameof(CanvasStateLabel));
        OnPropertyChanged(nameof(CanvasZoom));
        OnPropertyChanged(nameof(CanvasPanX));
        OnPropertyChanged(nameof(CanvasPanY));
        OnPropertyChanged(nameof(TimelineStateLabel));
        OnPropertyChanged(nameof(IsTimelinePlaying));
        OnPropertyChanged(nameof(IsCanvasEditingChromeVisible));
        OnPropertyChanged(nameof(CanvasBleedMargin));
        OnPropertyChanged(nameof(CanvasWorkSurfaceWidth));
        OnPropertyChanged(nameof(CanvasWorkSurfaceHeight));
        OnPropertyChanged(nameof(CanvasViewportRight));
        OnPropertyChanged(nameof(CanvasViewportBottom));
        OnPropertyChanged(nameof(ShowCanvasGridOverlay));
        OnPropertyChanged(nameof(ShowCanvasSafeZoneOverlay));
        OnPropertyChanged(nameof(ShowCanvasGuideOverlay));
        OnPropertyChanged(nameof(TimelinePlayIcon));
        OnPropertyChanged(nameof(TimelinePlayToolTip));
        OnPropertyChanged(nameof(TimelinePlayButtonText));
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(IsGroupOpen));
        OnPropertyChanged(nameof(ActiveGroupLayer));
        OnPropertyChanged(nameof(ActiveGroupName));
        OnPropertyChanged(nameof(GroupEditingLabel));
        OnPropertyChanged(nameof(SelectedLayer));
        OnPropertyChanged(nameof(IsSelectedLayerGroup));
        NotifySelectedVisualProperties();
        NotifySelectedTextFormattingProperties();
        NotifySelectedImageTransparentColorProperties();
        NotifyLayerAnimationProperties();
        OnPropertyChanged(nameof(GroupEasyEditSummary));
        OnPropertyChanged(nameof(SelectedClip));
        OnPropertyChanged(nameof(IsSelectedClipPlayableMedia));
        OnPropertyChanged(nameof(SelectedClipPlaybackSpeed));
        OnPropertyChanged(nameof(SelectedClipVolume));
        OnPropertyChanged(nameof(SelectedObjectLabel));
        OnPropertyChanged(nameof(SelectedClipLabel));
        OnPropertyChanged(nameof(InspectorContextLabel));
        OnPropertyChanged(nameof(TimelineDurationSeconds));
        OnPropertyChanged(nameof(TimelineContentDurationSeconds));
        OnPropertyChanged(nameof(TimelinePixelsPerSecond));
        OnPropertyChanged(nameof(TimelineContentWidth));
        OnPropertyChanged(nameof(TimelinePlayheadLeft));
        OnPropertyChanged(nameof(TimelineCurrentTimeLabel));
        OnPropertyChanged(nameof(TimelineRulerTicks));
        OnPropertyChanged(nameof(TimelineScrubSeconds));
        OnPropertyChanged(nameof(TimelineZoom));
        OnPropertyChanged(nameof(AreSafeZonesVisible));
        OnPropertyChanged(nameof(AreGuidesVisible));
        OnPropertyChanged(nameof(IsGridVisible));
        OnPropertyChanged(nameof(IsSnapEnabled));
        OnPropertyChanged(nameof(IsTransparentPreview));
    }

    /// <summary>
    /// Recomputes what the current playhead shows. Group context and audio metadata are settled
    /// first. The visible layer list is materialized once, so ActiveLayers and the layer previews
    /// are built from the same set. Transition previews are rebuilt before layer previews, so the
    /// transition clip id set is already current when layer previews are built.
    /// </summary>
    private void RefreshPlaybackFrame(bool selectionChanged = false)
    {
        NormalizeGroupEditingContext();
        EnsureAudioTimelineMetadata();
        RefreshTimelineClipScopeVisibility();
        var visibleLayers = LayersVisibleAtCurrentTime().ToList();
        Replace(ActiveLayers, visibleLayers);
        RefreshTimelineTransitionPreviews();
        SyncLayerPreviews(visibleLayers.Select(BuildLayerPreview));
        SyncAudioPlaybackPreviews();
        // Audio sources are projected from ActiveAudioPreviews right after
        // SyncAudioPlaybackPreviews updates them, one source per preview, carrying its clip id,
        // path, position, volume, speed and playing flag.
        _timelineAudioPlayback.Synchronize(ActiveAudioPreviews.Select(preview => new TimelineAudioPlaybackSource(
            preview.ClipId,
            preview.MediaSourcePath,
            preview.MediaPosition,
            preview.Volume,
            preview.PlaybackSpeed,
            preview.IsPlaying)));
        // Only a non-blank error replaces StatusMessage. A blank LastError leaves whatever status
        // was already shown.
        if (!string.IsNullOrWhiteSpace(_timelineAudioPlayback.LastError))
        {
            StatusMessage = _timelineAudioPlayback.LastError;
        }

        OnPropertyChanged(nameof(TimelineStateLabel));
        OnPropertyChanged(nameof(IsTimelinePlaying));
        OnPropertyChanged(nameof(IsCanvasEditingChromeVisible));
        OnPropertyChanged(nameof(ShowCanvasGridOverlay));
        OnPropertyChanged(nameof(ShowCanvasSafeZoneOverlay));
        OnPropertyChanged(nameof(ShowCanvasGuideOverlay));
        OnPropertyChanged(nameof(TimelinePlayIcon));
        OnPropertyChanged(nameof(TimelinePlayToolTip));
        OnPropertyChanged(nameof(TimelinePlayButtonText));
        OnPropertyChanged(nameof(TimelinePlayheadLeft));
        OnPropertyChanged(nameof(TimelineCurrentTimeLabel));
        OnPropertyChanged(nameof(TimelineScrubSeconds));
        NotifyCameraPreviewProperties();
        // Without a selection change, only the timeline, playhead, canvas overlay and camera preview
        // properties are raised. The inspector and tree refresh only when the selection changes.
        if (!selectionChanged)
        {
            return;
        }

        // Past this point the selection changed: the motion browser and layer tree are rebuilt
        // before the selection and inspector properties are raised.
        RefreshMotionBrowser();
        RefreshLayerTree();
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(IsGroupOpen));
        OnPropertyChanged(nameof(ActiveGroupLayer));
        OnPropertyChanged(nameof(ActiveGroupName));
        OnPropertyChanged(nameof(GroupEditingLabel));
        OnPropertyChanged(nameof(SelectedLayer));
        NotifySelectedVisualProperties();
        NotifySelectedTextFormattingProperties();
        NotifySelectedImageTransparentColorProperties();
        NotifyLayerAnimationProperties();
        OnPropertyChanged(nameof(SelectedClip));
        OnPropertyChanged(nameof(IsSelectedClipPlayableMedia));
        OnPropertyChanged(nameof(SelectedClipPlaybackSpeed));
        OnPropertyChanged(nameof(SelectedClipVolume));
        OnPropertyChanged(nameof(SelectedObjectLabel));
        OnPropertyChanged(nameof(SelectedClipLabel));
        OnPropertyChanged(nameof(InspectorContextLabel));
    }

    /// <summary>
    /// Reconciles ActiveLayerPreviews with the source order without replacing items whose layer id
    /// still matches, so bound items keep their identity. Ids compare case-insensitively. Example:
    /// current [A,B,C] and source [C,A,D]. Removal leaves [A,C]. C is found at 1 and moved to 0,
    /// giving [C,A]. A sits at 1 and is updated. D is absent and is inserted at 2, giving [C,A,D].
    /// </summary>
    private void SyncLayerPreviews(IEnumerable<LayerPreviewViewModel> source)
    {
        var previews = source.ToList();
        var layerIds = previews.Select(item => item.Layer.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Walks backwards so RemoveAt does not shift items that are still to be checked.
        for (var index = ActiveLayerPreviews.Count - 1; index >= 0; index--)
        {
            if (!layerIds.Contains(ActiveLayerPreviews[index].Layer.Id))
            {
                ActiveLayerPreviews.RemoveAt(index);
            }
        }

        for (var index = 0; index < previews.Count; index++)
        {
            var preview = previews[index];
            // The index is searched in the live collection on each pass, because earlier inserts
            // and moves shift positions.
            var existingIndex = ActiveLayerPreviews
                .Select((item, itemIndex) => new { item, itemIndex })
                .FirstOrDefault(item => string.Equals(item.item.Layer.Id, preview.Layer.Id, StringComparison.OrdinalIgnoreCase))
                ?.itemIndex ?? -1;
            if (existingIndex < 0)
            {
                // Slots 0..index-1 already hold the correct items, so Count is at least index.
                // Inserting at Count appends, and Math.Min keeps the position within range.
                ActiveLayerPreviews.Insert(Math.Min(index, ActiveLayerPreviews.Count), preview);
                continue;
            }

            if (existingIndex != index)
            {
                ActiveLayerPreviews.Move(existingIndex, index);
            }

            // The existing item copies state from the freshly built preview, which is then dropped
            // rather than stored.
            ActiveLayerPreviews[index].UpdateFrom(preview);
        }
    }

    /// <summary>
    /// RefreshPlaybackFrame raises these on every call, whether or not the selection changed.
    /// </summary>
    private void NotifyCameraPreviewProperties()
    {
        OnPropertyChanged(nameof(CameraPreviewZoom));
        OnPropertyChanged(nameof(CameraPreviewCenterX));
        OnPropertyChanged(nameof(CameraPreviewCenterY));
        OnPropertyChanged(nameof(CameraPreviewTranslateX));
        OnPropertyChanged(nameof(CameraPreviewTranslateY));
        OnPropertyChanged(nameof(CameraPreviewRotation));
    }

    /// <summary>
    /// Uses the same in-place reconcile as SyncLayerPreviews, keyed by transition id. It also
    /// replaces _activeGlslTransitionClipIds with the from and to clip ids of every transition
    /// rendered for this frame. While playing, the builder yields nothing, so both the set and the
    /// collection become empty.
    /// </summary>
    private void RefreshTimelineTransitionPreviews()
    {
        var previews = BuildTimelineTransitionPreviews().ToList();
        _activeGlslTransitionClipIds = previews
            .SelectMany(item => new[] { item.FromClipId, item.ToClipId })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var previewIds = previews
            .Select(item => item.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var index = ActiveTimelineTransitionPreviews.Count - 1; index >= 0; index--)
        {
            if (!previewIds.Contains(ActiveTimelineTransitionPreviews[index].Id))
            {
                ActiveTimelineTransitionPreviews.RemoveAt(index);
            }
        }

        for (var index = 0; index < previews.Count; index++)
        {
            var preview = previews[index];
            var existingIndex = ActiveTimelineTransitionPreviews
                .Select((item, itemIndex) => new { item, itemIndex })
                .FirstOrDefault(item => item.item.Id.Equals(preview.Id, StringComparison.OrdinalIgnoreCase))
                ?.itemIndex ?? -1;
            if (existingIndex < 0)
            {
                ActiveTimelineTransitionPreviews.Insert(Math.Min(index, ActiveTimelineTransitionPreviews.Count), preview);
                continue;
            }

            if (existingIndex != index)
            {
                ActiveTimelineTransitionPreviews.Move(existingIndex, index);
            }

            ActiveTimelineTransitionPreviews[index].UpdateFrom(preview);
        }
    }

    /// <summary>
    /// Lazy iterator. It yields nothing while playing or when either canvas dimension is not
    /// positive. Any transition that fails a step (scope, shader file, time window, clip or layer
    /// lookup, frame render, shader render) is skipped silently, and the rest are still processed.
    /// </summary>
    private IEnumerable<TimelineTransitionPreviewViewModel> BuildTimelineTransitionPreviews(TimeSpan? renderTime = null)
    {
        if (Project.TimelineState.IsPlaying)
        {
            yield break;
        }

        var width = Project.Canvas.Width;
        var height = Project.Canvas.Height;
        if (width <= 0 || height <= 0)
        {
            yield break;
        }

        // With no renderTime, frames are built at the current playhead.
        var time = renderTime ?? Project.TimelineState.CurrentTime;
        foreach (var track in Project.TimelineTracks)
        {
            foreach (var transition in track.Transitions)
            {
                if (!IsTransitionInActiveGroupScope(transition) ||
                    string.IsNullOrWhiteSpace(transition.ShaderPath) ||
                    !File.Exists(transition.ShaderPath))
                {
                    continue;
                }

                var (start, end) = TimelineTransitionWindow(transition);
                // The window is half-open: a time equal to start renders, a time equal to end does
                // not. Zero or negative durations are skipped outright.
                if (transition.Duration <= TimeSpan.Zero || time < start || time >= end)
                {
                    continue;
                }

                // Both clips are looked up only on the transition's own track, by case-insensitive
                // id.
                var fromClip = track.Clips.FirstOrDefault(clip => clip.Id.Equals(transition.FromClipId, StringComparison.OrdinalIgnoreCase));
                var toClip = track.Clips.FirstOrDefault(clip => clip.Id.Equals(transition.ToClipId, StringComparison.OrdinalIgnoreCase));
                var fromLayer = ResolveClipLayer(fromClip);
                var toLayer = ResolveClipLayer(toClip);
                if (fromClip is null || toClip is null || fromLayer is null || toLayer is null)
                {
                    continue;
                }

                var from = RenderTimelineClipFrame(fromLayer, fromClip, width, height, time);
                var to = RenderTimelineClipFrame(toLayer, toClip, width, height, time);
                if (from is null || to is null)
                {
                    continue;
                }

                // Progress is elapsed time over duration. Example: start 2.0s, duration 0.5s, time
                // 2.2s gives 0.2 / 0.5 = 0.4. The 0.001 floor keeps the divisor positive.
                var progress = (time - start).TotalSeconds / Math.Max(0.001, transition.Duration.TotalSeconds);
                var image = _glslTransitionPreviewRenderer.TryRender(new GlslTransitionRenderRequest(
                    transition.ShaderPath,
                    progress,
                    width,
                    height,
                    from,
                    to));
                // A null result from the renderer yields no preview for this transition.
                if (image is not null)
                {
                    yield return new TimelineTransitionPreviewViewModel(
                        transition.Id,
                        transition.Name,
                        fromClip.Id,
                        toClip.Id,
                        image,
                        Project.Canvas.Width,
                        Project.Canvas.Height);
                }
            }
        }
    }

    /// <summary>
    /// Returns null for a null clip or a blank LayerId. Otherwise it returns the first ActiveScene
    /// layer whose id matches case-insensitively, so layers in other scenes are never found.
    /// </summary>
    private Layer? ResolveClipLayer(TimelineClip? clip)
    {
        return clip is null || string.IsNullOrWhiteSpace(clip.LayerId)
            ? null
            : ActiveScene.Layers.FirstOrDefault(layer => layer.Id.Equals(clip.LayerId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the clip's layer preview at renderTime, draws it into a DrawingVisual and rasterizes
    /// it into a width by height Pbgra32 bitmap. At 96 DPI one drawing unit maps to one pixel.
    /// </summary>
    private System.Windows.Media.Imaging.BitmapSource? RenderTimelineClipFrame(
        Layer layer,
        TimelineClip clip,
        int width,
        int height,
        TimeSpan? renderTime = null)
    {
        try
        {
            var preview = BuildLayerPreviewForClip(layer, clip, false, null, renderTime);
            var visual = new System.Windows.Media.DrawingVisual();
            // Disposing the context closes it, and WPF only uses a visual's content after its
            // DrawingContext is closed, so Render must come after this block.
            using (var context = visual.RenderOpen())
            {
                DrawLayerPreview(context, preview);
            }

            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // Freezing makes the bitmap immutable and usable from other threads.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Pushes opacity, then translate to the layer centre, rotate, skew and scale. Content
    /// therefore scales first, then skews, rotates and moves, all around the layer's centre. The
    /// five pops at the end match these five pushes, so every draw helper must leave the stack
    /// balanced.
    /// </summary>
    private void DrawLayerPreview(
        System.Windows.Media.DrawingContext context,
        LayerPreviewViewModel preview,
        bool frameQuantizedPath = false,
        double outputScaleX = 1d,
        double outputScaleY = 1d)
    {
        // Hidden layers (Isolate / Show all), fully transparent ones and those of zero size draw
        // nothing and push no state, so there is nothing to pop. The camera is the view, not
        // content: the canvas shows its frame and the image draws nothing for it.
        if (!preview.IsVisible || preview.IsCameraLayer || preview.DisplayOpacity <= 0 || preview.Width <= 0 || preview.Height <= 0)
        {
            return;
        }

        var scaleX = preview.DisplayScaleX;
        var scaleY = preview.DisplayScaleY;
        var displayX = preview.DisplayX;
        var displayY = preview.DisplayY;

        // Quantize scale and position so the frame resolves to the destination pixel grid.
        if (frameQuantizedPath)
        {
            // Example: Width 100, scale 1.234, outputScaleX 2. The scaled width is 246.8 device
            // pixels, rounded to 247, so scaleX becomes 247 / 200 = 1.235. With displayX 10, the
            // scaled left edge is 10 - 11.75 = -1.75. That is -3.5 device pixels, which Math.Round
            // takes to -4, so the edge is -2 and displayX becomes 9.75.
            scaleX = Math.Max(1.0, Math.Round(preview.Width * scaleX * outputScaleX)) / Math.Max(1.0, preview.Width * outputScaleX);
            scaleY = Math.Max(1.0, Math.Round(preview.Height * scaleY * outputScaleY)) / Math.Max(1.0, preview.Height * outputScaleY);
            var quantizedLeft = displayX + preview.Width * (1.0 - scaleX) / 2.0;
            var quantizedTop = displayY + preview.Height * (1.0 - scaleY) / 2.0;
            var destinationLeft = Math.Round(quantizedLeft * outputScaleX) / Math.Max(0.0001, outputScaleX);
            var destinationTop = Math.Round(quantizedTop * outputScaleY) / Math.Max(0.0001, outputScaleY);
            displayX = destinationLeft - preview.Width * (1.0 - scaleX) / 2.0;
            displayY = destinationTop - preview.Height * (1.0 - scaleY) / 2.0;
        }

        var centerX = displayX + preview.Width / 2.0;
        var centerY = displayY + preview.Height / 2.0;

        // Zero or less already returned above, so the clamp only caps values above 1.
        context.PushOpacity(Math.Clamp(preview.DisplayOpacity, 0, 1));
        context.PushTransform(new System.Windows.Media.TranslateTransform(centerX, centerY));
        context.PushTransform(new System.Windows.Media.RotateTransform(preview.DisplayRotation));
        context.PushTransform(new System.Windows.Media.SkewTransform(preview.DisplaySkewX, preview.DisplaySkewY));
        context.PushTransform(new System.Windows.Media.ScaleTransform(scaleX, scaleY));

        // The rectangle is centred on the origin, so rotation, skew and scale act around the
        // layer's centre.
        var rect = new System.Windows.Rect(-preview.Width / 2.0, -preview.Height / 2.0, preview.Width, preview.Height);

        // Checks run in order. A group without a composite image falls through to the later
        // checks. A media layer whose bitmap does not resolve gets the media placeholder.
        if (preview.IsTextLayer)
        {
            DrawTextPreview(context, preview, rect);
        }
        else if (preview.IsGroupLayer && preview.GroupCompositeImage is { } groupImage)
        {
            // The group composite is stretched to fill the rect exactly. Media below uses
            // UniformToFill, centred, so it can be cropped.
            var brush = new System.Windows.Media.ImageBrush(groupImage)
            {
                Stretch = System.Windows.Media.Stretch.Fill,
                AlignmentX = System.Windows.Media.AlignmentX.Left,
                AlignmentY = System.Windows.Media.AlignmentY.Top
            };
            brush.Freeze();
            context.DrawRectangle(brush, null, rect);
        }
        else if (preview.IsMediaLayer && TryResolvePreviewBitmap(preview) is { } mediaImage)
        {
            var brush = new System.Windows.Media.ImageBrush(mediaImage)
            {
                Stretch = System.Windows.Media.Stretch.UniformToFill,
                AlignmentX = System.Windows.Media.AlignmentX.Center,
                AlignmentY = System.Windows.Media.AlignmentY.Center
            };
            brush.Freeze();
            context.DrawRectangle(brush, null, rect);
        }
        else if (preview.IsMediaLayer)
        {
            DrawMediaPlaceholderPreview(context, preview, rect);
        }
        else if (preview.IsCharacterLayer)
        {
            DrawCharacterPreview(context, preview, rect);
        }
        else if (preview.IsShapeLayer)
        {
            DrawShapePreview(context, preview, rect);
        }
        else if (preview.IsGenericLayer)
        {
            DrawGenericPreview(context, preview, rect);
        }
        else
        {
            DrawPlaceholderPreview(context, preview, rect);
        }

        // One pop for each of the five pushes above, in reverse order.
        context.Pop();
        context.Pop();
        context.Pop();
        context.Pop();
        context.Pop();
    }

    /// <summary>
    /// The rounded background is drawn even when the text is blank. Alignment matches "Left" or
    /// "Right" case-insensitively, and any other value centres the text. The text renders at scale
    /// 1 because the caller's transforms already scale it.
    /// </summary>
    private static void DrawTextPreview(System.Windows.Media.DrawingContext context, LayerPreviewViewModel preview, System.Windows.Rect rect)
    {
        context.DrawRoundedRectangle(preview.TextBackgroundBrush, null, rect, 4, 4);

        if (string.IsNullOrWhiteSpace(preview.RenderText))
        {
            return;
        }

        var textBlock = new Rentator.App.Controls.OutlinedTextBlock
        {
            Text = preview.RenderText,
            Foreground = preview.TextForegroundBrush,
            FontFamily = new System.Windows.Media.FontFamily(preview.TextFontFamily),
            FontWeight = preview.TextFontWeight,
            FontSize = preview.TextFontSize,
            LineHeight = preview.TextLineHeight,
            TextAlignment = preview.TextAlignment.Equals("Left", StringComparison.OrdinalIgnoreCase)
                ? System.Windows.TextAlignment.Left
                : preview.TextAlignment.Equals("Right", StringComparison.OrdinalIgnoreCase)
                    ? System.Windows.TextAlignment.Right
                    : System.Windows.TextAlignment.Center,
            Padding = preview.TextPadding,
            Ligatures = preview.TextLigatures,
            IsWrapEnabled = preview.TextWrap,
            TrackingPercent = preview.TextLetterSpacingPercent,
            OutlineBrush = preview.TextOutlineBrush,
            OutlineThickness = preview.TextOutlineThickness
        };
        textBlock.Render(context, rect, 1d);
    }

    /// <summary>
    /// Currently draws exactly what DrawGenericPreview draws.
    /// </summary>
    private static void DrawPlaceholderPreview(System.Windows.Media.DrawingContext context, LayerPreviewViewModel preview, System.Windows.Rect rect)
    {
        DrawGenericPreview(context, preview, rect);
    }

    /// <summary>
    /// Decorations use fixed offsets from the rect edges: a 160-wide band on the right, an
    /// 85-radius circle near the top right, a 32-high strip at the bottom and a 22-high strip at
    /// the top. The clip keeps them inside small layers, and the single Pop matches PushClip.
    /// </summary>
    private static void DrawMediaPlaceholderPreview(System.Windows.Media.DrawingContext context, LayerPreviewViewModel preview, System.Windows.Rect rect)
    {
        var background = BrushFromString(preview.PreviewFillBrush, "#24313C");
        var accent = BrushFromString(preview.PreviewAccentBrush, "#4EA1D3");
        context.PushClip(new System.Windows.Media.RectangleGeometry(rect));
        context.DrawRectangle(background, null, rect);

        context.DrawRectangle(BrushWithOpacity(accent, 0.24), null, new System.Windows.Rect(rect.Right - 160, rect.Top, 160, rect.Height));
        context.DrawEllipse(BrushWithOpacity(accent, 0.20), null, new System.Windows.Point(rect.Right - 28 - 85, rect.Top + 20 + 85), 85, 85);
        context.DrawRectangle(BrushWithOpacity(BrushFromString("#44FFFFFF", "#44FFFFFF"), 0.32), null, new System.Windows.Rect(rect.Left, rect.Bottom - 32, rect.Width, 32));
        context.DrawRectangle(BrushWithOpacity(BrushFromString("#22000000", "#22000000"), 0.26), null, new System.Windows.Rect(rect.Left, rect.Top, rect.Width, 22));
        context.Pop();
    }

    /// <summary>
    /// Draws in a 260 by 340 design space, scaled uniformly to fit and centred. Example: a 520 by
    /// 340 rect gives scale min(2, 1) = 1 and offsetX = left + 130. The three pops match the clip,
    /// translate and scale pushes.
    /// </summary>
    private static void DrawCharacterPreview(System.Windows.Media.DrawingContext context, LayerPreviewViewModel preview, System.Windows.Rect rect)
    {
        var background = BrushFromString(preview.PreviewFillBrush, "#24313C");
        var accent = BrushFromString(preview.PreviewAccentBrush, "#4EA1D3");
        context.PushClip(new System.Windows.Media.RectangleGeometry(rect));
        context.DrawRectangle(background, null, rect);

        const double sourceWidth = 260;
        const double sourceHeight = 340;
        var scale = Math.Min(rect.Width / sourceWidth, rect.Height / sourceHeight);
        var offsetX = rect.Left + (rect.Width - sourceWidth * scale) / 2.0;
        var offsetY = rect.Top + (rect.Height - sourceHeight * scale) / 2.0;

        context.PushTransform(new System.Windows.Media.TranslateTransform(offsetX, offsetY));
        context.PushTransform(new System.Windows.Media.ScaleTransform(scale, scale));
        context.DrawEllipse(accent, null, new System.Windows.Point(130, 66), 44, 44);
        context.DrawRoundedRectangle(BrushWithOpacity(accent, 0.78), null, new System.Windows.Rect(55, 155, 150, 185), 58, 58);
        context.DrawEllipse(BrushFromString("#F8FAFC", "#F8FAFC"), null, new System.Windows.Point(102, 61), 9, 9);
        context.DrawEllipse(BrushFromString("#F8FAFC", "#F8FAFC"), null, new System.Windows.Point(158, 61), 9, 9);
        context.DrawRoundedRectangle(BrushFromString("#CC0F172A", "#CC0F172A"), null, new System.Windows.Rect(103, 86, 54, 8), 4, 4);
        context.Pop();
        context.Pop();
        context.Pop();
    }
}
