/*
 * Editor command handlers for the main window view model, acting on the shared Project, its
 * ActiveScene layers, timeline tracks, clip motions and captions. Most handlers work on the
 * current selection and fall back to the first matching layer or clip when nothing is selected.
 * Undoable edits snapshot state first and pass undo and execute closures plus before and after
 * summaries to _commandHistory.Execute. Nearly every handler ends by calling RefreshCollections
 * and setting StatusMessage. Motion browsing state lives in _activeMotionPhase and
 * _activeMotionCategory.
 */
using System.Windows;
using Rentator.App.Infrastructure;
using Rentator;
using Rentator.Core;
using Rentator.Core.Studio;
using Rentator.Rendering;
using Rentator.Rendering.Preview;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private void DistributeSelectedHorizontal()
    {
        // When fewer than three layers are selected, the first three scene layers are used
        // instead, and a scene with fewer layers yields fewer.
        var layers = SelectedLayers().ToList();
        if (layers.Count < 3)
        {
            layers = ActiveScene.Layers.Take(3).ToList();
        }

        _transformToolService.Distribute(layers, "Horizontal");
        RefreshCollections();
        StatusMessage = $"Distributed {layers.Count} layer(s) horizontally.";
    }

    private void NudgeSelectedLayer()
    {
        // Falls back to the scene's first layer, so the null branch is reached only when the
        // active scene has no layers.
        var layer = ActiveLayer() ?? ActiveScene.Layers.FirstOrDefault();
        if (layer is null)
        {
            StatusMessage = "No layer to nudge.";
            return;
        }

        // After the offset is applied, the layer is reselected so the canvas selection follows the
        // nudged layer.
        _transformToolService.Nudge(layer, 1, 0, false);
        _canvasEditorService.SelectLayer(Project, layer.Id);
        RefreshCollections();
        StatusMessage = $"Nudged {layer.Name} one pixel right.";
    }

    private void ResetSelectedTransform()
    {
        // Uses the same fallback as nudging, but an empty scene returns silently with no status
        // message.
        var layer = ActiveLayer() ?? ActiveScene.Layers.FirstOrDefault();
        if (layer is null)
        {
            return;
        }

        _transformToolService.Reset(layer);
        RefreshCollections();
        StatusMessage = $"Reset transform for {layer.Name}.";
    }

    private void SetViewportTool(string tool)
    {
        // A null or blank tool name resets the viewport to "Pointer".
        ActiveViewportTool = string.IsNullOrWhiteSpace(tool) ? "Pointer" : tool;
    }

    private void FitCanvasToEditor()
    {
        // Passes fixed 960 by 540 dimensions rather than measuring the editor.
        FitCanvasToViewport(960, 540);
    }

    private void ZoomCanvas(double factor)
    {
        ZoomViewport(factor);
    }

    private void ToggleSafeZones()
    {
        AreSafeZonesVisible = !AreSafeZonesVisible;
        StatusMessage = AreSafeZonesVisible ? "Safe zones visible." : "Safe zones hidden.";
    }

    private void ToggleGuides()
    {
        AreGuidesVisible = !AreGuidesVisible;
        StatusMessage = AreGuidesVisible ? "Guides visible." : "Guides hidden.";
    }

    private void BringSelectedForward()
    {
        // Forward lowers the row index, because row 0 is the front of the stacking order.
        OrganizeSelectedElement("Forward");
    }

    private void SendSelectedBackward()
    {
        OrganizeSelectedElement("Backward");
    }

    /// <summary>
    /// Moves the selected clip to another timeline row by editing cloned track lists, then records
    /// the change as an undoable command.
    /// </summary>
    private void OrganizeSelectedElement(string operation)
    {
        var clipFromLayer = ActiveClipForSelectedLayer();
        // If the last selection was made on the canvas, the selected layer's clip wins. Otherwise
        // SelectedClip is preferred and the layer's clip is the fallback.
        var clip = _lastSelectionSurface.Equals("Canvas", StringComparison.OrdinalIgnoreCase)
            ? clipFromLayer
            : SelectedClip ?? clipFromLayer;
        var track = clip is null ? null : TrackForClip(clip);
        if (clip is null || track is null)
        {
            StatusMessage = "Select an element that is present on the timeline.";
            return;
        }

        var sourceRow = Project.TimelineTracks.IndexOf(track);
        // Example with 4 tracks and the clip in row 2: Forward gives 1, Backward gives 3, Front
        // gives 0 and Back gives 3. An unknown operation keeps the source row.
        var targetRow = operation switch
        {
            "Forward" => sourceRow - 1,
            "Backward" => sourceRow + 1,
            "Front" => 0,
            "Back" => Project.TimelineTracks.Count - 1,
            _ => sourceRow
        };
        // Clamps into the valid index range, and Math.Max keeps the upper bound at 0 even when the
        // count is zero.
        targetRow = Math.Clamp(targetRow, 0, Math.Max(0, Project.TimelineTracks.Count - 1));

        // Forward from row 0 gives -1, which clamps to 0, so the clip reports that it is already
        // at the front. An unknown operation also lands here and reports the back.
        if (targetRow == sourceRow)
        {
            StatusMessage = operation is "Front" or "Forward"
                ? $"{clip.Name} is already at the front."
                : $"{clip.Name} is already at the back.";
            return;
        }

        // Two independent clones are made: the before list is kept for undo and the after list is
        // rearranged, so the live Project tracks are untouched until a closure restores one of
        // them.
        var beforeTracks = CloneTimelineTracks(Project.TimelineTracks);
        var afterTracks = CloneTimelineTracks(Project.TimelineTracks);
        // Removes the clip from the clone only; null means its id was not found there and nothing
        // is recorded.
        var movedClip = RemoveClipFromTracks(afterTracks, clip.Id);
        if (movedClip is null)
        {
            return;
        }

        // Clamps again against the clone's own row count before indexing it.
        targetRow = Math.Clamp(targetRow, 0, afterTracks.Count - 1);
        var targetTrack = afterTracks[targetRow];
        // When TrackHasIntersection reports a conflict with the moved clip, a fresh row of the
        // same kind is inserted instead of stacking clips on the target row.
        var insertedNewRow = TrackHasIntersection(targetTrack, movedClip);
        if (insertedNewRow)
        {
            // Moving backward puts the new row below the target, capped at Count so Insert
            // appends. Moving forward inserts at the target index and pushes the target down.
            // Example: moving Backward into row 2 with a conflict creates the new row at index 3.
            targetRow = operation is "Backward" or "Back"
                ? Math.Min(targetRow + 1, afterTracks.Count)
                : targetRow;
            afterTracks.Insert(targetRow, new TimelineTrack
            {
                Name = "Timeline row",
                Kind = targetTrack.Kind
            });
            // From here targetTrack refers to the new empty row.
            targetTrack = afterTracks[targetRow];
        }

        InsertClipSorted(targetTrack, movedClip);
        // Both closures swap in a whole snapshot and then reselect the clip by id, because the
        // restored tracks hold cloned clip objects. Summaries show rows counted from 1.
        _commandHistory.Execute(
            Project,
            $"Organize {clip.Name}",
            EditorCommandScope.TimelineOrSelection,
            undo: () =>
            {
                RestoreTimelineTracks(beforeTracks);
                _timelineEditingService.SelectClip(Project, clip.Id);
                _inspectorDrawerService.BuildForSelection(Project);
            },
            execute: () =>
            {
                RestoreTimelineTracks(afterTracks);
                _timelineEditingService.SelectClip(Project, clip.Id);
                _inspectorDrawerService.BuildForSelection(Project);
            },
            beforeSummary: $"{clip.Name}: timeline row {sourceRow + 1}.",
            afterSummary: insertedNewRow
                ? $"{clip.Name}: inserted a new timeline row at {targetRow + 1}."
                : $"{clip.Name}: moved to timeline row {targetRow + 1}.");
        RefreshCollections();
        StatusMessage = insertedNewRow
            ? $"{clip.Name}: target row intersects another element, so a new row was created."
            : $"{clip.Name}: moved to timeline row {targetRow + 1}.";
    }

    /// <summary>
    /// Resizes the active layer to fill the canvas, its height or its width, keeping aspect ratio
    /// in the two fit modes. Color layers are rejected.
    /// </summary>
    private void SizeSelectedElement(string mode)
    {
        var layer = ActiveLayer();
        if (layer is null || layer.Kind == LayerKind.Color)
        {
            StatusMessage = "Select a visual canvas element to change its size.";
            return;
        }

        var original = SnapshotCanvasTransform(layer);
        // Canvas sizes below 1 are raised to 1 so the fit math never works with zero.
        var canvasWidth = Math.Max(1, Project.Canvas.Width);
        var canvasHeight = Math.Max(1, Project.Canvas.Height);
        // The height is floored at 1 and the ratio at 0.01, so a zero height cannot divide by zero
        // and a zero width cannot make FitWidth divide by zero.
        var aspect = Math.Max(0.01, layer.Width / Math.Max(1d, layer.Height));
        // Edits a copy so the original snapshot stays intact for undo.
        var target = CloneTransformSnapshot(original);

        switch (mode)
        {
            case "FitCanvas":
                target.X = 0;
                target.Y = 0;
                target.Width = canvasWidth;
                target.Height = canvasHeight;
                break;
            // Example: a 400x200 layer on a 1920x1080 canvas has aspect 2, so it becomes 2160x1080
            // at X = (1920 - 2160) / 2 = -120, centred horizontally and overflowing both sides.
            case "FitHeight":
                target.Height = canvasHeight;
                target.Width = canvasHeight * aspect;
                target.X = (canvasWidth - target.Width) / 2d;
                target.Y = 0;
                break;
            // Example: with the same layer, the width becomes 1920 and the height 960, at Y =
            // (1080 - 960) / 2 = 60.
            case "FitWidth":
                target.Width = canvasWidth;
                target.Height = canvasWidth / aspect;
                target.X = 0;
                target.Y = (canvasHeight - target.Height) / 2d;
                break;
            // Unknown modes leave without changing anything or setting a status.
            default:
                return;
        }

        // Skips recording when the layer already has the target geometry, so no empty history
        // entry is added.
        if (TransformSnapshotsMatch(original, target))
        {
            return;
        }

        _commandHistory.Execute(
            Project,
            $"Size {layer.Name}",
            EditorCommandScope.CanvasOrSelection,
            undo: () =>
            {
                ApplyLayerTransformSnapshot(layer, original);
                _canvasEditorService.SelectLayer(Project, layer.Id);
                _inspectorDrawerService.BuildForSelection(Project);
            },
            execute: () =>
            {
                ApplyLayerTransformSnapshot(layer, target);
                _canvasEditorService.SelectLayer(Project, layer.Id);
                _inspectorDrawerService.BuildForSelection(Project);
            },
            beforeSummary: FormatTransformSummary(layer.Name, original),
            afterSummary: FormatTransformSummary(layer.Name, target));
        RefreshCollections();
        // The default arm serves FitWidth, since any other mode has already returned.
        StatusMessage = mode switch
        {
            "FitCanvas" => $"{layer.Name} now fills the canvas.",
            "FitHeight" => $"{layer.Name} now fits the canvas height.",
            _ => $"{layer.Name} now fits the canvas width."
        };
    }

    /// <summary>
    /// Copies every field and builds a new CropBounds, so changing the copy's crop cannot alter the
    /// source snapshot.
    /// </summary>
    private static TransformSnapshot CloneTransformSnapshot(TransformSnapshot source)
    {
        return new TransformSnapshot
        {
            LayerId = source.LayerId,
            X = source.X,
            Y = source.Y,
            Width = source.Width,
            Height = source.Height,
            ScaleX = source.ScaleX,
            ScaleY = source.ScaleY,
            Rotation = source.Rotation,
            Opacity = source.Opacity,
            FlipX = source.FlipX,
            FlipY = source.FlipY,
            AnchorX = source.AnchorX,
            AnchorY = source.AnchorY,
            Crop = new CropBounds
            {
                Left = source.Crop.Left,
                Top = source.Crop.Top,
                Right = source.Crop.Right,
                Bottom = source.Crop.Bottom
            }
        };
    }

    /// <summary>
    /// Starting playback is refused when the playhead is within 1 ms of the timeline end. Pausing
    /// is never blocked.
    /// </summary>
    private void TogglePlayback()
    {
        var willPlay = !Project.TimelineState.IsPlaying;
        // Example: with a 10 s timeline, a playhead at 9.9995 s blocks playback, while 9.998 s
        // starts it.
        if (willPlay && Project.TimelineState.CurrentTime >= TimeSpan.FromSeconds(TimelineDurationSeconds).Subtract(TimeSpan.FromMilliseconds(1)))
        {
            Project.TimelineState.IsPlaying = false;
            RefreshPlaybackFrame(false);
            StatusMessage = "Playhead is at the scene end. Move to the start or scrub to an earlier time before playing.";
            return;
        }

        Project.TimelineState.IsPlaying = willPlay;
        // Updates the clip selection to whatever sits under the playhead, and the returned flag
        // tells the frame refresh whether the selection changed.
        var selectionChanged = SelectTimelineClipAtCurrentTimePreservingActiveSelection();
        RefreshPlaybackFrame(selectionChanged);
        StatusMessage = Project.TimelineState.IsPlaying ? "Timeline playback started." : "Timeline playback paused.";
    }

    /// <summary>
    /// Advances the playhead by elapsed and returns whether playback is still running. It returns
    /// false immediately when paused.
    /// </summary>
    public bool AdvancePlayback(TimeSpan elapsed)
    {
        if (!Project.TimelineState.IsPlaying)
        {
            return false;
        }

        var duration = TimeSpan.FromSeconds(TimelineDurationSeconds);
        var next = Project.TimelineState.CurrentTime + elapsed;
        // Example: duration 10 s, playhead 9.98 s and elapsed 0.05 s give 10.03 s, which is
        // clamped to 10 s, and playback stops.
        var reachedEnd = next >= duration;
        if (reachedEnd)
        {
            next = duration;
            Project.TimelineState.IsPlaying = false;
        }

        _timelineEditingService.Scrub(Project, next);
        var selectionChanged = SelectTimelineClipAtCurrentTimePreservingActiveSelection();
        RefreshPlaybackFrame(selectionChanged);
        if (reachedEnd)
        {
            StatusMessage = "Timeline playback reached the end.";
        }

        return Project.TimelineState.IsPlaying;
    }

    private void ScrubTimelineTo(TimeSpan time, string statusMessage)
    {
        // Clamps the requested time to the range from 0 to the timeline duration before assigning
        // the scrub position.
        TimelineScrubSeconds = Math.Clamp(time.TotalSeconds, 0, TimelineDurationSeconds);
        StatusMessage = statusMessage;
    }

    private void StepTimelineByCentisecond(int direction)
    {
        // A direction of 0 counts as forward, and only the sign matters, so 5 and 1 both step
        // +0.01 s. Unlike ScrubTimelineTo, this step is not clamped here.
        var deltaSeconds = Math.Sign(direction == 0 ? 1 : direction) * 0.01;
        TimelineScrubSeconds = Project.TimelineState.CurrentTime.TotalSeconds + deltaSeconds;
        StatusMessage = $"Stepped to {TimelineCurrentTimeLabel}.";
    }

    /// <summary>
    /// Returns true only when it actually paused playback, which lets the caller tell whether
    /// playback was running.
    /// </summary>
    private bool PauseTimelinePlaybackForNavigation()
    {
        if (!Project.TimelineState.IsPlaying)
        {
            return false;
        }

        Project.TimelineState.IsPlaying = false;
        return true;
    }

    /// <summary>
    /// Splits the active clip at the playhead into two adjacent clips and records the split as an
    /// undoable command.
    /// </summary>
    private void SplitSelectedClip()
    {
        var active = ActiveTrackAndClip();
        var track = active.Track;
        var clip = active.Clip;
        if (track is null || clip is null)
        {
            StatusMessage = "Select or create a clip before splitting.";
            return;
        }

        var splitAt = Project.TimelineState.CurrentTime;
        var clipEnd = clip.Start + clip.Duration;
        // The playhead must lie strictly inside the clip, since a split exactly on an edge would
        // create a zero-length part.
        if (splitAt <= clip.Start || splitAt >= clipEnd)
        {
            StatusMessage = $"Move the playhead inside {clip.Name} before splitting.";
            return;
        }

        // The closures capture ids and original values instead of clip references, and look the
        // track and clip up in the live project each time they run.
        var originalDuration = clip.Duration;
        var originalOutPoint = clip.OutPoint;
        var trackId = track.Id;
        var clipId = clip.Id;
        // The new clip's id is generated once, so every execute recreates the same id and undo can
        // find and remove it.
        var createdId = Guid.NewGuid().ToString("N");
        var createdName = clip.Name + " split";
        TimelineClip? created = null;
        _commandHistory.Execute(
            Project,
            $"Split {clip.Name}",
            EditorCommandScope.TimelineOrSelection,
            undo: () =>
            {
                var originalTrack = Project.TimelineTracks.FirstOrDefault(item => item.Id == trackId);
                var originalClip = originalTrack?.Clips.FirstOrDefault(item => item.Id == clipId);
                var createdClip = originalTrack?.Clips.FirstOrDefault(item => item.Id == createdId);
                if (originalTrack is not null && createdClip is not null)
                {
                    originalTrack.Clips.Remove(createdClip);
                }

                if (originalClip is not null)
                {
                    originalClip.Duration = originalDuration;
                    originalClip.OutPoint = originalOutPoint;
                    _timelineEditingService.SelectClip(Project, originalClip.Id);
                }

                _inspectorDrawerService.BuildForSelection(Project);
            },
            execute: () =>
            {
                var originalTrack = Project.TimelineTracks.FirstOrDefault(item => item.Id == trackId);
                var originalClip = originalTrack?.Clips.FirstOrDefault(item => item.Id == clipId);
                if (originalTrack is null || originalClip is null)
                {
                    return;
                }

                // Example: Start 2 s, Duration 6 s, InPoint 1 s and playhead 5 s give a first part
                // of 3 s with OutPoint 4 s. The clone starts at 5 s with InPoint 4 s and runs 3 s.
                var afterDuration = splitAt - originalClip.Start;
                // Uses the captured original duration, so running execute again after an undo
                // splits into the same two lengths.
                var remainingDuration = originalDuration - afterDuration;
                if (afterDuration <= TimeSpan.Zero || remainingDuration <= TimeSpan.Zero)
                {
                    return;
                }

                originalClip.Duration = afterDuration;
                originalClip.OutPoint = originalClip.InPoint + afterDuration;
                var clone = CloneTimelineClip(
                    originalClip,
                    createdName,
                    splitAt,
                    inPoint: originalClip.OutPoint,
                    duration: remainingDuration);
                clone.Id = createdId;
                originalTrack.Clips.Add(clone);
                created = clone;
                // The selection stays on the first half of the split.
                _timelineEditingService.SelectClip(Project, originalClip.Id);
                _inspectorDrawerService.BuildForSelection(Project);
            },
            beforeSummary: $"{clip.Name}: {clip.Start:mm\\:ss\\.ff} - {clipEnd:mm\\:ss\\.ff}.",
            afterSummary: $"{clip.Name} split at playhead {splitAt:mm\\:ss\\.ff}.");
        RefreshCollections();
        // The longer message appears only if the execute closure has already run and set created
        // by this point.
        StatusMessage = created is null
            ? $"Split {clip.Name} at {splitAt:mm\\:ss\\.ff}."
            : $"Split {clip.Name} exactly at {splitAt:mm\\:ss\\.ff}; new clip {created.Name} starts there.";
    }

    private void DuplicateSelectedClip()
    {
        var active = ActiveTrackAndClip();
        if (active.Track is null || active.Clip is null) return;
        var clip = _timelineEditingService.Duplicate(active.Track, active.Clip);
        RefreshCollections();
        StatusMessage = $"Duplicated clip {clip.Name}.";
    }

    private void TrimSelectedClipStart()
    {
        var active = ActiveTrackAndClip();
        if (active.Clip is null) return;
        // Trims by a fixed +0.1 second start delta, and the end trim below uses -0.1 seconds.
        ApplyTimelineClipMouseEdit(active.Clip, "TrimStart", TimeSpan.FromMilliseconds(100).TotalSeconds);
    }

    private void TrimSelectedClipEnd()
    {
        var active = ActiveTrackAndClip();
        if (active.Clip is null) return;
        ApplyTimelineClipMouseEdit(active.Clip, "TrimEnd", -TimeSpan.FromMilliseconds(100).TotalSeconds);
    }

    private void SetTimelineZoom(double zoom)
    {
        var previousZoom = Project.TimelineState.Zoom;
        _timelineEditingService.SetZoom(Project, zoom);
        // If the zoom value barely changes (less than 0.001), notifications, transition refresh
        // and the status message are skipped.
        if (Math.Abs(previousZoom - Project.TimelineState.Zoom) < 0.001)
        {
            return;
        }

        NotifyEditorStateChanged();
        RefreshTimelineTransitionAffordances();
        StatusMessage = $"Timeline zoom {Project.TimelineState.Zoom:0.##}x.";
    }

    private void ApplyAnimationPreset(object? parameter)
    {
        if (parameter is not AnimationPreset preset)
        {
            return;
        }

        // Applies the preset to the selected clips, or to the first two clips in track order when
        // nothing is selected.
        var clips = Project.Selection.SelectedClipIds.Count > 0
            ? Project.TimelineTracks.SelectMany(track => track.Clips).Where(clip => Project.Selection.SelectedClipIds.Contains(clip.Id)).ToList()
            : Project.TimelineTracks.SelectMany(track => track.Clips).Take(2).ToList();
        if (clips.Count == 0)
        {
            return;
        }

        // The preset is batch-applied with a fixed 120 ms value.
        _animationEngineService.BatchApply(clips, preset, TimeSpan.FromMilliseconds(120));
        RefreshCollections();
        StatusMessage = $"Applied animation preset {preset.Name} to {clips.Count} clip(s).";
    }

    private void SetMotionPhase(object? parameter)
    {
        if (parameter is not MotionPhaseViewModel phase)
        {
            return;
        }

        _activeMotionPhase = phase.Phase;
        // Switching phase resets the category to the phase's first one, or "Position" when the
        // catalog lists none.
        _activeMotionCategory = ObjectMotionCatalog.Categories(_activeMotionPhase).FirstOrDefault() ?? "Position";
        RefreshMotionBrowser();
        OnPropertyChanged(nameof(ActiveMotionPhase));
        OnPropertyChanged(nameof(ActiveMotionCategory));
        OnPropertyChanged(nameof(ActiveMotionPreviewLabel));
        StatusMessage = $"Motion phase {phase.Phase} selected.";
    }

    private void SelectMotionCategory(object? parameter)
    {
        if (parameter is not MotionCategoryViewModel category)
        {
            return;
        }

        _activeMotionCategory = category.Name;
        RefreshMotionBrowser();
        OnPropertyChanged(nameof(ActiveMotionCategory));
        StatusMessage = $"Motion category {category.Name} selected.";
    }

    /// <summary>
    /// Applies a motion preset to the selected clip, or removes it if the clip already has that
    /// preset, so repeated clicks toggle it.
    /// </summary>
    private void ApplyObjectMotion(object? parameter)
    {
        if (parameter is not MotionPresetViewModel model)
        {
            return;
        }

        var clip = SelectedClip ?? ActiveClipForSelectedLayer();
        if (clip is null)
        {
            StatusMessage = "Select a timeline clip before applying motion.";
            return;
        }

        var preset = model.Preset;
        // Matching by preset id ignores case.
        var existing = clip.Motions.FirstOrDefault(item => item.PresetId.Equals(preset.Id, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            RemoveObjectMotion(existing);
            return;
        }

        var beforeMotions = CloneMotions(clip);
        // Drops any existing motion of the same phase, so a clip keeps at most one motion per
        // phase after this apply.
        var afterMotions = CloneMotions(clip).Where(item => !item.Phase.Equals(preset.Phase, StringComparison.OrdinalIgnoreCase)).ToList();
        var duration = ClampMotionDuration(clip, preset.DefaultDuration, preset.Phase);
        // Out motions are placed at the end of the clip. Example: a 4 s clip with a 1 s motion
        // starts at 3 s. In motions start at zero.
        var start = preset.Phase.Equals("Out", StringComparison.OrdinalIgnoreCase)
            ? clip.Duration - duration
            : TimeSpan.Zero;
        // Loop motions span the whole clip regardless of the preset's default duration.
        if (preset.Phase.Equals("Loop", StringComparison.OrdinalIgnoreCase))
        {
            duration = clip.Duration;
            start = TimeSpan.Zero;
        }

        afterMotions.Add(new MotionInstance
        {
            Phase = preset.Phase,
            Category = preset.Category,
            PresetId = preset.Id,
            Name = preset.Name,
            Easing = preset.Easing,
            Start = start < TimeSpan.Zero ? TimeSpan.Zero : start,
            Duration = duration,
            IsSelected = true
        });

        _commandHistory.Execute(
            Project,
            $"Apply {preset.Phase} motion {preset.Name}",
            EditorCommandScope.TimelineOrSelection,
            undo: () =>
            {
                RestoreMotions(clip, beforeMotions);
                _timelineEditingService.SelectClip(Project, clip.Id);
                _inspectorDrawerService.BuildForSelection(Project);
            },
            execute: () =>
            {
                RestoreMotions(clip, afterMotions);
                _timelineEditingService.SelectClip(Project, clip.Id);
                _inspectorDrawerService.BuildForSelection(Project);
            },
            beforeSummary: $"{clip.Name}: {beforeMotions.Count} motion(s).",
            afterSummary: $"{clip.Name}: {preset.Phase} {preset.Name}.");
        RefreshCollections();
        StatusMessage = $"Applied {preset.Phase} motion {preset.Name} to {clip.Name}.";
    }

    private void RemoveObjectMotion(object? parameter)
    {
        if (parameter is not MotionInstance motion)
        {
            return;
        }

        var clip = ClipForMotion(motion);
        if (clip is null)
        {
            return;
        }

        var beforeMotions = CloneMotions(clip);
        // Removes by motion id from the cloned list. Unlike apply, these closures neither reselect
        // the clip nor rebuild the inspector.
        var afterMotions = beforeMotions.Where(item => item.Id != motion.Id).ToList();
        _commandHistory.Execute(
            Project,
            $"Remove {motion.Phase} motion",
            EditorCommandScope.TimelineOrSelection,
            undo: () => RestoreMotions(clip, beforeMotions),
            execute: () => RestoreMotions(clip, afterMotions),
            beforeSummary: $"{clip.Name}: {beforeMotions.Count} motion(s).",
            afterSummary: $"{clip.Name}: {afterMotions.Count} motion(s).");
        RefreshCollections();
        StatusMessage = $"Removed {motion.Name} motion from {clip.Name}.";
    }

    private void ApplyTextStyle(object? parameter)
    {
        if (parameter is not TextStylePreset preset)
        {
            return;
        }

        // Prefers the active layer if it is text, then the scene's first text layer, and otherwise
        // creates one with AddTextLayer and looks it up again.
        var textLayer = ActiveLayer() is { Kind: LayerKind.Text } activeText
            ? activeText
            : ActiveScene.Layers.FirstOrDefault(item => item.Kind == LayerKind.Text);
        if (textLayer is null)
        {
            AddTextLayer();
            textLayer = ActiveLayer() ?? ActiveScene.Layers.FirstOrDefault(item => item.Kind == LayerKind.Text);
        }

        if (textLayer is null)
        {
            return;
        }

        _textEngineService.ApplyStyle(textLayer, preset);
        // After styling, the "{{headline}}" placeholder is replaced with the project name followed
        // by " headline".
        _textEngineService.ReplacePlaceholder(textLayer, "{{headline}}", Project.Name + " headline");
        UpdateTextLayerAutoHeight(textLayer);
        RefreshCollections();
        StatusMessage = $"Applied text style {preset.Name} with placeholder-safe replacement.";
    }

    private void CreateCaptionDocument()
    {
        // Builds one manual segment from 0 to 2.5 s holding CaptionTranscriptText.
        var caption = _captionWorkflowService.CreateManualDocument(
            "Transcript captions",
            [(TimeSpan.Zero, TimeSpan.FromSeconds(2.5), CaptionTranscriptText)]);
        Project.Captions.Add(caption);
        // Reuses the first caption track, and creates and appends one if none exists.
        var track = Project.TimelineTracks.FirstOrDefault(item => item.Kind == TrackKind.Caption);
        if (track is null)
        {
            track = new TimelineTrack { Name = "Captions", Kind = TrackKind.Caption };
            Project.TimelineTracks.Add(track);
        }

        foreach (var segment in caption.Segments)
        {
            track.Clips.Add(new TimelineClip
            {
                Name = segment.Text.Length > 28 ? segment.Text[..28] + "..." : segment.Text,
                CaptionSegmentId = segment.Id,
                Start = segment.Start,
                Duration = segment.End - segment.Start
            });
        }

        RefreshCollections();
        StatusMessage = "Created manual caption document and synchronized it to the caption timeline track.";
    }

    private void SplitCaption()
    {
        // Works on the first caption document and its first segment, splitting at the midpoint.
        // Example: a segment from 0 to 2.5 s splits at 1.25 s.
        var caption = Project.Captions.FirstOrDefault();
        var segment = caption?.Segments.FirstOrDefault();
        if (caption is null || segment is null)
        {
            return;
        }

        var created = _captionWorkflowService.Split(caption, segment.Id, segment.Start + TimeSpan.FromMilliseconds((segment.End - segment.Start).TotalMilliseconds / 2));
        RefreshCollections();
        StatusMessage = $"Split caption segment; new segment starts at {created.Start:mm\\:ss\\.ff}.";
    }

    private void MergeCaption()
    {
        var caption = Project.Captions.FirstOrDefault();
        // Merging needs at least two segments and always joins the first two.
        if (caption is null || caption.Segments.Count < 2)
        {
            StatusMessage = "Split a caption before merging.";
            return;
        }

        _captionWorkflowService.Merge(caption, caption.Segments[0].Id, caption.Segments[1].Id);
        RefreshCollections();
        StatusMessage = "Merged adjacent caption segments and rebuilt word timings.";
    }

    private void DropCharacterAction(object? parameter)
    {
        if (parameter is not CharacterActionDefinition action)
        {
            return;
        }

        _characterLibraryService.EnsureDefaults(Project);
        // Uses the scene's first character layer, and when there is none adds the first character
        // found across all packages.
        var character = ActiveScene.Layers.FirstOrDefault(item => item.Kind == LayerKind.Character);
        if (character is null)
        {
            var definition = Project.CharacterPackages.SelectMany(package => package.Characters).First();
            character = _characterLibraryService.AddCharacterToScene(Project, ActiveScene, definition);
        }

        var track = Project.TimelineTracks.FirstOrDefault(item => item.Kind == TrackKind.Character);
        if (track is null)
        {
            track = new TimelineTrack { Name = "Character actions", Kind = TrackKind.Character };
            Project.TimelineTracks.Add(track);
        }

        // The action is placed at the current playhead time on the first character track, which is
        // created if missing.
        var clip = _characterLibraryService.DropActionOnTimeline(Project, track, character, action, Project.TimelineState.CurrentTime);
        RefreshCollections();
        StatusMessage = $"Dropped character action {clip.Name} on timeline with smooth transition keyframes.";
    }
}
