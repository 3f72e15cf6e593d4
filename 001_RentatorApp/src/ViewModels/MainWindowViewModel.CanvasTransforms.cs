/*
 * Applies canvas drags (move, resize, rotate, text scaling) to layers and also handles viewport
 * and timeline helpers. During a drag, ApplyCanvasMouseTransform or ApplyCanvasTextScaleTransform
 * runs on each pointer update. When a pre-drag snapshot is passed and the layer's clip has an
 * enabled animation, the update goes into a time key instead of the layer. The first such preview
 * stores the clip id, a cloned animation and the original transform in shared fields.
 * CommitCanvasLayerTransform ends the gesture: it uses that pending state first, then a selected
 * time key near the playhead, and otherwise records an undoable layer command built from the
 * before and after snapshots.
 */
using Rentator.App.Infrastructure;
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Called for each drag update. The returned X/Y from snapping or resizing replace the caller's
    /// values before anything is applied, so later steps and the animation preview see the
    /// corrected geometry.
    /// </summary>
    public void ApplyCanvasMouseTransform(Layer layer, double x, double y, double width, double height, double rotation, string operation, string handle = "", double? fixedVisualLeft = null, TransformSnapshot? original = null)
    {
        // A locked layer is rejected before any snapping, preview or status refresh, so nothing in
        // the project changes.
        if (layer.IsLocked)
        {
            StatusMessage = $"{layer.Name} is locked.";
            return;
        }

        if (operation.Equals("Move", StringComparison.OrdinalIgnoreCase))
        {
            // Move snaps first, so an animation preview records the snapped position rather than
            // the raw pointer position.
            var snapped = _canvasEditorService.Snap(Project, layer, x, y);
            x = snapped.X;
            y = snapped.Y;
            // A successful preview writes into a time key and returns here, so the layer itself,
            // text auto height and inspector dirty marking are all skipped for this update.
            if (TryPreviewAnimationTimeKeyTransform(layer, operation, original, x, y, width, height, rotation, handle))
            {
                return;
            }

            _canvasEditorService.MoveLayerWithSnap(Project, layer, x, y);
        }
        else if (operation.Equals("Resize", StringComparison.OrdinalIgnoreCase))
        {
            // Resize takes its box from the canvas service; the handle tells it which edges move.
            var resized = _canvasEditorService.ResizeLayerWithSnap(Project, layer, x, y, width, height, handle);
            x = resized.X;
            y = resized.Y;
            width = resized.Width;
            height = resized.Height;
            if (layer.Kind == LayerKind.Model)
            {
                // Model layers keep the canvas aspect ratio. On a 1920x1080 canvas (aspect
                // 1.777…), a width of 960 gives height 540. The scale is canvas width over box
                // width: 1920/960 = 2, clamped to 0.1–10. Box widths under 16 count as 16.
                var aspect = (double)Project.Canvas.Width / Math.Max(1, Project.Canvas.Height);
                height = Math.Max(16, width / aspect);
                var scale = Math.Clamp(Project.Canvas.Width / Math.Max(16, width), 0.1, 10);
                layer.ScaleX = scale;
                layer.ScaleY = scale;
            }

            // Dragging a text layer's east width handle must not move its visible left edge. The
            // caller supplies that edge as fixedVisualLeft.
            if (layer.Kind == LayerKind.Text && handle.Equals("TextWidthEast", StringComparison.OrdinalIgnoreCase) && fixedVisualLeft.HasValue)
            {
                var scaleX = Math.Max(0.1, Math.Abs(layer.ScaleX));
                // The layer scales around its centre, so its visible left is x + width·(1 −
                // scaleX)/2. Solving for x: with fixedVisualLeft 100, scaleX 0.5 and width 200, x
                // = 100 − 0.5·200/2 = 50. Scales below 0.1 count as 0.1.
                x = fixedVisualLeft.Value - (1 - scaleX) * width / 2;
            }
            if (TryPreviewAnimationTimeKeyTransform(layer, operation, original, x, y, width, height, rotation, handle))
            {
                return;
            }

            // Position is floored at 0 and size at 16 only when written to the layer. The preview
            // above receives the values before these floors are applied.
            _transformToolService.ApplyNumeric(layer, Math.Max(0, x), Math.Max(0, y), Math.Max(16, width), Math.Max(16, height), rotation);
        }
        else
        {
            // Rotation and any other operation name pass the caller's values through unchanged.
            if (TryPreviewAnimationTimeKeyTransform(layer, operation, original, x, y, width, height, rotation, handle))
            {
                return;
            }

            _transformToolService.ApplyNumeric(layer, Math.Max(0, x), Math.Max(0, y), Math.Max(16, width), Math.Max(16, height), rotation);
        }
        // Text height depends on the new width, so it is recomputed after the geometry changes.
        if (layer.Kind == LayerKind.Text)
        {
            UpdateTextLayerAutoHeight(layer);
        }

        // The inspector is flagged with the operation name, and the canvas preview entry is
        // refreshed so the drag is shown right away.
        _inspectorDrawerService.MarkDirty(Project.Inspector, operation);
        RefreshCanvasDragPreview(layer);
    }

    /// <summary>
    /// Returns true when the update was stored in a time key of the layer's clip at the current
    /// playhead. Returns false when the caller should edit the layer directly.
    /// </summary>
    private bool TryPreviewAnimationTimeKeyTransform(Layer layer, string operation, TransformSnapshot? original, double x, double y, double width, double height, double rotation, string handle)
    {
        // Without a pre-drag snapshot there is no baseline for scale ratios or for undo, so
        // animation editing is not attempted.
        if (original is null)
        {
            return false;
        }

        // The selected clip wins over the layer's active clip. Even so, it must belong to this
        // layer (case-insensitive id check) and have an enabled animation.
        var clip = SelectedClip ?? ActiveClipForLayer(layer.Id);
        var animation = clip?.LayerAnimation;
        if (animation is null || !animation.IsEnabled || !string.Equals(clip!.LayerId, layer.Id, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // If none of the properties this operation can drive are enabled, the drag falls back to
        // editing the layer.
        var targets = TransformAnimationPropertiesForOperation(animation.EnabledProperties, operation);
        if (targets == LayerAnimationProperty.None)
        {
            return false;
        }

        // Only the first preview for a clip captures the undo baseline. Later previews in the same
        // gesture reuse it, so the baseline is the state before the drag, not the previous pointer
        // update. A different clip id starts a new baseline.
        if (!_activeAnimationTransformClipId.Equals(clip.Id, StringComparison.OrdinalIgnoreCase))
        {
            _activeAnimationTransformClipId = clip.Id;
            _activeAnimationTransformBefore = CloneLayerAnimation(animation);
            _activeAnimationTransformOriginalLayer = CloneTransformSnapshot(original);
        }

        var localTime = LocalTimeForClip(clip);
        // Boundary keys are ensured before looking for the key at the playhead.
        EnsureLayerAnimationBoundaries(animation, layer, clip.Duration, animation.EnabledProperties);
        var key = LayerAnimationTimeKeyForEdit(animation, localTime);
        // When no key is found for editing at this time, a new linear key is created. It is seeded
        // with the values the animation currently evaluates to, so properties this drag does not
        // touch keep their look, and the key list is then re-sorted by time.
        if (key is null)
        {
            key = new LayerAnimationTimeKey
            {
                At = localTime,
                Easing = "Linear",
                Values = ValuesFromState(LayerAnimationEvaluator.Evaluate(layer, clip, localTime), animation.EnabledProperties)
            };
            animation.TimeKeys.Add(key);
            SortLayerAnimationTimeKeys(animation);
        }

        var scaleX = original.ScaleX;
        var scaleY = original.ScaleY;
        // Scale is derived from the size change relative to the snapshot. For example, original
        // width 200 at scaleX 1 dragged to 300 gives 1 · 300/200 = 1.5. Sizes below 1 count as 1.
        // If the size is unchanged, the original scales are kept.
        if (targets.HasFlag(LayerAnimationProperty.Scale))
        {
            if (!NearlyEqual(original.Width, width) || !NearlyEqual(original.Height, height))
            {
                scaleX = original.ScaleX * Math.Max(1, width) / Math.Max(1, original.Width);
                scaleY = original.ScaleY * Math.Max(1, height) / Math.Max(1, original.Height);
            }

            // Stored scales are rounded and never fall below 0.01.
            key.Values.ScaleX = Math.Max(0.01, RoundTransform(scaleX));
            key.Values.ScaleY = Math.Max(0.01, RoundTransform(scaleY));
        }

        if (targets.HasFlag(LayerAnimationProperty.Position))
        {
            // For resize or text scaling with scale targeted, the key's X/Y is recomputed so the
            // edge opposite the handle stays fixed under the new scale. Otherwise the incoming x/y
            // is stored.
            var position = targets.HasFlag(LayerAnimationProperty.Scale) && (operation.Equals("Resize", StringComparison.OrdinalIgnoreCase) || operation.Equals("Scale text", StringComparison.OrdinalIgnoreCase))
                ? PositionForScaledResize(original, handle, Math.Max(0.01, scaleX), Math.Max(0.01, scaleY), x, y)
                : (x, y);
            key.Values.X = RoundTransform(position.Item1);
            key.Values.Y = RoundTransform(position.Item2);
        }

        if (targets.HasFlag(LayerAnimationProperty.Rotation))
        {
            key.Values.Rotation = RoundTransform(rotation);
        }

        // The edited key becomes the selected one. The project is marked dirty without a history
        // entry; the single undo step is recorded at commit time.
        animation.SelectedTimeKeyId = key.Id;
        UpdateLayerAnimationTimeKeySelection(clip);
        Project.CommandHistory.IsDirty = true;
        clip.NotifyLayerAnimationChanged();
        RefreshPlaybackFrame(false);
        return true;
    }

    /// <summary>
    /// Maps a drag operation to the animation properties it may write, limited to those enabled.
    /// Move gives Position. Resize and Scale text give Scale, plus Position only when Scale is
    /// enabled. Rotate gives Rotation. Any other name gives None.
    /// </summary>
    private static LayerAnimationProperty TransformAnimationPropertiesForOperation(LayerAnimationProperty enabled, string operation)
    {
        var targets = LayerAnimationProperty.None;
        if (operation.Equals("Move", StringComparison.OrdinalIgnoreCase))
        {
            targets |= enabled & LayerAnimationProperty.Position;
        }
        else if (operation.Equals("Resize", StringComparison.OrdinalIgnoreCase) || operation.Equals("Scale text", StringComparison.OrdinalIgnoreCase))
        {
            var scale = enabled & LayerAnimationProperty.Scale;
            if (scale != LayerAnimationProperty.None)
            {
                targets |= scale;
                targets |= enabled & LayerAnimationProperty.Position;
            }
        }
        else if (operation.Equals("Rotate", StringComparison.OrdinalIgnoreCase))
        {
            targets |= enabled & LayerAnimationProperty.Rotation;
        }

        return targets;
    }

    /// <summary>
    /// Computes the unscaled X/Y that keeps the edge opposite the handle in place when the layer
    /// scales around its centre. The visible left edge is X + W·(1 − S)/2 and the right edge is X +
    /// W·(1 + S)/2.
    /// </summary>
    private static (double X, double Y) PositionForScaledResize(TransformSnapshot original, string handle, double scaleX, double scaleY, double fallbackX, double fallbackY)
    {
        var originalWidth = Math.Max(1, original.Width);
        var originalHeight = Math.Max(1, original.Height);
        var x = fallbackX;
        var y = fallbackY;
        var left = original.X + originalWidth * (1 - original.ScaleX) / 2;
        var right = original.X + originalWidth * (1 + original.ScaleX) / 2;
        // East keeps the left edge fixed. With X 100, W 200 and S 1, the edges are 100 and 300; a
        // new scale of 1.5 gives x = 100 − 200·(−0.5)/2 = 150, whose visible left is still 100.
        // Handle names are matched by substring, so a corner such as NorthEast matches both axes.
        if (handle.Contains("East", StringComparison.OrdinalIgnoreCase))
        {
            x = left - originalWidth * (1 - scaleX) / 2;
        }
        else if (handle.Contains("West", StringComparison.OrdinalIgnoreCase))
        {
            // West keeps the right edge fixed. With the same numbers, x = 300 − 200·2.5/2 = 50,
            // whose visible right stays at 300. A handle with neither word keeps the fallback x.
            x = right - originalWidth * (1 + scaleX) / 2;
        }

        var top = original.Y + originalHeight * (1 - original.ScaleY) / 2;
        var bottom = original.Y + originalHeight * (1 + original.ScaleY) / 2;
        if (handle.Contains("South", StringComparison.OrdinalIgnoreCase))
        {
            // The vertical axis uses the same rule. South pins the top edge and North pins the
            // bottom edge.
            y = top - originalHeight * (1 - scaleY) / 2;
        }
        else if (handle.Contains("North", StringComparison.OrdinalIgnoreCase))
        {
            y = bottom - originalHeight * (1 + scaleY) / 2;
        }

        return (x, y);
    }

    /// <summary>
    /// Scales a text layer uniformly from pointer deltas measured against the pre-drag snapshot,
    /// not against the previous update. Non-text and locked layers are ignored without a status
    /// message.
    /// </summary>
    public void ApplyCanvasTextScaleTransform(Layer layer, TransformSnapshot original, string handle, double deltaX, double deltaY)
    {
        if (layer.Kind != LayerKind.Text || layer.IsLocked)
        {
            return;
        }

        var originalWidth = Math.Max(1, original.Width);
        var originalHeight = Math.Max(1, original.Height);
        // The starting scale is the mean of the absolute X and Y scales, clamped to 0.1–10.
        var originalScale = Math.Clamp((Math.Abs(original.ScaleX) + Math.Abs(original.ScaleY)) / 2, 0.1, 10);
        var widthScale = originalScale;
        var heightScale = originalScale;

        if (handle.Contains("West", StringComparison.OrdinalIgnoreCase))
        {
            widthScale = (originalWidth * originalScale - deltaX) / originalWidth;
        }
        else if (handle.Contains("East", StringComparison.OrdinalIgnoreCase))
        {
            // Each axis turns its delta into a candidate scale. With width 200, scale 1 and an
            // east drag of +100, the result is (200 + 100)/200 = 1.5. West and North subtract the
            // delta because dragging outward there moves the pointer in the negative direction.
            widthScale = (originalWidth * originalScale + deltaX) / originalWidth;
        }

        if (handle.Contains("North", StringComparison.OrdinalIgnoreCase))
        {
            heightScale = (originalHeight * originalScale - deltaY) / originalHeight;
        }
        else if (handle.Contains("South", StringComparison.OrdinalIgnoreCase))
        {
            heightScale = (originalHeight * originalScale + deltaY) / originalHeight;
        }

        // The axis that changed more wins, with ties going to width, so a corner drag scales
        // uniformly. The result is clamped to 0.1–10.
        var scale = Math.Clamp(Math.Abs(widthScale - originalScale) >= Math.Abs(heightScale - originalScale) ? widthScale : heightScale, 0.1, 10);
        var x = original.X;
        var y = original.Y;
        if (handle.Contains("West", StringComparison.OrdinalIgnoreCase))
        {
            x += originalWidth * (originalScale - scale) / 2;
        }
        else if (handle.Contains("East", StringComparison.OrdinalIgnoreCase))
        {
            // Because scaling is around the centre, x shifts by half the width gained to pin the
            // opposite edge. In the example above, x moves by 200·0.5/2 = 50.
            x += originalWidth * (scale - originalScale) / 2;
        }

        if (handle.Contains("North", StringComparison.OrdinalIgnoreCase))
        {
            y += originalHeight * (originalScale - scale) / 2;
        }
        else if (handle.Contains("South", StringComparison.OrdinalIgnoreCase))
        {
            y += originalHeight * (scale - originalScale) / 2;
        }

        // The width and height passed to the preview are chosen so that the preview's ratio
        // original.ScaleX · width/original.Width comes back to the chosen scale.
        var width = original.Width * scale / Math.Max(0.01, Math.Abs(original.ScaleX));
        var height = original.Height * scale / Math.Max(0.01, Math.Abs(original.ScaleY));
        // The operation name "Scale text" makes the preview target Scale together with edge-pinned
        // Position.
        if (TryPreviewAnimationTimeKeyTransform(layer, "Scale text", original, x, y, width, height, original.Rotation, handle))
        {
            return;
        }

        // On the direct path the position is floored at 0 before the uniform scale is applied.
        _transformToolService.ApplyNumeric(layer, Math.Max(0, x), Math.Max(0, y));
        _transformToolService.Scale(layer, scale, scale, true);
        UpdateTextLayerAutoHeight(layer);

        _inspectorDrawerService.MarkDirty(Project.Inspector, "Scale text");
        RefreshCanvasDragPreview(layer);
        // Text scaling affects several inspector groups, so each one is told to refresh.
        NotifySelectedVisualProperties();
        NotifySelectedTextFormattingProperties();
        NotifySelectedImageTransparentColorProperties();
        NotifyLayerAnimationProperties();
    }

    public TransformSnapshot SnapshotCanvasTransform(Layer layer) => _transformToolService.Snapshot(layer);

    /// <summary>
    /// Keeps a single preview entry per layer id, compared case-insensitively. An existing entry is
    /// updated in place instead of being replaced.
    /// </summary>
    private void RefreshCanvasDragPreview(Layer layer)
    {
        var preview = BuildLayerPreview(layer);
        var existing = ActiveLayerPreviews.FirstOrDefault(item => item.Layer.Id.Equals(layer.Id, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            ActiveLayerPreviews.Add(preview);
        }
        else
        {
            existing.UpdateFrom(preview);
        }

        OnPropertyChanged(nameof(SelectedLayer));
        OnPropertyChanged(nameof(SelectedObjectLabel));
        OnPropertyChanged(nameof(InspectorContextLabel));
    }

    /// <summary>
    /// Ends a drag gesture. Exactly one of the three commit paths below records history, or none
    /// does if nothing changed.
    /// </summary>
    public void CommitCanvasLayerTransform(Layer layer, string operation, TransformSnapshot original)
    {
        // The layer may have left the active scene during the drag, and then nothing is committed.
        if (!ActiveScene.Layers.Contains(layer))
        {
            return;
        }

        // A gesture that was previewed into an animation is committed first. This also clears its
        // shared state.
        if (TryCommitPendingAnimationTransform(layer, operation, original))
        {
            return;
        }

        var final = _transformToolService.Snapshot(layer);
        // A drag that ended where it started adds no history entry.
        if (TransformSnapshotsMatch(original, final))
        {
            return;
        }

        if (TryCommitAnimationTimeKeyTransform(layer, operation, original, final))
        {
            return;
        }

        // The redo and undo actions apply the final and original snapshots respectively. Both
        // reselect the layer and rebuild the inspector, so undo also restores the selection.
        _commandHistory.Execute(Project, $"{operation} {layer.Name}", EditorCommandScope.Layer, () =>
        {
            ApplyLayerTransformSnapshot(layer, final);
            _canvasEditorService.SelectLayer(Project, layer.Id, false);
            _inspectorDrawerService.BuildForSelection(Project);
        }, () =>
        {
            ApplyLayerTransformSnapshot(layer, original);
            _canvasEditorService.SelectLayer(Project, layer.Id, false);
            _inspectorDrawerService.BuildForSelection(Project);
        }, FormatTransformSummary(layer.Name, original), FormatTransformSummary(layer.Name, final));
        RefreshCollections();
        StatusMessage = $"{operation} {layer.Name} committed; Ctrl+Z will restore the previous transform.";
    }

    /// <summary>
    /// Turns the state gathered during previews into one clip-scoped undo step. It returns false
    /// when no preview baseline exists for the resolved clip.
    /// </summary>
    private bool TryCommitPendingAnimationTransform(Layer layer, string operation, TransformSnapshot original)
    {
        var clip = SelectedClip ?? ActiveClipForLayer(layer.Id);
        if (clip is null ||
            !_activeAnimationTransformClipId.Equals(clip.Id, StringComparison.OrdinalIgnoreCase) ||
            _activeAnimationTransformBefore is null)
        {
            return false;
        }

        var before = CloneLayerAnimation(_activeAnimationTransformBefore);
        var after = CloneLayerAnimation(clip.LayerAnimation);
        var originalLayer = _activeAnimationTransformOriginalLayer ?? original;
        // The shared gesture fields are cleared before any further work, so the next drag starts a
        // new baseline even if this one records nothing.
        _activeAnimationTransformClipId = "";
        _activeAnimationTransformBefore = null;
        _activeAnimationTransformOriginalLayer = null;

        // The layer is reset to the snapshot from the first preview, so the edit lives only in the
        // animation.
        ApplyLayerTransformSnapshot(layer, originalLayer);
        // If the animation ended up unchanged, no history entry is made, but true is still
        // returned so the caller does not fall through to a layer commit.
        if (LayerAnimationsMatch(before, after))
        {
            RefreshPlaybackFrame(false);
            return true;
        }

        var label = AnimationPropertyLabel(after.EnabledProperties);
        // Both directions reapply the original layer transform and then swap the whole animation
        // between the before and after clones.
        _commandHistory.Execute(Project, $"{operation} {layer.Name} timekey", EditorCommandScope.Clip, () =>
        {
            ApplyLayerTransformSnapshot(layer, originalLayer);
            ApplyLayerAnimationSnapshot(clip, after);
            _timelineEditingService.SelectClip(Project, clip.Id);
        }, () =>
        {
            ApplyLayerTransformSnapshot(layer, originalLayer);
            ApplyLayerAnimationSnapshot(clip, before);
            _timelineEditingService.SelectClip(Project, clip.Id);
        }, layer.Name + " animation before " + operation + ".", label);

        RefreshCollections();
        StatusMessage = $"Updated {layer.Name} animation timekey.";
        return true;
    }

    /// <summary>
    /// Writes a finished direct drag into the selected time key when the playhead sits on that key.
    /// Otherwise the caller records a plain layer transform.
    /// </summary>
    private bool TryCommitAnimationTimeKeyTransform(Layer layer, string operation, TransformSnapshot original, TransformSnapshot final)
    {
        var clip = SelectedClip ?? ActiveClipForLayer(layer.Id);
        var animation = clip?.LayerAnimation;
        if (animation is null || !animation.IsEnabled || animation.EnabledProperties == LayerAnimationProperty.None || string.IsNullOrWhiteSpace(animation.SelectedTimeKeyId))
        {
            return false;
        }

        var key = animation.TimeKeys.FirstOrDefault(item => item.Id.Equals(animation.SelectedTimeKeyId, StringComparison.OrdinalIgnoreCase));
        if (key is null)
        {
            return false;
        }

        // "On the key" means within 60 ms of the clip-local playhead time. Outside that window the
        // edit stays a layer edit.
        if (Math.Abs((LocalTimeForClip(clip!) - key.At).TotalMilliseconds) > 60)
        {
            return false;
        }

        // Two clones are taken: the edits go into `after`, and `before` stays untouched for undo.
        var before = CloneLayerAnimation(animation);
        var after = CloneLayerAnimation(animation);
        var targets = TransformAnimationPropertiesForOperation(after.EnabledProperties, operation);
        if (targets == LayerAnimationProperty.None)
        {
            return false;
        }

        var afterKey = after.TimeKeys.FirstOrDefault(item => item.Id.Equals(key.Id, StringComparison.OrdinalIgnoreCase));
        if (afterKey is null)
        {
            return false;
        }

        if (targets.HasFlag(LayerAnimationProperty.Position))
        {
            afterKey.Values.X = RoundTransform(final.X);
            afterKey.Values.Y = RoundTransform(final.Y);
        }

        if (targets.HasFlag(LayerAnimationProperty.Scale))
        {
            var finalScaleX = final.ScaleX;
            var finalScaleY = final.ScaleY;
            // Scale is derived the same way as in the preview: the size change over the original
            // size (at least 1), multiplied by the original scale.
            if (!NearlyEqual(original.Width, final.Width) || !NearlyEqual(original.Height, final.Height))
            {
                finalScaleX = original.ScaleX * final.Width / Math.Max(1, original.Width);
                finalScaleY = original.ScaleY * final.Height / Math.Max(1, original.Height);
            }

            afterKey.Values.ScaleX = Math.Max(0.01, RoundTransform(finalScaleX));
            afterKey.Values.ScaleY = Math.Max(0.01, RoundTransform(finalScaleY));
        }

        if (targets.HasFlag(LayerAnimationProperty.Opacity))
        {
            // Opacity is rounded and clamped to 0–1.
            afterKey.Values.Opacity = Math.Clamp(RoundTransform(final.Opacity), 0, 1);
        }

        if (targets.HasFlag(LayerAnimationProperty.Rotation))
        {
            afterKey.Values.Rotation = RoundTransform(final.Rotation);
        }

        // When nothing enabled differs, the layer is reset to the original and true is returned,
        // so no layer command is recorded either.
        if (LayerAnimationsMatch(before, after))
        {
            ApplyLayerTransformSnapshot(layer, original);
            RefreshCollections();
            StatusMessage = $"No enabled animation property changed on {key.TimeLabel}.";
            return true;
        }

        var label = AnimationPropertyLabel(targets);
        _commandHistory.Execute(Project, $"Update {layer.Name} timekey", EditorCommandScope.Clip, () =>
        {
            // The layer keeps its original transform in both directions, so undo and redo affect
            // only the animation.
            ApplyLayerTransformSnapshot(layer, original);
            ApplyLayerAnimationSnapshot(clip!, after);
            _timelineEditingService.SelectClip(Project, clip!.Id);
        }, () =>
        {
            ApplyLayerTransformSnapshot(layer, original);
            ApplyLayerAnimationSnapshot(clip!, before);
            _timelineEditingService.SelectClip(Project, clip!.Id);
        }, $"{layer.Name} {key.TimeLabel}.", label);

        RefreshCollections();
        StatusMessage = $"Updated {layer.Name} timekey at {key.TimeLabel}.";
        return true;
    }

    /// <summary>
    /// Each viewport change refreshes editor state without marking the project dirty (the false
    /// argument) and reports the new pan or zoom in the status bar.
    /// </summary>
    public void PanViewport(double deltaX, double deltaY)
    {
        _canvasEditorService.Pan(Project, deltaX, deltaY);
        NotifyEditorStateChanged(false);
        StatusMessage = $"Canvas pan {Project.Canvas.PanX:0.#}, {Project.Canvas.PanY:0.#}.";
    }

    public void ZoomViewport(double factor)
    {
        // Zoom is limited to the range 0.1x–4x.
        _canvasEditorService.Zoom(Project, factor, 0.1, 4);
        NotifyEditorStateChanged(false);
        StatusMessage = $"Canvas zoom {Project.Canvas.Zoom:0.##}x.";
    }

    public void FitCanvasToViewport(double viewportWidth, double viewportHeight)
    {
        // Viewport sizes below 1 count as 1.
        _canvasEditorService.FitToViewport(Project, Math.Max(1, viewportWidth), Math.Max(1, viewportHeight));
        NotifyEditorStateChanged(false);
        StatusMessage = $"Fit canvas to viewport at {Project.Canvas.Zoom:0.##}x.";
    }

    public void ScrubTimelineRatio(double ratio)
    {
        // The ratio is clamped to 0–1 and scaled to the full duration. For example, 0.25 of a 40 s
        // timeline gives 10 s.
        TimelineScrubSeconds = Math.Clamp(ratio, 0d, 1d) * TimelineDurationSeconds;
    }

    public void ScrubTimelineAtPixel(double x)
    {
        // Converts a pixel offset to seconds, clamped to the duration. For example, x 250 at 50
        // px/s gives 5 s. A zero or negative pixel rate is treated as 1.
        TimelineScrubSeconds = Math.Clamp(x / Math.Max(1d, TimelinePixelsPerSecond), 0d, TimelineDurationSeconds);
    }

    private double CalculateTimelinePlaybackDurationSeconds()
    {
        // The duration starts at the longest scene, or at zero while a group is open or when there
        // are no scenes. It is then extended to the latest end of any in-scope clip or transition,
        // with a floor of 1 second.
        var maxTime = IsGroupOpen || Project.Scenes.Count == 0
            ? TimeSpan.Zero
            : Project.Scenes.Max(scene => scene.Duration);

        foreach (var clip in Project.TimelineTracks.SelectMany(track => track.Clips).Where(IsClipInActiveGroupScope))
        {
            var end = clip.Start + clip.Duration;
            if (end > maxTime)
            {
                maxTime = end;
            }
        }

        foreach (var transition in Project.TimelineTracks
                                          .SelectMany(track => track.Transitions)
                                          .Where(IsTransitionInActiveGroupScope))
        {
            var (_, end) = TimelineTransitionWindow(transition);
            if (end > maxTime)
            {
                maxTime = end;
            }
        }

        return Math.Max(1, maxTime.TotalSeconds);
    }

    private IReadOnlyList<TimelineTickViewModel> BuildTimelineRulerTicks()
    {
        var duration = TimelineContentDurationSeconds;
        var pixelsPerSecond = TimelinePixelsPerSecond;
        // Tick spacing depends on zoom. At 60 px/s the minor step is 1 s and the major step is 5
        // s. At 130 px/s they are 0.5 s and 2 s.
        var minorStep = pixelsPerSecond switch
        {
            >= 120 => 0.5d,
            >= 48 => 1d,
            >= 24 => 2d,
            _ => 5d
        };
        var majorStep = pixelsPerSecond switch
        {
            >= 160 => 1d,
            >= 96 => 2d,
            _ => 5d
        };
        majorStep = Math.Max(majorStep, minorStep);

        var ticks = new List<TimelineTickViewModel>();
        // The ceiling can add one tick past the end. With a 12.5 s duration and 1 s steps there
        // are ticks 0…13, and the last one is clamped to 12.5 so the ruler ends exactly at the
        // duration.
        var tickCount = (int)Math.Ceiling(duration / minorStep);
        for (var index = 0; index <= tickCount; index++)
        {
            var seconds = Math.Round(index * minorStep, 3);
            if (seconds > duration + 0.001)
            {
                seconds = duration;
            }

            // The first tick, the last tick and every tick aligned to the major step become tall
            // (18) and labelled. Minor ticks are 9 tall and have no label.
            var major = IsAligned(seconds, majorStep) || seconds <= 0.001 || Math.Abs(seconds - duration) <= 0.001;
            ticks.Add(new TimelineTickViewModel(
                seconds * pixelsPerSecond,
                major ? 18 : 9,
                major ? FormatTimelineTime(TimeSpan.FromSeconds(seconds)) : "",
                major));
        }

        return ticks;
    }

    private static bool IsAligned(double seconds, double step)
    {
        if (step <= 0)
        {
            return false;
        }

        var ratio = seconds / step;
        // Tolerance is 1% of a step, which absorbs floating-point drift from index·minorStep.
        return Math.Abs(ratio - Math.Round(ratio)) < 0.01;
    }

    private static string FormatTimelineTime(TimeSpan time)
    {
        // Times shorter than an hour show minutes:seconds.hundredths, so 75.25 s becomes 01:15.25.
        // From one hour on, hours are prefixed.
        return time.TotalHours >= 1
            ? $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}.{time.Milliseconds / 10:00}"
            : $"{(int)time.TotalMinutes:00}:{time.Seconds:00}.{time.Milliseconds / 10:00}";
    }

    /// <summary>
    /// A plain click hands selection to the timeline service. Adding to the selection instead
    /// appends the clip and its linked layer without duplicates, and makes both active.
    /// </summary>
    public void SelectTimelineClip(object? parameter, bool addToSelection = false)
    {
        if (parameter is not TimelineClip clip)
        {
            return;
        }

        _lastSelectionSurface = "Timeline";
        if (!addToSelection)
        {
            _timelineEditingService.SelectClip(Project, clip.Id);
        }
        else
        {
            clip.IsSelected = true;
            if (!Project.Selection.SelectedClipIds.Contains(clip.Id))
            {
                Project.Selection.SelectedClipIds.Add(clip.Id);
            }
            Project.Selection.ActiveClipId = clip.Id;

            if (!string.IsNullOrWhiteSpace(clip.LayerId))
            {
                var layer = ActiveScene.Layers.FirstOrDefault(item => item.Id.Equals(clip.LayerId, StringComparison.OrdinalIgnoreCase));
                if (layer is not null)
                {
                    layer.IsSelected = true;
                }

                // The linked layer id is added and made active even when no layer with that id
                // exists in the active scene.
                if (!Project.Selection.SelectedLayerIds.Contains(clip.LayerId))
                {
                    Project.Selection.SelectedLayerIds.Add(clip.LayerId);
                }

                Project.Selection.ActiveLayerId = clip.LayerId;
            }
        }

        _inspectorDrawerService.BuildForSelection(Project);
        NotifyEditorStateChanged(true);
        StatusMessage = $"Selected clip {clip.Name}; linked object and inspector are synchronized.";
    }

    public void SetTimelineClipBounds(TimelineClip clip, TimeSpan start, TimeSpan duration, string operation)
    {
        if (TrackForClip(clip) is null)
        {
            return;
        }

        _timelineEditingService.SelectClip(Project, clip.Id);
        // A negative start becomes zero and the duration is floored at 100 ms. The out point
        // follows as in point plus duration.
        clip.Start = start < TimeSpan.Zero ? TimeSpan.Zero : start;
        clip.Duration = duration <= TimeSpan.FromMilliseconds(100) ? TimeSpan.FromMilliseconds(100) : duration;
        clip.OutPoint = clip.InPoint + clip.Duration;
        ReanchorClipOutMotions(clip);
        NotifyEditorStateChanged(false);
        // Drag-preview listeners are notified only when this clip is the one currently being
        // dragged.
        if (ReferenceEquals(_timelineDragPreviewClip, clip))
        {
            NotifyTimelineDragPreviewChanged();
        }

        StatusMessage = $"{operation} {clip.Name}: {clip.Start:mm\\:ss\\.ff}, duration {clip.Duration:mm\\:ss\\.ff}.";
    }

    public TimelineTrack? TrackForClip(TimelineClip clip) => Project.TimelineTracks.FirstOrDefault(candidate => candidate.Clips.Contains(clip));

    public int TrackIndexForClip(TimelineClip clip)
    {
        var track = TrackForClip(clip);
        // Returns −1 when the clip is on no track.
        return track is null ? -1 : Project.TimelineTracks.IndexOf(track);
    }
}
