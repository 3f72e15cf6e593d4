/*
 * Manages the timeline's drag-preview state, commits clip move and trim edits, and adds, changes,
 * resizes or removes transitions between adjacent clips. Each recorded edit clones the tracks into
 * a before snapshot and an after snapshot and changes one or both copies. It then passes both to
 * _commandHistory.Execute: the first callback restores the after snapshot and the second restores
 * the before snapshot, and RefreshCollections follows. Overlap transitions move the incoming
 * clip's start earlier by the transition duration, and every path shifts that clip by the change
 * in applied overlap, not by the full amount. The picker's state lives in
 * _activeTimelineTransitionAffordance and _timelineTransitionUsesOverlap, which Apply and the
 * overlap toggle read after OpenTimelineTransitionPicker sets them.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Net.Http;
using System.Text.Json;
using ModelContextProtocol.Client;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using SkiaSharp.Skottie;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core;
using Rentator.Core.Studio;
using Rentator.Rendering;
using Rentator.Rendering.Preview;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Maps a vertical pixel offset to a lane by dividing by TimelineLaneStride and flooring, then
    /// clamps to the existing rows. With a stride of 40 and y = 95, floor(2.375) gives lane 2; with
    /// only two tracks it clamps to 1. Negative y is treated as 0.
    /// </summary>
    public int TimelineTrackIndexFromY(double y)
    {
        // With no tracks there is no lane to clamp to, so 0 is returned before any division.
        if (Project.TimelineTracks.Count == 0)
        {
            return 0;
        }

        var rawIndex = (int)Math.Floor(Math.Max(0, y) / TimelineLaneStride);
        return Math.Clamp(rawIndex, 0, Project.TimelineTracks.Count - 1);
    }

    /// <summary>
    /// Records the clip and the clamped target lane for the floating drag preview. The clip's
    /// source lane gets DragZIndex 1000 and every other lane 0, so the dragged clip draws above the
    /// other rows. A negative original index or an empty timeline cancels the preview instead,
    /// resetting only this clip's flag.
    /// </summary>
    public void PreviewTimelineClipLane(TimelineClip clip, int originalTrackIndex, int targetTrackIndex)
    {
        if (originalTrackIndex < 0 || Project.TimelineTracks.Count == 0)
        {
            clip.DragLaneOffset = 0;
            clip.IsDragPreviewSource = false;
            _timelineDragPreviewClip = null;
            ClearTimelineTrackDragZIndex();
            NotifyTimelineDragPreviewChanged();
            return;
        }

        var clampedTargetTrackIndex = Math.Clamp(targetTrackIndex, 0, Project.TimelineTracks.Count - 1);
        for (var index = 0; index < Project.TimelineTracks.Count; index++)
        {
            Project.TimelineTracks[index].DragZIndex = index == originalTrackIndex ? 1000 : 0;
        }

        // The offset stays zero because the lane change is shown through the separate preview
        // properties raised below, not by offsetting the clip itself.
        clip.DragLaneOffset = 0;
        clip.IsDragPreviewSource = true;
        _timelineDragPreviewClip = clip;
        _timelineDragPreviewTrackIndex = clampedTargetTrackIndex;
        NotifyTimelineDragPreviewChanged();
    }

    /// <summary>
    /// Resets IsDragPreviewSource on every clip in every track, not only the one passed in, so a
    /// flag left behind by an earlier drag is also cleared.
    /// </summary>
    public void ClearTimelineClipLanePreview(TimelineClip clip)
    {
        clip.DragLaneOffset = 0;

        foreach (var item in Project.TimelineTracks.SelectMany(track => track.Clips))
        {
            item.IsDragPreviewSource = false;
        }

        _timelineDragPreviewClip = null;
        ClearTimelineTrackDragZIndex();
        NotifyTimelineDragPreviewChanged();
    }

    /// <summary>
    /// Must follow any change to the preview fields or to the source clip so that bindings re-read
    /// every derived preview property.
    /// </summary>
    private void NotifyTimelineDragPreviewChanged()
    {
        OnPropertyChanged(nameof(IsTimelineDragPreviewVisible));
        OnPropertyChanged(nameof(TimelineDragPreviewLeft));
        OnPropertyChanged(nameof(TimelineDragPreviewTop));
        OnPropertyChanged(nameof(TimelineDragPreviewWidth));
        OnPropertyChanged(nameof(TimelineDragPreviewHeight));
        OnPropertyChanged(nameof(TimelineDragPreviewName));
        OnPropertyChanged(nameof(TimelineDragPreviewIcon));
    }

    private void ClearTimelineTrackDragZIndex()
    {
        foreach (var track in Project.TimelineTracks)
        {
            track.DragZIndex = 0;
        }
    }
    /// <summary>
    /// Runs after the clip has already been changed live: clip.Start, Duration, InPoint and
    /// OutPoint hold the new values, and the original* arguments hold the values from before the
    /// gesture. Only an operation whose name contains "Move", ignoring case, may change the row.
    /// Otherwise the clip stays on its own track.
    /// </summary>
    public void CommitTimelineClipBounds(TimelineClip clip, string operation, TimeSpan originalStart, TimeSpan originalDuration, TimeSpan originalInPoint, TimeSpan originalOutPoint, int? targetTrackIndex = null)
    {
        var originalTrack = TrackForClip(clip);
        if (originalTrack is null)
        {
            return;
        }

        var originalTrackIndex = Project.TimelineTracks.IndexOf(originalTrack);
        var originalClipIndex = originalTrack.Clips.IndexOf(clip);
        var newStart = clip.Start;
        var newDuration = clip.Duration;
        var newInPoint = clip.InPoint;
        var newOutPoint = clip.OutPoint;
        var isMoveOperation = operation.Contains("Move", StringComparison.OrdinalIgnoreCase);
        // The target row is clamped to the existing rows. The Max(0, …) keeps the upper bound
        // valid even when the count is zero.
        var finalTrackIndex = isMoveOperation && targetTrackIndex.HasValue
            ? Math.Clamp(targetTrackIndex.Value, 0, Math.Max(0, Project.TimelineTracks.Count - 1))
            : originalTrackIndex;
        // An edit that changed nothing returns before any cloning, so a click with no movement
        // adds no history entry.
        if (originalStart == newStart && originalDuration == newDuration && originalInPoint == newInPoint && originalOutPoint == newOutPoint && finalTrackIndex == originalTrackIndex)
        {
            return;
        }

        // The before snapshot is a clone of the live, already edited tracks with the clip put back
        // at its original row, list position and timing. The after snapshot is a second clone with
        // the new placement applied.
        var beforeTracks = CloneTimelineTracks(Project.TimelineTracks);
        RestoreClipToTrack(beforeTracks, clip.Id, originalTrackIndex, originalClipIndex, originalStart, originalDuration, originalInPoint, originalOutPoint);
        var afterTracks = CloneTimelineTracks(Project.TimelineTracks);
        ApplyClipPlacement(afterTracks, clip.Id, finalTrackIndex, newStart, newDuration, newInPoint, newOutPoint, isMoveOperation);
        // ApplyClipPlacement adds a row when the target is occupied, which shows up as the after
        // snapshot having more tracks than the live project.
        var createdTrack = afterTracks.Count > Project.TimelineTracks.Count;
        // The placed start is read back from the after snapshot by clip Id. If it differs from the
        // requested start and no row was added, the clip was snapped against a neighbour. For
        // example, a request of 4.00s placed at 3.50s produces "snapped to 00:03.50".
        var finalStart = afterTracks.SelectMany(candidate => candidate.Clips).FirstOrDefault(candidate => candidate.Id.Equals(clip.Id, StringComparison.OrdinalIgnoreCase))?.Start ?? newStart;
        var snappedAdjacent = !createdTrack && finalStart != newStart;
        // Both callbacks reselect the clip by Id and rebuild the inspector, so the selection
        // follows the restored timeline in either direction.
        _commandHistory.Execute(Project, $"{operation} {clip.Name}", EditorCommandScope.Timeline,
            () =>
            {
                RestoreTimelineTracks(afterTracks);
                _timelineEditingService.SelectClip(Project, clip.Id);
                _inspectorDrawerService.BuildForSelection(Project);
            },
            () =>
            {
                RestoreTimelineTracks(beforeTracks);
                _timelineEditingService.SelectClip(Project, clip.Id);
                _inspectorDrawerService.BuildForSelection(Project);
            },
            $"{clip.Name}: {originalStart:mm\\:ss\\.ff}, duration {originalDuration:mm\\:ss\\.ff}.",
            createdTrack
                ? $"{clip.Name}: new timeline row, {finalStart:mm\\:ss\\.ff}, duration {newDuration:mm\\:ss\\.ff}."
                : snappedAdjacent
                    ? $"{clip.Name}: row {finalTrackIndex + 1}, snapped to {finalStart:mm\\:ss\\.ff}, duration {newDuration:mm\\:ss\\.ff}."
                    : $"{clip.Name}: row {finalTrackIndex + 1}, {finalStart:mm\\:ss\\.ff}, duration {newDuration:mm\\:ss\\.ff}.");
        RefreshCollections();
        StatusMessage = createdTrack
            ? $"{operation} {clip.Name}: target row was occupied, created a new row above."
            : snappedAdjacent
                ? $"{operation} {clip.Name}: snapped next to adjacent clip on row {finalTrackIndex + 1}."
                : $"{operation} {clip.Name}: row {finalTrackIndex + 1}, {finalStart:mm\\:ss\\.ff}, duration {newDuration:mm\\:ss\\.ff}.";
    }
    /// <summary>
    /// The overlap toggle is seeded from the existing transition at this boundary and defaults to
    /// true when the gap has none yet. The shader library is loaded before the list is refreshed,
    /// so the refresh has entries to filter.
    /// </summary>
    private void OpenTimelineTransitionPicker(object? parameter)
    {
        if (parameter is not TimelineTransitionAffordanceViewModel affordance)
        {
            return;
        }
        _activeTimelineTransitionAffordance = affordance;
        _timelineTransitionUsesOverlap = FindTimelineTransition(affordance)?.UsesOverlap ?? true;
        TimelineTransitionSearchQuery = "";
        IsTimelineTransitionPickerOpen = true;
        EnsureTransitionShaderLibraryLoaded();
        RefreshTransitionShaders();
        OnPropertyChanged(nameof(TimelineTransitionPickerTitle));
        OnPropertyChanged(nameof(TimelineTransitionPickerSummary));
        OnPropertyChanged(nameof(TimelineTransitionUsesOverlap));
        StatusMessage = affordance.IsApplied
            ? $"Change transition between {affordance.FromClipName} and {affordance.ToClipName}."
            : $"Select a transition between {affordance.FromClipName} and {affordance.ToClipName}.";
    }

    /// <summary>
    /// Clearing the active affordance turns Apply and the overlap toggle into no-ops until the
    /// picker is opened again.
    /// </summary>
    private void CloseTimelineTransitionPicker()
    {
        IsTimelineTransitionPickerOpen = false;
        _activeTimelineTransitionAffordance = null;
        OnPropertyChanged(nameof(TimelineTransitionPickerTitle));
        OnPropertyChanged(nameof(TimelineTransitionPickerSummary));
    }

    /// <summary>
    /// Proceeds only when the parameter is a shader, an affordance is active, and both of its clips
    /// still exist in the live project. The before snapshot is an untouched clone, and only the
    /// after copy receives the upsert, including any shift of the incoming clip.
    /// </summary>
    private void ApplyTimelineTransition(object? parameter)
    {
        if (parameter is not TransitionShaderAssetViewModel shader || _activeTimelineTransitionAffordance is not { } affordance || FindTransitionPair(affordance) is not { } pair)
        {
            return;
        }

        var beforeTracks = CloneTimelineTracks(Project.TimelineTracks);
        var afterTracks = CloneTimelineTracks(Project.TimelineTracks);
        UpsertTimelineTransition(afterTracks, affordance, shader, TimelineTransitionUsesOverlap);
        _commandHistory.Execute(Project, affordance.IsApplied ? $"Change transition to {shader.Name}" : $"Add transition {shader.Name}", EditorCommandScope.Timeline,
            () => { RestoreTimelineTracks(afterTracks); },
            () => { RestoreTimelineTracks(beforeTracks); },
            affordance.IsApplied ? $"Previous transition between {pair.FromClip.Name} and {pair.ToClip.Name} captured." : $"{pair.FromClip.Name} and {pair.ToClip.Name} had no timeline transition.",
            $"{shader.Name} applied only across the adjacent clips.");
        CloseTimelineTransitionPicker();
        RefreshCollections();
        StatusMessage = $"Applied transition '{shader.Name}' between {pair.FromClip.Name} and {pair.ToClip.Name}.";
    }

    /// <summary>
    /// Only applied transitions can be deleted. The picker is closed only when it is showing this
    /// same boundary, compared by affordance Id.
    /// </summary>
    private void DeleteTimelineTransition(object? parameter)
    {
        if (parameter is not TimelineTransitionAffordanceViewModel affordance || !affordance.IsApplied)
        {
            return;
        }

        var beforeTracks = CloneTimelineTracks(Project.TimelineTracks);
        var afterTracks = CloneTimelineTracks(Project.TimelineTracks);
        RemoveTimelineTransition(afterTracks, affordance);
        _commandHistory.Execute(Project, "Delete transition", EditorCommandScope.Timeline,
            () => { RestoreTimelineTracks(afterTracks); },
            () => { RestoreTimelineTracks(beforeTracks); },
            $"{affordance.Name} between {affordance.FromClipName} and {affordance.ToClipName}.",
            "Adjacent clips keep their timing with no transition.");
        if (_activeTimelineTransitionAffordance?.Id == affordance.Id)
        {
            CloseTimelineTransitionPicker();
        }

        RefreshCollections();
        StatusMessage = $"Deleted transition between {affordance.FromClipName} and {affordance.ToClipName}.";
    }

    /// <summary>
    /// Called repeatedly during a resize gesture. It changes the live transition without recording
    /// history, and CommitTimelineTransitionDuration records the result at the end. For an overlap
    /// transition the incoming clip moves by the change: going from 0.5s to 0.8s shifts its start
    /// 0.3s earlier.
    /// </summary>
    public void SetTimelineTransitionDuration(TimelineTransitionAffordanceViewModel affordance, TimeSpan requestedDuration)
    {
        if (!affordance.IsApplied || FindTransitionPair(affordance) is not { } pair)
        {
            return;
        }

        var duration = ClampTimelineTransitionDuration(pair.FromClip, pair.ToClip, requestedDuration);
        var transition = FindTimelineTransition(affordance);
        if (transition is null)
        {
            return;
        }

        var previousDuration = transition.Duration;
        transition.Duration = duration;
        if (transition.UsesOverlap && FindTransitionPair(affordance) is { } overlapPair)
        {
            ShiftIncomingClipForOverlap(overlapPair.ToClip, duration - previousDuration);
        }

        // The boundary comes from the outgoing clip's end, which the shift does not move because
        // only the incoming clip is shifted.
        var fromEnd = pair.FromClip.Start + pair.FromClip.Duration;
        transition.BoundaryTime = fromEnd;
        affordance.UpdateGeometry(fromEnd, duration, TimelinePixelsPerSecond, TimelineLaneStride);
        // The playback frame is refreshed so the preview reflects the new duration while the drag
        // is still under way.
        RefreshPlaybackFrame(false);
        OnPropertyChanged(nameof(TimelineTransitionPickerSummary));
        StatusMessage = $"Transition duration {duration.TotalSeconds:0.##}s.";
    }
    /// <summary>
    /// By now the live transition already holds the final duration. Changes under 1 ms are ignored,
    /// so a resize that ends where it started adds no history entry.
    /// </summary>
    public void CommitTimelineTransitionDuration(TimelineTransitionAffordanceViewModel affordance, TimeSpan originalDuration)
    {
        if (!affordance.IsApplied || FindTimelineTransition(affordance) is not { } transition)
        {
            return;
        }
        var finalDuration = transition.Duration;
        if (Math.Abs((finalDuration - originalDuration).TotalMilliseconds) < 1)
        {
            return;
        }
        var beforeTracks = CloneTimelineTracks(Project.TimelineTracks);
        var afterTracks = CloneTimelineTracks(Project.TimelineTracks);
        // Both snapshots are cloned from the already resized state. Setting the original duration
        // on the before copy also shifts an overlap transition's incoming clip back by the
        // difference. Re-setting the final duration on the after copy is a zero change and shifts
        // nothing.
        ApplyTimelineTransitionDuration(beforeTracks, transition.Id, originalDuration);
        ApplyTimelineTransitionDuration(afterTracks, transition.Id, finalDuration);
        _commandHistory.Execute(Project, "Resize transition", EditorCommandScope.Timeline,
            () => { RestoreTimelineTracks(afterTracks); },
            () => { RestoreTimelineTracks(beforeTracks); },
            $"{affordance.Name}: {originalDuration.TotalSeconds:0.##}s.",
            $"{affordance.Name}: {finalDuration.TotalSeconds:0.##}s.");
        RefreshCollections();
    }

    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`, so a transition matches by its own Id when the
    /// affordance carries one, or else by the same from and to clip Ids. The first match in track
    /// order wins.
    /// </summary>
    private TimelineTransition? FindTimelineTransition(TimelineTransitionAffordanceViewModel affordance)
    {
        var track = Project.TimelineTracks.FirstOrDefault(track => track.Id.Equals(affordance.TrackId, StringComparison.OrdinalIgnoreCase));
        if (track is null)
        {
            return null;
        }

        return track.Transitions.FirstOrDefault(transition => !string.IsNullOrWhiteSpace(affordance.TransitionId) && transition.Id.Equals(affordance.TransitionId, StringComparison.OrdinalIgnoreCase)
            || transition.FromClipId.Equals(affordance.FromClipId, StringComparison.OrdinalIgnoreCase) && transition.ToClipId.Equals(affordance.ToClipId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolves the affordance against the live project and returns null if the track or either
    /// clip is gone. This method does not check that the clips are adjacent.
    /// </summary>
    private (TimelineTrack Track, TimelineClip FromClip, TimelineClip ToClip)? FindTransitionPair(TimelineTransitionAffordanceViewModel affordance)
    {
        var track = Project.TimelineTracks.FirstOrDefault(item => item.Id.Equals(affordance.TrackId, StringComparison.OrdinalIgnoreCase));
        var fromClip = track?.Clips.FirstOrDefault(item => item.Id.Equals(affordance.FromClipId, StringComparison.OrdinalIgnoreCase));
        var toClip = track?.Clips.FirstOrDefault(item => item.Id.Equals(affordance.ToClipId, StringComparison.OrdinalIgnoreCase));
        return track is not null && fromClip is not null && toClip is not null ? (track, fromClip, toClip) : null;
    }

    /// <summary>
    /// Works on whichever track list it is given, which is the after snapshot in
    /// ApplyTimelineTransition. An existing transition is reused when it joins the same two clips,
    /// matched by clip Ids only.
    /// </summary>
    private static void UpsertTimelineTransition(List<TimelineTrack> tracks, TimelineTransitionAffordanceViewModel affordance, TransitionShaderAssetViewModel shader, bool usesOverlap)
    {
        var track = tracks.FirstOrDefault(item => item.Id.Equals(affordance.TrackId, StringComparison.OrdinalIgnoreCase));
        var fromClip = track?.Clips.FirstOrDefault(item => item.Id.Equals(affordance.FromClipId, StringComparison.OrdinalIgnoreCase));
        var toClip = track?.Clips.FirstOrDefault(item => item.Id.Equals(affordance.ToClipId, StringComparison.OrdinalIgnoreCase));
        if (track is null || fromClip is null || toClip is null)
        {
            return;
        }

        var boundaryTime = fromClip.Start + fromClip.Duration;
        var transition = track.Transitions.FirstOrDefault(item => item.FromClipId.Equals(fromClip.Id, StringComparison.OrdinalIgnoreCase)
            && item.ToClipId.Equals(toClip.Id, StringComparison.OrdinalIgnoreCase));
        transition ??= new TimelineTransition { FromClipId = fromClip.Id, ToClipId = toClip.Id };
        // The previous overlap is captured before any field is overwritten, so the shift below is
        // only the difference. Replacing a 0.5s overlap with a 0.8s overlap shifts the incoming
        // clip 0.3s earlier. Switching the same 0.5s transition to no overlap moves the clip 0.5s
        // later.
        var previousOverlapDuration = transition.UsesOverlap ? transition.Duration : TimeSpan.Zero;
        if (!track.Transitions.Contains(transition))
        {
            track.Transitions.Add(transition);
        }

        transition.PresetId = shader.Id;
        transition.Name = shader.Name;
        transition.Category = shader.CategoryDisplayName;
        transition.Direction = shader.Direction;
        transition.ShaderPath = shader.ShaderPath;
        transition.PreviewPath = shader.PreviewPath ?? "";
        transition.PreviewVideoPath = shader.PreviewVideoPath ?? "";
        transition.BoundaryTime = boundaryTime;
        // Replacing an applied transition keeps the duration the affordance already shows, while a
        // new one starts from the shader's default. Either value is clamped to the clips.
        transition.Duration = ClampTimelineTransitionDuration(fromClip, toClip, affordance.IsApplied ? affordance.Duration : shader.DefaultDuration);
        transition.UsesOverlap = usesOverlap;
        var currentOverlapDuration = usesOverlap ? transition.Duration : TimeSpan.Zero;
        ShiftIncomingClipForOverlap(toClip, currentOverlapDuration - previousOverlapDuration);
        // Provenance fields from the shader are copied into the transition's metadata under fixed
        // keys.
        transition.Metadata["builtinAssetPack"] = "transitions-glsl";
        transition.Metadata["sourceResourceId"] = shader.SourceResourceId;
        transition.Metadata["owner"] = shader.Owner;
        transition.Metadata["author"] = shader.Author;
        transition.Metadata["license"] = shader.License;
        transition.Metadata["sourceNote"] = shader.SourceNote;
    }

    /// <summary>
    /// Matches a transition the same way FindTimelineTransition does. Before removal, an overlap
    /// transition's incoming clip is moved later by the full duration, which puts the clip back
    /// where it sat without the overlap.
    /// </summary>
    private static void RemoveTimelineTransition(List<TimelineTrack> tracks, TimelineTransitionAffordanceViewModel affordance)
    {
        var track = tracks.FirstOrDefault(item => item.Id.Equals(affordance.TrackId, StringComparison.OrdinalIgnoreCase));
        if (track is null)
        {
            return;
        }

        var transition = track.Transitions.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(affordance.TransitionId) && candidate.Id.Equals(affordance.TransitionId, StringComparison.OrdinalIgnoreCase)
            || candidate.FromClipId.Equals(affordance.FromClipId, StringComparison.OrdinalIgnoreCase) && candidate.ToClipId.Equals(affordance.ToClipId, StringComparison.OrdinalIgnoreCase));
        if (transition is null)
        {
            return;
        }

        if (transition.UsesOverlap)
        {
            var incomingClip = track.Clips.FirstOrDefault(clip => clip.Id.Equals(transition.ToClipId, StringComparison.OrdinalIgnoreCase));
            if (incomingClip is not null)
            {
                ShiftIncomingClipForOverlap(incomingClip, -transition.Duration);
            }
        }

        track.Transitions.Remove(transition);
    }

    /// <summary>
    /// Acts only on the active, applied boundary and does nothing when the overlap setting is
    /// unchanged. The transition and incoming clip are found in the after snapshot by the live
    /// transition's Id and its ToClipId. Enabling moves the incoming clip earlier by the duration,
    /// and disabling moves it later by the same amount. No other clip moves.
    /// </summary>
    private void ApplyTimelineTransitionOverlap(bool usesOverlap)
    {
        if (_activeTimelineTransitionAffordance is not { IsApplied: true } affordance || FindTimelineTransition(affordance) is not { } current)
        {
            return;
        }

        if (current.UsesOverlap == usesOverlap)
        {
            return;
        }

        var beforeTracks = CloneTimelineTracks(Project.TimelineTracks);
        var afterTracks = CloneTimelineTracks(Project.TimelineTracks);
        var track = afterTracks.FirstOrDefault(item => item.Id.Equals(affordance.TrackId, StringComparison.OrdinalIgnoreCase));
        var transition = track?.Transitions.FirstOrDefault(item => item.Id.Equals(current.Id, StringComparison.OrdinalIgnoreCase));
        var incomingClip = track?.Clips.FirstOrDefault(item => item.Id.Equals(current.ToClipId, StringComparison.OrdinalIgnoreCase));
        if (track is null || transition is null || incomingClip is null)
        {
            return;
        }

        transition.UsesOverlap = usesOverlap;
        ShiftIncomingClipForOverlap(incomingClip, usesOverlap ? transition.Duration : -transition.Duration);
        _commandHistory.Execute(Project, usesOverlap ? "Enable transition overlap" : "Disable transition overlap", EditorCommandScope.Timeline,
            () => { RestoreTimelineTracks(afterTracks); },
            () => { RestoreTimelineTracks(beforeTracks); },
            current.UsesOverlap ? "Transition used moving source overlap." : "Transition held the adjacent boundary frames.",
            usesOverlap
                ? $"Added a {transition.Duration.TotalSeconds:0.##}s incoming overlap under the prior clip; later clips keep their timing."
                : "Removed the incoming overlap while preserving later clip timing.");
        RefreshCollections();
    }

    /// <summary>
    /// A positive delta moves the clip earlier, because it is subtracted from Start, and a negative
    /// delta moves it later. A zero delta returns without touching the clip.
    /// </summary>
    private static void ShiftIncomingClipForOverlap(TimelineClip incomingClip, TimeSpan overlapDelta)
    {
        if (overlapDelta == TimeSpan.Zero)
        {
            return;
        }

        incomingClip.Start -= overlapDelta;
    }

    /// <summary>
    /// Updates the first transition with this Id, in any track, and then stops. An overlap
    /// transition's incoming clip is shifted by the new duration minus the old one.
    /// </summary>
    private static void ApplyTimelineTransitionDuration(List<TimelineTrack> tracks, string transitionId, TimeSpan duration)
    {
        foreach (var track in tracks)
        {
            var transition = track.Transitions.FirstOrDefault(item => item.Id.Equals(transitionId, StringComparison.OrdinalIgnoreCase));
            if (transition is null)
            {
                continue;
            }

            var previousDuration = transition.Duration;
            transition.Duration = duration;
            if (transition.UsesOverlap)
            {
                var incomingClip = track.Clips.FirstOrDefault(clip => clip.Id.Equals(transition.ToClipId, StringComparison.OrdinalIgnoreCase));
                if (incomingClip is not null)
                {
                    ShiftIncomingClipForOverlap(incomingClip, duration - previousDuration);
                }
            }
            return;
        }
    }

    private static TimeSpan ClampTimelineTransitionDuration(TimelineClip fromClip, TimelineClip toClip, TimeSpan requested)
    {
        // The cap is the shorter clip's length, so with clips of 3s and 5s the transition
        // can reach 3s; a clip shorter than the minimum still gets the minimum.
        var maxAllowed = TimeSpan.FromTicks(Math.Min(fromClip.Duration.Ticks, toClip.Duration.Ticks));
        if (maxAllowed < MinimumTimelineTransitionDuration)
        {
            maxAllowed = MinimumTimelineTransitionDuration;
        }

        // Because maxAllowed was raised to at least the minimum above, the result always lies
        // between the minimum and maxAllowed. A request below the minimum returns the minimum
        // directly.
        if (requested < MinimumTimelineTransitionDuration)
        {
            return MinimumTimelineTransitionDuration;
        }

        return requested > maxAllowed ? maxAllowed : requested;
    }
}
