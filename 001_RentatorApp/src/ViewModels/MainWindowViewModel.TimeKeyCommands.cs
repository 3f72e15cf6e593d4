/*
 * Handles timeline clip mouse edits, adding and removing timeline rows, and creating, selecting,
 * moving and deleting layer-animation timekeys for the main window. Most edits clone the current
 * state twice, change only the second copy and pass both copies to the command history or to a
 * track snapshot command, so undo restores the untouched copy. Timekey commands resolve their clip
 * from SelectedClip, falling back to the active clip for the selected layer. Drag edits and
 * property edits change the live animation directly; a key drag becomes undoable only when
 * CommitAnimationTimeKeyMove is called with the key's time from before the drag.
 */
using System;
using System.Linq;
using Rentator.App.Infrastructure;
using Rentator.Core.Studio;
using Rentator.Rendering.Preview;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : Rentator.App.Infrastructure.ObservableObject
{
    /// <summary>
    /// Records the clip's bounds before SetTimelineClipBounds changes them, so
    /// CommitTimelineClipBounds can build the undo step from the originals. Any mode other than
    /// TrimStart or TrimEnd moves the clip. For example, TrimStart on a clip at 2s lasting 5s with
    /// a delta of 1s gives start 3s and duration 7s - 3s = 4s, so the end stays at 7s.
    /// </summary>
    public void ApplyTimelineClipMouseEdit(TimelineClip clip, string editMode, double deltaSeconds)
    {
        var originalStart = clip.Start;
        var originalDuration = clip.Duration;
        var originalIn = clip.InPoint;
        var originalOut = clip.OutPoint;
        var delta = TimeSpan.FromSeconds(deltaSeconds);
        // Taken before any change, so a start trim keeps the right edge fixed.
        var originalEnd = clip.Start + clip.Duration;
        var label = "Move clip";
        if (editMode.Equals("TrimStart", StringComparison.OrdinalIgnoreCase)) { var start = clip.Start + delta; SetTimelineClipBounds(clip, start, originalEnd - start, "Trim start"); label = "Trim start"; }
        else if (editMode.Equals("TrimEnd", StringComparison.OrdinalIgnoreCase)) { SetTimelineClipBounds(clip, clip.Start, clip.Duration + delta, "Trim end"); label = "Trim end"; }
        else SetTimelineClipBounds(clip, clip.Start + delta, clip.Duration, "Move clip");
        CommitTimelineClipBounds(clip, label, originalStart, originalDuration, originalIn, originalOut);
    }

    /// <summary>
    /// The new row copies the source row's kind and is inserted above or below it. The before copy
    /// is passed unchanged and serves as the undo state.
    /// </summary>
    private void AddTimelineTrack(object parameter, bool before)
    {
        if (parameter is not TimelineTrack source) return;
        var beforeTracks = CloneTimelineTracks(Project.TimelineTracks);
        var afterTracks = CloneTimelineTracks(Project.TimelineTracks);
        // A source row that is not in the project falls back to the end of the list.
        var sourceIndex = Project.TimelineTracks.IndexOf(source); if (sourceIndex < 0) sourceIndex = afterTracks.Count;
        var insertIndex = before ? sourceIndex : sourceIndex + 1;
        var kind = source.Kind;
        // The clamp covers the fallback case: inserting below a missing source gives Count + 1,
        // which clamps to Count.
        afterTracks.Insert(Math.Clamp(insertIndex, 0, afterTracks.Count), new TimelineTrack { Name = "Timeline row", Kind = kind });
        ApplyTimelineTrackSnapshotCommand(beforeTracks, afterTracks, before ? "Add Track Above" : "Add Track Below", $"Added timeline row {(before ? "above" : "below")}.");
    }

    /// <summary>
    /// Refuses when the parameter is not a row or when only one row exists, and shows the same
    /// status message in both cases.
    /// </summary>
    private void RemoveTimelineTrack(object parameter)
    {
        if (parameter is not TimelineTrack track || Project.TimelineTracks.Count <= 1) { StatusMessage = "At least one timeline row must remain."; return; }
        var beforeTracks = CloneTimelineTracks(Project.TimelineTracks);
        var afterTracks = CloneTimelineTracks(Project.TimelineTracks);
        var index = Project.TimelineTracks.IndexOf(track);
        // The index comes from the live list and is applied to the clone, which assumes cloning
        // keeps the row order.
        if (index < 0 || index >= afterTracks.Count) return;
        var removed = afterTracks[index];
        afterTracks.RemoveAt(index);
        // Clips from the removed row are placed again in start order. The preferred row is the
        // removed index, clamped to the new last index; for example, removing row 2 of 3 gives row
        // 1.
        foreach (var clip in removed.Clips.OrderBy(item => item.Start).ToList()) PlaceClipInFirstAvailableTrack(afterTracks, clip, Math.Clamp(index, 0, Math.Max(0, afterTracks.Count - 1)));
        ApplyTimelineTrackSnapshotCommand(beforeTracks, afterTracks, "Remove Track", removed.Clips.Count == 0 ? "Removed empty timeline row." : "Removed timeline row and preserved its clips in available rows.");
    }

    /// <summary>
    /// Walks backward so RemoveAt never shifts rows that have not been visited yet. Rows holding
    /// clips are always kept. If every row is empty, removal stops once one row is left, so row 0
    /// survives.
    /// </summary>
    private void RemoveExcessTimelineTracks()
    {
        var beforeTracks = CloneTimelineTracks(Project.TimelineTracks);
        var afterTracks = CloneTimelineTracks(Project.TimelineTracks);
        for (var index = afterTracks.Count - 1; index >= 0; index--)
        {
            if (afterTracks.Count == 1) break;
            if (afterTracks[index].Clips.Count == 0) afterTracks.RemoveAt(index);
        }
        // Equal counts mean nothing was removed, so no history entry is recorded.
        if (beforeTracks.Count == afterTracks.Count) { StatusMessage = "No excess empty timeline rows to remove."; return; }
        ApplyTimelineTrackSnapshotCommand(beforeTracks, afterTracks, "Remove Excess Tracks", "Removed empty timeline rows.");
    }

    /// <summary>
    /// True only when the resolved clip has animation, the animation is enabled and the flag for
    /// this property is set.
    /// </summary>
    private bool SelectedLayerAnimationHas(LayerAnimationProperty property)
    {
        var clip = SelectedClip ?? ActiveClipForSelectedLayer();
        var animation = clip?.LayerAnimation;
        return animation is not null && animation.IsEnabled && animation.EnabledProperties.HasFlag(property);
    }

    /// <summary>
    /// Toggles one animated property for the selected layer's clip as a single undoable step. The
    /// clip must belong to the selected layer, Fill needs a shape layer and Blur needs a bitmap
    /// media layer.
    /// </summary>
    private void SetSelectedLayerAnimationProperty(LayerAnimationProperty property, bool isEnabled)
    {
        var layer = SelectedLayer;
        var clip = SelectedClip ?? ActiveClipForSelectedLayer();
        if (layer is null || clip is null || !string.Equals(clip.LayerId, layer.Id, StringComparison.OrdinalIgnoreCase))
        {
            StatusMessage = "Select a visual timeline element before enabling animation."; return;
        }
        if (property == LayerAnimationProperty.Fill && layer.Kind != LayerKind.Shape)
        {
            // Raises the animation property notifications again even though nothing changed.
            StatusMessage = "Fill animation is available for shape layers."; NotifyLayerAnimationProperties(); return;
        }
        if (property == LayerAnimationProperty.Blur && !IsSelectedBitmapMediaLayer)
        {
            StatusMessage = "Blur animation is available for image layers."; NotifyLayerAnimationProperties(); return;
        }
        var before = CloneLayerAnimation(clip.LayerAnimation);
        var after = CloneLayerAnimation(clip.LayerAnimation);
        // Ensures the start and end keys exist before the flags change. Disabling a property
        // therefore also adds these keys to the after copy.
        EnsureLayerAnimationBoundaries(after, layer, clip.Duration, property);
        if (isEnabled)
        {
            after.EnabledProperties |= property;
            after.IsEnabled = true;
            CaptureMissingValuesForProperty(layer, after, property);
            // Picks the key nearest the playhead's clip-local time, then the first key, then an
            // empty id when there are no keys.
            if (string.IsNullOrWhiteSpace(after.SelectedTimeKeyId))
                after.SelectedTimeKeyId = NearestLayerAnimationTimeKey(after, LocalTimeForClip(clip))?.Id ?? after.TimeKeys.FirstOrDefault()?.Id ?? "";
        }
        else
        {
            // Clearing the last flag also turns off the whole animation.
            after.EnabledProperties &= ~property; after.IsEnabled = after.EnabledProperties != LayerAnimationProperty.None;
        }
        // An unchanged result adds nothing to undo history.
        if (LayerAnimationsMatch(before, after)) return;
        // Both closures reapply whole snapshots, so redo and undo replace the clip's animation.
        // The two labels describe the enabled properties before and after.
        _commandHistory.Execute(Project, $"{(isEnabled ? "Enable" : "Disable")} {AnimationPropertyLabel(property)} animation", EditorCommandScope.Document,
            () => ApplyLayerAnimationSnapshot(clip, after), () => ApplyLayerAnimationSnapshot(clip, before),
            AnimationPropertyLabel(before.EnabledProperties), AnimationPropertyLabel(after.EnabledProperties));
        RefreshCollections(); StatusMessage = isEnabled ? $"{AnimationPropertyLabel(property)} animation enabled for {clip.Name}." : $"{AnimationPropertyLabel(property)} animation disabled for {clip.Name}.";
    }

    public void AddAnimationTimeKeyAtPlayhead()
    {
        var clip = SelectedClip ?? ActiveClipForSelectedLayer();
        if (clip is null) { StatusMessage = "Select a timeline element before adding a timekey."; return; }
        AddAnimationTimeKeyAt(clip, LocalTimeForClip(clip));
    }

    public void AddAnimationTimeKeyAtPixel(TimelineClip clip, double localPixel)
    {
        // Converts a clip-local pixel offset to time. For example, 150 px at 50 pixels per second
        // gives 3s. Math.Max keeps the divisor at least 1 when the zoom is zero or negative.
        var requested = TimeSpan.FromSeconds(localPixel / Math.Max(1, TimelinePixelsPerSecond));
        AddAnimationTimeKeyAt(clip, requested);
    }

    /// <summary>
    /// With no properties enabled, the new key animates Transform. A key already at the clamped
    /// time in the original enabled animation is only selected, with no history entry. Otherwise
    /// the boundaries are ensured, and a key is added with values taken from the layer's evaluated
    /// state at that time.
    /// </summary>
    public void AddAnimationTimeKeyAt(TimelineClip clip, TimeSpan requestedTime)
    {
        var layer = LayerForClip(clip);
        if (layer is null) { StatusMessage = "This clip is not linked to a canvas layer."; return; }
        var before = CloneLayerAnimation(clip.LayerAnimation);
        var after = CloneLayerAnimation(clip.LayerAnimation);
        var enabled = after.EnabledProperties == LayerAnimationProperty.None ? LayerAnimationProperty.Transform : after.EnabledProperties;
        var requestedAt = ClampNewAnimationTimeKeyAt(requestedTime, clip.Duration);
        var existingBefore = before.IsEnabled ? LayerAnimationTimeKeyAt(before, requestedAt) : null;
        EnsureLayerAnimationBoundaries(after, layer, clip.Duration, enabled);
        after.EnabledProperties = enabled;
        after.IsEnabled = true;
        if (existingBefore is not null)
        {
            // Looks the key up in the clip's live animation, because existingBefore belongs to a
            // clone.
            SelectAnimationTimeKey(clip, clip.LayerAnimation.TimeKeys.FirstOrDefault(key => key.Id == existingBefore.Id), true);
            StatusMessage = $"A timekey already exists at {requestedAt:mm\\:ss\\.ff}.";
            return;
        }
        var existingAfter = LayerAnimationTimeKeyAt(after, requestedAt);
        // A boundary added by EnsureLayerAnimationBoundaries can fall on the requested time; that
        // key is selected and no new key is added, but the boundary change is still recorded.
        if (existingAfter is not null) after.SelectedTimeKeyId = existingAfter.Id;
        else { var key = new LayerAnimationTimeKey { At = requestedAt, Easing = "Linear", Values = ValuesFromState(LayerAnimationEvaluator.Evaluate(layer, clip, requestedAt), enabled) }; after.TimeKeys.Add(key); after.SelectedTimeKeyId = key.Id; }
        SortLayerAnimationTimeKeys(after);
        _commandHistory.Execute(Project, $"Add timekey to {clip.Name}", EditorCommandScope.Document, () => ApplyLayerAnimationSnapshot(clip, after), () => ApplyLayerAnimationSnapshot(clip, before),
            $"{before.TimeKeys.Count} timekey(s).", $"{after.TimeKeys.Count} timekey(s).");
        // Finds the key by id in the clip's current animation after the snapshot is applied,
        // rather than using the snapshot's object.
        RefreshCollections(); SelectAnimationTimeKey(clip, clip.LayerAnimation.TimeKeys.FirstOrDefault(key => key.Id == after.SelectedTimeKeyId), true); StatusMessage = $"Added animation timekey at {requestedAt:mm\\:ss\\.ff}.";
    }

    private void SelectAnimationTimeKeyFromInspector(object parameter)
    {
        if (parameter is not LayerAnimationTimeKey key) return;
        var clip = SelectedClip ?? ActiveClipForSelectedLayer();
        if (clip is null) return;
        // Matches ids case-insensitively, so the inspector's key object does not have to be the
        // clip's own instance.
        var selected = clip.LayerAnimation.TimeKeys.FirstOrDefault(item => item.Id.Equals(key.Id, StringComparison.OrdinalIgnoreCase));
        SelectAnimationTimeKey(clip, selected, true);
    }

    /// <summary>
    /// Needs at least two keys. With a resolved selection, it checks whether a neighbour exists in
    /// time order. Without one, it compares key times with the playhead's local time; a key exactly
    /// at the playhead counts in neither direction.
    /// </summary>
    private bool CanNavigateAnimationTimeKey(int direction)
    {
        var clip = SelectedClip ?? ActiveClipForSelectedLayer();
        if (clip?.LayerAnimation.TimeKeys.Count is not > 1) return false;
        var keys = clip.LayerAnimation.TimeKeys.OrderBy(key => key.At).ToList();
        var selected = ResolveSelectedAnimationTimeKey();
        var selectedIndex = selected is null ? -1 : keys.FindIndex(key => key.Id.Equals(selected.Id, StringComparison.OrdinalIgnoreCase));
        if (selectedIndex >= 0) return direction >= 0 ? selectedIndex < keys.Count - 1 : selectedIndex > 0;
        var localTime = LocalTimeForClip(clip);
        return direction >= 0 ? keys.Any(key => key.At > localTime) : keys.Any(key => key.At < localTime);
    }

    private void NavigateAnimationTimeKey(int direction)
    {
        var clip = SelectedClip ?? ActiveClipForSelectedLayer();
        if (clip?.LayerAnimation.TimeKeys.Count is not > 1) return;
        var keys = clip.LayerAnimation.TimeKeys.OrderBy(key => key.At).ToList();
        var selected = ResolveSelectedAnimationTimeKey();
        var selectedIndex = selected is null ? -1 : keys.FindIndex(key => key.Id.Equals(selected.Id, StringComparison.OrdinalIgnoreCase));
        LayerAnimationTimeKey? target;
        if (selectedIndex >= 0)
        {
            // Math.Sign turns any positive direction into one step forward and any negative
            // direction into one step back. Zero keeps the same key.
            var index = selectedIndex + Math.Sign(direction);
            target = index >= 0 && index < keys.Count ? keys[index] : null;
        }
        else
        {
            var localTime = LocalTimeForClip(clip);
            // With no selection, going back picks the last key strictly before the playhead and
            // going forward picks the first key strictly after it.
            target = direction < 0 ? keys.LastOrDefault(key => key.At < localTime) : keys.FirstOrDefault(key => key.At > localTime);
        }
        if (target is not null) SelectAnimationTimeKey(clip, target, true);
    }

    private void NavigateAnimationTimeKeyToBoundary(bool first)
    {
        var clip = SelectedClip ?? ActiveClipForSelectedLayer();
        if (clip?.LayerAnimation.TimeKeys.Count is not > 1) return;
        // Picks the earliest or latest key by time, and only when there are at least two keys.
        var target = first ? clip.LayerAnimation.TimeKeys.MinBy(key => key.At) : clip.LayerAnimation.TimeKeys.MaxBy(key => key.At);
        SelectAnimationTimeKey(clip, target, true);
    }

    /// <summary>
    /// A null key does nothing. Otherwise the method selects the clip, records the key id,
    /// refreshes the selection flags and can move the playhead to the key.
    /// </summary>
    public void SelectAnimationTimeKey(TimelineClip clip, LayerAnimationTimeKey? key, bool scrub)
    {
        if (key is null)
        {
            return;
        }
        _timelineEditingService.SelectClip(Project, clip.Id);
        clip.LayerAnimation.SelectedTimeKeyId = key.Id;
        UpdateLayerAnimationTimeKeySelection(clip);
        if (scrub)
        {
            // A key at or past the clip's duration scrubs to 1 ms before the clip end, which keeps
            // the playhead inside the clip. For example, a 4s clip with a key at 4s puts the
            // playhead at Start + 3.999s.
            var offset = key.At >= clip.Duration ? clip.Duration - TimeSpan.FromMilliseconds(1) : key.At;
            // Guards durations under 1 ms, where the subtraction would go negative.
            if (offset < TimeSpan.Zero) offset = TimeSpan.Zero;
            _timelineEditingService.Scrub(Project, clip.Start + offset);
        }
        NotifyLayerAnimationProperties();
        RefreshPlaybackFrame(selectionChanged: true);
        StatusMessage = $"Selected {key.TimeLabel} animation timekey.";
    }

    public void DeleteSelectedAnimationTimeKey()
    {
        var clip = SelectedClip ?? ActiveClipForSelectedLayer();
        var key = SelectedAnimationTimeKey;
        if (clip is null || key is null) return;
        DeleteAnimationTimeKey(clip, key);
    }

    private void DeleteAnimationTimeKeyFromInspector(object parameter)
    {
        if (parameter is not LayerAnimationTimeKey key) return;
        var clip = SelectedClip ?? ActiveClipForSelectedLayer();
        if (clip is null) return;
        var selected = clip.LayerAnimation.TimeKeys.FirstOrDefault(item => item.Id.Equals(key.Id, StringComparison.OrdinalIgnoreCase));
        if (selected is not null) DeleteAnimationTimeKey(clip, selected);
    }

    /// <summary>
    /// Boundary keys are refused. After removal, the selection moves to the remaining key nearest
    /// the deleted key's time.
    /// </summary>
    public void DeleteAnimationTimeKey(TimelineClip clip, LayerAnimationTimeKey key)
    {
        if (key.IsBoundary) { StatusMessage = "Start and end timekeys cannot be deleted."; return; }
        var before = CloneLayerAnimation(clip.LayerAnimation); var after = CloneLayerAnimation(clip.LayerAnimation);
        after.TimeKeys.RemoveAll(item => item.Id == key.Id);
        after.SelectedTimeKeyId = NearestLayerAnimationTimeKey(after, key.At)?.Id ?? after.TimeKeys.FirstOrDefault()?.Id ?? "";
        _commandHistory.Execute(Project, $"Delete timekey from {clip.Name}", EditorCommandScope.Document, () => ApplyLayerAnimationSnapshot(clip, after), () => ApplyLayerAnimationSnapshot(clip, before),
            $"{before.TimeKeys.Count} timekey(s).", $"{after.TimeKeys.Count} timekey(s).");
        RefreshCollections(); StatusMessage = $"Deleted animation timekey at {key.At:mm\\:ss\\.ff}.";
    }

    /// <summary>
    /// Drag-time update with no history entry. It clamps the time, re-sorts the keys and refreshes
    /// the frame; CommitAnimationTimeKeyMove records the undo step later.
    /// </summary>
    public void SetAnimationTimeKeyAt(TimelineClip clip, LayerAnimationTimeKey key, TimeSpan requestedAt)
    {
        if (key.IsBoundary) return;
        key.At = ClampTimeKeyAt(requestedAt, clip.Duration);
        SortLayerAnimationTimeKeys(clip.LayerAnimation); clip.LayerAnimation.SelectedTimeKeyId = key.Id;
        UpdateLayerAnimationTimeKeySelection(clip);
        clip.NotifyLayerAnimationChanged();
        RefreshPlaybackFrame(selectionChanged: false);
    }

    public void CommitAnimationTimeKeyMove(TimelineClip clip, LayerAnimationTimeKey key, TimeSpan originalAt)
    {
        // Moves shorter than 1 ms are ignored.
        if (key.IsBoundary || Math.Abs((key.At - originalAt).TotalMilliseconds) < 1) return;
        // The live animation already holds the dragged time, so after is a plain copy and before
        // is a copy with that key set back to originalAt. Both copies are re-sorted because the
        // drag can change the key order.
        var after = CloneLayerAnimation(clip.LayerAnimation); var before = CloneLayerAnimation(after);
        var beforeKey = before.TimeKeys.FirstOrDefault(item => item.Id == key.Id); if (beforeKey is null) return; beforeKey.At = originalAt;
        SortLayerAnimationTimeKeys(before); SortLayerAnimationTimeKeys(after);
        _commandHistory.Execute(Project, $"Move timekey on {clip.Name}", EditorCommandScope.Document, () => ApplyLayerAnimationSnapshot(clip, after), () => ApplyLayerAnimationSnapshot(clip, before),
            $"{originalAt:mm\\:ss\\.ff}", $"{key.At:mm\\:ss\\.ff}");
        RefreshCollections();
    }

    /// <summary>
    /// Returns false when the clip does not belong to the layer, when animation or the property
    /// flag is off, or when the layer kind does not support the property. Blur here accepts media
    /// layers whose asset is an Image or a Vector. Otherwise it edits the live animation without an
    /// undo entry: it finds the key to edit at the playhead, or creates one from the evaluated
    /// state, then applies update.
    /// </summary>
    private bool TryUpdateAnimationPropertyAtCurrentTime(Layer layer, LayerAnimationProperty property, Action<LayerAnimationTimeKey> update, bool updateStatus = true)
    {
        var clip = SelectedClip ?? ActiveClipForLayer(layer.Id);
        if (clip is null || !string.Equals(clip.LayerId, layer.Id, StringComparison.OrdinalIgnoreCase) || clip.LayerAnimation is not { IsEnabled: true } animation || !animation.EnabledProperties.HasFlag(property)) return false;
        if (property == LayerAnimationProperty.Fill && layer.Kind != LayerKind.Shape) return false;
        if (property == LayerAnimationProperty.Blur && !(layer.Kind == LayerKind.Media && ResolveMediaAsset(layer.AssetId)?.Kind is AssetKind.Image or AssetKind.Vector)) return false;
        var localTime = LocalTimeForClip(clip);
        // Runs on the live animation, so the boundary keys become part of the project directly.
        EnsureLayerAnimationBoundaries(animation, layer, clip.Duration, animation.EnabledProperties);
        // A null result means no key is editable at this time, so a new key is created at the
        // playhead's local time.
        var timeKey = LayerAnimationTimeKeyForEdit(animation, localTime);
        var created = false;
        if (timeKey is null)
        {
            timeKey = new LayerAnimationTimeKey { At = localTime, Easing = "Linear", Values = ValuesFromState(LayerAnimationEvaluator.Evaluate(layer, clip, localTime), animation.EnabledProperties) };
            animation.TimeKeys.Add(timeKey);
            SortLayerAnimationTimeKeys(animation);
            created = true;
        }
        update(timeKey);
        animation.IsEnabled = true; animation.SelectedTimeKeyId = timeKey.Id;
        UpdateLayerAnimationTimeKeySelection(clip);
        // The change bypasses command history, so the project is marked dirty by hand.
        Project.CommandHistory.IsDirty = true;
        clip.NotifyLayerAnimationChanged();
        RefreshPlaybackFrame(selectionChanged: false);
        NotifySelectedVisualProperties();
        NotifySelectedTextFormattingProperties();
        NotifyLayerAnimationProperties();
        if (updateStatus) StatusMessage = created ? $"Created animation timekey at {timeKey.TimeLabel}." : $"Updated animation timekey at {timeKey.TimeLabel}.";
        return true;
    }

    /// <summary>
    /// Applies update to the selected key in place, with no undo entry. Unlike
    /// TryUpdateAnimationPropertyAtCurrentTime, it checks only the property flag, not IsEnabled or
    /// whether the clip belongs to the layer.
    /// </summary>
    private void UpdateSelectedAnimationTimeKey(LayerAnimationProperty property, Action<LayerAnimationTimeKey> update)
    {
        var layer = SelectedLayer; var clip = SelectedClip ?? ActiveClipForSelectedLayer(); var key = SelectedAnimationTimeKey;
        if (layer is null || clip is null || key is null || !clip.LayerAnimation.EnabledProperties.HasFlag(property)) return;
        update(key); Project.CommandHistory.IsDirty = true; clip.NotifyLayerAnimationChanged(); RefreshPlaybackFrame(selectionChanged: false); NotifyLayerAnimationProperties();
    }
}
