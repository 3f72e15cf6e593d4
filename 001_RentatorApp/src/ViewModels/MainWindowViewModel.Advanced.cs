/*
 * Edits the timing of motions and reveal effects on timeline clips, places clips on timeline rows,
 * and supports layer transform and duplicate commands. Each timing edit comes in two parts: a Set
 * method that changes values live without history, and a Commit method that records the move as
 * one undoable step in _commandHistory. Timeline row changes are stored as whole-track snapshots.
 * These snapshots are deep-copied through JSON whenever they are restored, so the lists held by
 * undo and redo stay unchanged. Clip placement removes the clip, clamps its bounds, and reinserts
 * it sorted by start, opening a new row when overlaps are not allowed.
 */
using System.Linq;
using System.Text.Json;
using Rentator.Core.Studio;
using Rentator.Rendering.Preview;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Finds the clip that holds this exact motion instance, searching every track; returns null
    /// when no clip contains it.
    /// </summary>
    public TimelineClip? ClipForMotion(MotionInstance motion)
        => Project.TimelineTracks.SelectMany(track => track.Clips).FirstOrDefault(clip => clip.Motions.Contains(motion));

    /// <summary>
    /// Selecting a motion clears every reveal-effect selection, so only one motion or effect is
    /// marked at a time.
    /// </summary>
    public void SelectMotion(MotionInstance motion)
    {
        var clip = ClipForMotion(motion);
        // A motion that no clip holds leaves the selection untouched.
        if (clip is null)
            return;

        foreach (var item in Project.TimelineTracks.SelectMany(track => track.Clips).SelectMany(item => item.Motions))
            item.IsSelected = item.Id == motion.Id;
        foreach (var effect in Project.TimelineTracks.SelectMany(track => track.Clips).SelectMany(item => item.RevealEffects))
            effect.IsSelected = false;

        _timelineEditingService.SelectClip(Project, clip.Id);
        // The phase and category are remembered so RefreshMotionBrowser can show the browser page
        // that matches the picked motion.
        _activeMotionPhase = motion.Phase;
        _activeMotionCategory = motion.Category;
        RefreshMotionBrowser();
        NotifyEditorStateChanged(true);
        StatusMessage = $"Selected {motion.Phase} motion {motion.Name}.";
    }

    /// <summary>
    /// Live update used while a bound is being dragged: it changes the motion and repaints, but
    /// records no history, so CommitMotionBounds must follow once the drag ends.
    /// </summary>
    public void SetMotionBounds(TimelineClip clip, MotionInstance motion, TimeSpan start, TimeSpan duration, string operation)
    {
        ApplyMotionBounds(clip, motion, start, duration);
        _timelineEditingService.SelectClip(Project, clip.Id);
        RefreshPlaybackFrame(false);
        OnPropertyChanged(nameof(MotionInspectorSummary));
        // The mm\:ss\.ff format writes 1.5 seconds as "00:01.50".
        StatusMessage = $"{operation} {motion.Name}: {motion.Start:mm\\:ss\\.ff}, duration {motion.Duration:mm\\:ss\\.ff}.";
    }

    /// <summary>
    /// Records one undo step from the original bounds passed in to the bounds now held by the
    /// motion, which a preceding SetMotionBounds has already applied.
    /// </summary>
    public void CommitMotionBounds(
        TimelineClip clip,
        MotionInstance motion,
        string operation,
        TimeSpan originalStart,
        TimeSpan originalDuration)
    {
        var finalStart = motion.Start;
        var finalDuration = motion.Duration;
        // When nothing moved, for example a click without a drag, no history entry is added.
        if (originalStart == finalStart && originalDuration == finalDuration)
            return;

        _commandHistory.Execute(
            Project,
            operation + " " + motion.Name,
            EditorCommandScope.ClipProperty,
            () =>
            {
                // The redo and undo actions look the motion up again by id, because a track
                // snapshot restore may have replaced the clip and motion objects that were
                // captured here.
                var (currentClip, currentMotion) = ResolveMotion(clip, motion);
                ApplyMotionBounds(currentClip, currentMotion, finalStart, finalDuration);
                _timelineEditingService.SelectClip(Project, currentClip.Id);
            },
            () =>
            {
                var (currentClip, currentMotion) = ResolveMotion(clip, motion);
                ApplyMotionBounds(currentClip, currentMotion, originalStart, originalDuration);
                _timelineEditingService.SelectClip(Project, currentClip.Id);
            },
            $"{motion.Name}: {originalStart:mm\\:ss\\.ff}, duration {originalDuration:mm\\:ss\\.ff}.",
            $"{motion.Name}: {finalStart:mm\\:ss\\.ff}, duration {finalDuration:mm\\:ss\\.ff}.");
        RefreshCollections();
        StatusMessage = $"{operation} {motion.Name}: {finalStart:mm\\:ss\\.ff}, duration {finalDuration:mm\\:ss\\.ff}.";
    }

    /// <summary>
    /// Finds the motion with the same id in the current project, and the clip that now holds it,
    /// because timeline snapshots replace tracks with new objects.
    /// </summary>
    private (TimelineClip Clip, MotionInstance Motion) ResolveMotion(TimelineClip clip, MotionInstance motion)
    {
        // Falls back to the captured motion and clip when no motion in the project has the same
        // id.
        var current = Project.TimelineTracks.SelectMany(track => track.Clips).SelectMany(item => item.Motions)
            .FirstOrDefault(item => item.Id == motion.Id) ?? motion;
        return (ClipForMotion(current) ?? clip, current);
    }

    /// <summary>
    /// Clamps the duration to between 100 ms and the clip length, then places the motion by phase.
    /// An In motion starts at zero, and an Out motion ends at the clip's end. For example, with a 2
    /// s clip and an Out duration of 0.5 s, Start becomes 1.5 s.
    /// </summary>
    private static void ApplyMotionBounds(TimelineClip clip, MotionInstance motion, TimeSpan start, TimeSpan duration)
    {
        var minimumDuration = TimeSpan.FromMilliseconds(100);
        // A clip shorter than 100 ms still allows a 100 ms motion, so the clamp range is never
        // empty.
        var clipDuration = clip.Duration < minimumDuration ? minimumDuration : clip.Duration;
        var safeDuration = duration < minimumDuration
            ? minimumDuration
            : duration > clipDuration
                ? clipDuration
                : duration;
        if (motion.Phase.Equals("In", StringComparison.OrdinalIgnoreCase))
        {
            motion.Start = TimeSpan.Zero;
            motion.Duration = safeDuration;
            return;
        }

        if (motion.Phase.Equals("Out", StringComparison.OrdinalIgnoreCase))
        {
            // With a 50 ms clip, the duration is raised to 100 ms, so clip.Duration - safeDuration
            // is negative and is held at zero below.
            motion.Start = clip.Duration - safeDuration;
            if (motion.Start < TimeSpan.Zero)
                motion.Start = TimeSpan.Zero;
            motion.Duration = safeDuration;
            return;
        }

        // Motions in any other phase keep the requested start, clamped so that they end inside the
        // clip. For example, with a 4 s clip, a 1 s duration and a requested start of 3.5 s,
        // maxStart is 3 s and Start becomes 3 s.
        var maxStart = clip.Duration - safeDuration;
        if (maxStart < TimeSpan.Zero)
            maxStart = TimeSpan.Zero;
        motion.Start = start < TimeSpan.Zero ? TimeSpan.Zero : start > maxStart ? maxStart : start;
        motion.Duration = safeDuration;
    }

    /// <summary>
    /// Works like ClipForMotion, matching the instance held in a clip's RevealEffects list.
    /// </summary>
    public TimelineClip? ClipForRevealEffect(RevealEffectInstance effect)
        => Project.TimelineTracks.SelectMany(track => track.Clips).FirstOrDefault(clip => clip.RevealEffects.Contains(effect));

    /// <summary>
    /// Mirrors SelectMotion: it marks only this effect and clears all motion selections, but it
    /// leaves the motion browser's phase and category unchanged.
    /// </summary>
    public void SelectRevealEffect(RevealEffectInstance effect)
    {
        var clip = ClipForRevealEffect(effect);
        if (clip is null)
            return;

        foreach (var item in Project.TimelineTracks.SelectMany(track => track.Clips).SelectMany(item => item.RevealEffects))
            item.IsSelected = item.Id == effect.Id;
        foreach (var motion in Project.TimelineTracks.SelectMany(track => track.Clips).SelectMany(item => item.Motions))
            motion.IsSelected = false;

        _timelineEditingService.SelectClip(Project, clip.Id);
        NotifyEditorStateChanged(true);
        StatusMessage = $"Selected reveal effect {effect.Name}.";
    }

    /// <summary>
    /// Live drag update with no history; CommitRevealEffectBounds records the step afterwards.
    /// </summary>
    public void SetRevealEffectBounds(TimelineClip clip, RevealEffectInstance effect, TimeSpan start, TimeSpan duration, string operation)
    {
        ApplyRevealEffectBounds(clip, effect, start, duration);
        _timelineEditingService.SelectClip(Project, clip.Id);
        RefreshPlaybackFrame(false);
        OnPropertyChanged(nameof(MotionInspectorSummary));
        StatusMessage = $"{operation} {effect.Name}: {effect.Start:mm\\:ss\\.ff}, duration {effect.Duration:mm\\:ss\\.ff}.";
    }

    /// <summary>
    /// Unlike the motion commit, the redo and undo actions reuse the clip and effect objects
    /// captured here rather than resolving them by id.
    /// </summary>
    public void CommitRevealEffectBounds(
        TimelineClip clip,
        RevealEffectInstance effect,
        string operation,
        TimeSpan originalStart,
        TimeSpan originalDuration)
    {
        var finalStart = effect.Start;
        var finalDuration = effect.Duration;
        if (originalStart == finalStart && originalDuration == finalDuration)
            return;

        _commandHistory.Execute(
            Project,
            operation + " " + effect.Name,
            EditorCommandScope.ClipProperty,
            () =>
            {
                ApplyRevealEffectBounds(clip, effect, finalStart, finalDuration);
                _timelineEditingService.SelectClip(Project, clip.Id);
            },
            () =>
            {
                ApplyRevealEffectBounds(clip, effect, originalStart, originalDuration);
                _timelineEditingService.SelectClip(Project, clip.Id);
            },
            $"{effect.Name}: {originalStart:mm\\:ss\\.ff}, duration {originalDuration:mm\\:ss\\.ff}.",
            $"{effect.Name}: {finalStart:mm\\:ss\\.ff}, duration {finalDuration:mm\\:ss\\.ff}.");
        RefreshCollections();
        StatusMessage = $"{operation} {effect.Name}: {finalStart:mm\\:ss\\.ff}, duration {finalDuration:mm\\:ss\\.ff}.";
    }

    public void RefreshRevealEffectPreview()
    {
        RefreshPlaybackFrame(false);
        OnPropertyChanged(nameof(MotionInspectorSummary));
    }

    /// <summary>
    /// Clamps the duration the same way as ApplyMotionBounds, between 100 ms and the clip length,
    /// and always sets the effect's start to zero.
    /// </summary>
    private static void ApplyRevealEffectBounds(TimelineClip clip, RevealEffectInstance effect, TimeSpan start, TimeSpan duration)
    {
        var minimumDuration = TimeSpan.FromMilliseconds(100);
        var clipDuration = clip.Duration < minimumDuration ? minimumDuration : clip.Duration;
        var safeDuration = duration < minimumDuration
            ? minimumDuration
            : duration > clipDuration
                ? clipDuration
                : duration;
        effect.Start = TimeSpan.Zero;
        effect.Duration = safeDuration;
    }

    /// <summary>
    /// Live update of the conceal duration during a drag; CommitRevealConcealDuration records the
    /// undo step.
    /// </summary>
    public void SetRevealConcealDuration(TimelineClip clip, RevealEffectInstance effect, TimeSpan duration, string operation)
    {
        ApplyRevealConcealDuration(clip, effect, duration);
        _timelineEditingService.SelectClip(Project, clip.Id);
        RefreshPlaybackFrame(false);
        OnPropertyChanged(nameof(MotionInspectorSummary));
        StatusMessage = $"{operation} {effect.Name}: conceal duration {effect.ConcealDuration:mm\\:ss\\.ff}.";
    }

    public void CommitRevealConcealDuration(
        TimelineClip clip,
        RevealEffectInstance effect,
        string operation,
        TimeSpan originalDuration)
    {
        // The effect already holds the dragged value, so it is taken as the final value and
        // compared with the original to skip steps where nothing changed.
        var finalDuration = effect.ConcealDuration;
        if (originalDuration == finalDuration)
            return;

        _commandHistory.Execute(
            Project,
            operation + " " + effect.Name,
            EditorCommandScope.ClipProperty,
            () =>
            {
                ApplyRevealConcealDuration(clip, effect, finalDuration);
                _timelineEditingService.SelectClip(Project, clip.Id);
            },
            () =>
            {
                ApplyRevealConcealDuration(clip, effect, originalDuration);
                _timelineEditingService.SelectClip(Project, clip.Id);
            },
            $"{effect.Name}: conceal duration {originalDuration:mm\\:ss\\.ff}.",
            $"{effect.Name}: conceal duration {finalDuration:mm\\:ss\\.ff}.");
        RefreshCollections();
        StatusMessage = $"{operation} {effect.Name}: conceal duration {finalDuration:mm\\:ss\\.ff}.";
    }

    private static void ApplyRevealConcealDuration(TimelineClip clip, RevealEffectInstance effect, TimeSpan duration)
    {
        var minimumDuration = TimeSpan.FromMilliseconds(100);
        var clipDuration = clip.Duration < minimumDuration ? minimumDuration : clip.Duration;
        // Uses the same clamp as the reveal duration. For example, with a 3 s clip, a request of 5
        // s gives 3 s and a request of 20 ms gives 100 ms.
        effect.ConcealDuration = duration < minimumDuration
            ? minimumDuration
            : duration > clipDuration
                ? clipDuration
                : duration;
    }

    private void RemoveRevealEffect(object? parameter)
    {
        // Only a RevealEffectInstance parameter that sits in some clip is removed; anything else
        // does nothing.
        if (parameter is not RevealEffectInstance effect) return;
        var clip = ClipForRevealEffect(effect);
        if (clip is null) return;
        var before = CloneRevealEffects(clip);
        // The after list drops every entry whose id matches, and redo and undo swap between the
        // two lists.
        var after = before.Where(item => item.Id != effect.Id).ToList();
        _commandHistory.Execute(
            Project,
            "Remove " + effect.Name,
            EditorCommandScope.ClipProperty,
            () => RestoreRevealEffects(clip, after),
            () => RestoreRevealEffects(clip, before),
            $"{clip.Name}: {before.Count} reveal effect(s).",
            $"{clip.Name}: {after.Count} reveal effect(s).");
        RefreshCollections();
        StatusMessage = $"Removed reveal effect {effect.Name}.";
    }

    /// <summary>
    /// Records a change of the whole timeline as two track lists. The caller builds the after list,
    /// for example with ApplyClipPlacement on a clone, before calling this.
    /// </summary>
    private void ApplyTimelineTrackSnapshotCommand(
        IReadOnlyList<TimelineTrack> beforeTracks,
        IReadOnlyList<TimelineTrack> afterTracks,
        string operation,
        string status)
    {
        _commandHistory.Execute(
            Project,
            operation,
            EditorCommandScope.ClipProperty,
            () => RestoreTimelineTracks(afterTracks),
            () => RestoreTimelineTracks(beforeTracks),
            $"{beforeTracks.Count} timeline row(s).",
            $"{afterTracks.Count} timeline row(s).");
        RefreshCollections();
        StatusMessage = status;
    }

    private void RestoreTimelineTracks(IEnumerable<TimelineTrack> tracks)
    {
        // Selected ids are read before the tracks are cleared, so selection flags survive the
        // object swap. They are matched case-insensitively against the new clips.
        var selectedClipIds = Project.Selection.SelectedClipIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        Project.TimelineTracks.Clear();
        // The snapshot is cloned again here, so later edits to the live tracks cannot change the
        // lists held by the undo and redo closures.
        Project.TimelineTracks.AddRange(CloneTimelineTracks(tracks));
        foreach (var item in Project.TimelineTracks.SelectMany(track => track.Clips))
            item.IsSelected = selectedClipIds.Contains(item.Id);
        NotifyEditorStateChanged(true);
    }

    /// <summary>
    /// Makes a deep copy by a JSON round trip. Only properties the serializer writes survive, and a
    /// null result becomes an empty list.
    /// </summary>
    private static List<TimelineTrack> CloneTimelineTracks(IEnumerable<TimelineTrack> tracks)
        => JsonSerializer.Deserialize<List<TimelineTrack>>(JsonSerializer.Serialize(tracks)) ?? [];

    /// <summary>
    /// Moves a clip back to a stored row and position. The clip index may equal the row's clip
    /// count, which appends the clip at the end.
    /// </summary>
    private static void RestoreClipToTrack(
        List<TimelineTrack> tracks,
        string clipId,
        int trackIndex,
        int clipIndex,
        TimeSpan start,
        TimeSpan duration,
        TimeSpan inPoint,
        TimeSpan outPoint)
    {
        // An unknown clip id leaves the tracks unchanged.
        var clip = RemoveClipFromTracks(tracks, clipId);
        if (clip is null) return;

        ApplyTimelineClipBounds(clip, start, duration, inPoint, outPoint);
        // Removing the clip can leave no rows, so a visual row is added to give Math.Clamp a valid
        // upper bound.
        if (tracks.Count == 0)
            tracks.Add(new TimelineTrack { Name = "Timeline row", Kind = TrackKind.Visual });
        var safeTrackIndex = Math.Clamp(trackIndex, 0, tracks.Count - 1);
        var safeClipIndex = Math.Clamp(clipIndex, 0, tracks[safeTrackIndex].Clips.Count);
        tracks[safeTrackIndex].Clips.Insert(safeClipIndex, clip);
    }

    /// <summary>
    /// Moves a clip to a requested row with new bounds. When allowNewLaneOnIntersection is false,
    /// the clip goes into that row even if it overlaps another clip.
    /// </summary>
    private static void ApplyClipPlacement(
        List<TimelineTrack> tracks,
        string clipId,
        int requestedTrackIndex,
        TimeSpan start,
        TimeSpan duration,
        TimeSpan inPoint,
        TimeSpan outPoint,
        bool allowNewLaneOnIntersection)
    {
        var clip = RemoveClipFromTracks(tracks, clipId);
        if (clip is null) return;

        ApplyTimelineClipBounds(clip, start, duration, inPoint, outPoint);
        if (tracks.Count == 0)
            tracks.Add(new TimelineTrack { Name = "Timeline row", Kind = TrackKind.Visual });

        var safeTrackIndex = Math.Clamp(requestedTrackIndex, 0, tracks.Count - 1);
        var targetStart = clip.Start;
        // TryFindAdjacentClipStart also returns true when the requested start is free, so this
        // branch covers both a clean drop and a snap to the nearest gap.
        if (allowNewLaneOnIntersection && TryFindAdjacentClipStart(tracks[safeTrackIndex], clip, targetStart, out var adjacentStart))
        {
            clip.Start = adjacentStart;
            InsertClipSorted(tracks[safeTrackIndex], clip);
            return;
        }

        // Reached only when no gap fits. The new row is inserted at the target index, which pushes
        // the occupied row down by one, so the clip lands alone in the new row.
        if (allowNewLaneOnIntersection && TrackHasIntersection(tracks[safeTrackIndex], clip))
        {
            tracks.Insert(safeTrackIndex, new TimelineTrack { Name = "Timeline row", Kind = tracks[safeTrackIndex].Kind });
            clip.Start = targetStart;
        }

        InsertClipSorted(tracks[Math.Clamp(safeTrackIndex, 0, tracks.Count - 1)], clip);
    }

    /// <summary>
    /// Tries the preferred row, then rows below it, then rows above it, in order from nearest to
    /// farthest, and puts the clip in the first row that has no overlap.
    /// </summary>
    private static void PlaceClipInFirstAvailableTrack(List<TimelineTrack> tracks, TimelineClip clip, int preferredIndex)
    {
        if (tracks.Count == 0)
            tracks.Add(new TimelineTrack { Name = "Timeline row", Kind = TrackKind.Visual });

        var safePreferredIndex = Math.Clamp(preferredIndex, 0, tracks.Count - 1);
        for (var index = safePreferredIndex; index < tracks.Count; index++)
        {
            if (TrackHasIntersection(tracks[index], clip))
                continue;
            InsertClipSorted(tracks[index], clip);
            return;
        }

        for (var index = safePreferredIndex - 1; index >= 0; index--)
        {
            if (TrackHasIntersection(tracks[index], clip))
                continue;
            InsertClipSorted(tracks[index], clip);
            return;
        }

        // When every row overlaps, a new row is opened at the preferred index. It is an audio row
        // if the clip has waveform peaks, and a visual row otherwise.
        tracks.Insert(safePreferredIndex, new TimelineTrack { Name = "Timeline row", Kind = clip.WaveformPeaks.Count > 0 ? TrackKind.Audio : TrackKind.Visual });
        InsertClipSorted(tracks[safePreferredIndex], clip);
    }

    /// <summary>
    /// Takes out only the first clip whose id matches, ignoring case, and returns it so the caller
    /// can place it again.
    /// </summary>
    private static TimelineClip? RemoveClipFromTracks(IEnumerable<TimelineTrack> tracks, string clipId)
    {
        foreach (var track in tracks)
        {
            var clip = track.Clips.FirstOrDefault(item => item.Id.Equals(clipId, StringComparison.OrdinalIgnoreCase));
            if (clip is null) continue;
            track.Clips.Remove(clip);
            return clip;
        }

        return null;
    }

    /// <summary>
    /// Looks for a start near the requested one where the clip fits without overlap. Candidates are
    /// the points just before each other clip (its start minus this clip's duration) and just after
    /// it (its end), tried from nearest to farthest. For example, with a 2 s clip requested at 3 s
    /// and another clip covering 2–5 s, the candidates are 0 s (3 s away) and 5 s (2 s away), so 5
    /// s is tried first.
    /// </summary>
    private static bool TryFindAdjacentClipStart(TimelineTrack track, TimelineClip clip, TimeSpan requestedStart, out TimeSpan adjustedStart)
    {
        adjustedStart = requestedStart < TimeSpan.Zero ? TimeSpan.Zero : requestedStart;
        var requested = adjustedStart;
        if (!TrackHasIntersection(track, requested, clip.Duration))
            return true;

        var candidates = track.Clips
            .Where(item => !item.Id.Equals(clip.Id, StringComparison.OrdinalIgnoreCase))
            .SelectMany(item => new[] { item.Start - clip.Duration, item.Start + item.Duration })
            .Where(value => value >= TimeSpan.Zero)
            .Distinct()
            .OrderBy(value => Math.Abs((value - requested).Ticks))
            .ToList();
        foreach (var candidate in candidates)
        {
            if (TrackHasIntersection(track, candidate, clip.Duration))
                continue;
            adjustedStart = candidate;
            return true;
        }

        return false;
    }

    private static bool TrackHasIntersection(TimelineTrack track, TimelineClip clip)
        => TrackHasIntersection(track, clip.Start, clip.Duration);

    /// <summary>
    /// Only clips visible in the editor scope block a placement; hidden clips may overlap freely.
    /// </summary>
    private static bool TrackHasIntersection(TimelineTrack track, TimeSpan start, TimeSpan duration)
        => track.Clips.Any(other => other.IsVisibleInEditorScope && ClipsIntersect(other, start, duration));

    private static bool ClipsIntersect(TimelineClip clip, TimeSpan start, TimeSpan duration)
    {
        var end = start + duration;
        var otherEnd = clip.Start + clip.Duration;
        // The ranges are half-open, so clips that only touch do not intersect. For example, a clip
        // ending at 5 s and one starting at 5 s do not intersect.
        return start < otherEnd && end > clip.Start;
    }

    private static void InsertClipSorted(TimelineTrack track, TimelineClip clip)
    {
        // The clip goes before the first clip with a strictly later start, so a clip with the same
        // start as existing clips is placed after them.
        var index = track.Clips.FindIndex(item => item.Start > clip.Start);
        if (index < 0)
            track.Clips.Add(clip);
        else
            track.Clips.Insert(index, clip);
    }

    /// <summary>
    /// Raises negative starts and in points to zero and sets a floor of 100 ms on the duration. An
    /// out point before the in point is replaced by in point plus duration; for example, in 2 s,
    /// out 1 s and duration 3 s give an out point of 5 s.
    /// </summary>
    private static void ApplyTimelineClipBounds(TimelineClip clip, TimeSpan start, TimeSpan duration, TimeSpan inPoint, TimeSpan outPoint)
    {
        clip.Start = start < TimeSpan.Zero ? TimeSpan.Zero : start;
        clip.Duration = duration <= TimeSpan.FromMilliseconds(100) ? TimeSpan.FromMilliseconds(100) : duration;
        clip.InPoint = inPoint < TimeSpan.Zero ? TimeSpan.Zero : inPoint;
        clip.OutPoint = outPoint < clip.InPoint ? clip.InPoint + clip.Duration : outPoint;
        // Runs after the new duration is set, so it sees the final clip bounds.
        ReanchorClipOutMotions(clip);
    }

    /// <summary>
    /// Copies a snapshot onto a layer. Width and height are at least 1, while opacity and both
    /// anchors are clamped to the range 0 to 1.
    /// </summary>
    private static void ApplyLayerTransformSnapshot(Layer layer, TransformSnapshot snapshot)
    {
        layer.X = snapshot.X;
        layer.Y = snapshot.Y;
        layer.Width = Math.Max(1, snapshot.Width);
        layer.Height = Math.Max(1, snapshot.Height);
        layer.ScaleX = snapshot.ScaleX;
        layer.ScaleY = snapshot.ScaleY;
        layer.Rotation = snapshot.Rotation;
        layer.Opacity = Math.Clamp(snapshot.Opacity, 0, 1);
        layer.FlipX = snapshot.FlipX;
        layer.FlipY = snapshot.FlipY;
        layer.AnchorX = Math.Clamp(snapshot.AnchorX, 0, 1);
        layer.AnchorY = Math.Clamp(snapshot.AnchorY, 0, 1);
        layer.Crop = new CropBounds
        {
            Left = snapshot.Crop.Left,
            Top = snapshot.Crop.Top,
            Right = snapshot.Crop.Right,
            Bottom = snapshot.Crop.Bottom
        };
    }

    /// <summary>
    /// Compares every numeric field within NearlyEqual's tolerance, while the flip flags must match
    /// exactly.
    /// </summary>
    private static bool TransformSnapshotsMatch(TransformSnapshot first, TransformSnapshot second)
        => NearlyEqual(first.X, second.X)
        && NearlyEqual(first.Y, second.Y)
        && NearlyEqual(first.Width, second.Width)
        && NearlyEqual(first.Height, second.Height)
        && NearlyEqual(first.ScaleX, second.ScaleX)
        && NearlyEqual(first.ScaleY, second.ScaleY)
        && NearlyEqual(first.Rotation, second.Rotation)
        && NearlyEqual(first.Opacity, second.Opacity)
        && first.FlipX == second.FlipX
        && first.FlipY == second.FlipY
        && NearlyEqual(first.AnchorX, second.AnchorX)
        && NearlyEqual(first.AnchorY, second.AnchorY)
        && NearlyEqual(first.Crop.Left, second.Crop.Left)
        && NearlyEqual(first.Crop.Top, second.Crop.Top)
        && NearlyEqual(first.Crop.Right, second.Crop.Right)
        && NearlyEqual(first.Crop.Bottom, second.Crop.Bottom);

    /// <summary>
    /// The tolerance is an absolute 0.001, so 1.0004 and 1.0 count as equal, but 1.002 and 1.0 do
    /// not.
    /// </summary>
    private static bool NearlyEqual(double first, double second)
        => Math.Abs(first - second) < 0.001;

    /// <summary>
    /// The 0.### format shows up to three decimals with no trailing zeros, so 12.5 prints as "12.5"
    /// and 3.14159 as "3.142".
    /// </summary>
    private static string FormatTransformSummary(string layerName, TransformSnapshot snapshot)
        => $"{layerName}: X {snapshot.X:0.###}, Y {snapshot.Y:0.###}, " +
           $"W {snapshot.Width:0.###}, H {snapshot.Height:0.###}, R {snapshot.Rotation:0.###}.";

    private void DuplicateLayer(object? parameter)
    {
        if (parameter is not Layer layer) return;
        // The copy is kept in the closures so that undo removes the exact layer that the most
        // recent redo created.
        Layer? copy = null;
        _commandHistory.Execute(
            Project,
            "Duplicate layer " + layer.Name,
            EditorCommandScope.LayerTreeChange,
            () => copy = _layerTreeService.Duplicate(ActiveScene, layer.Id),
            () =>
            {
                // If the duplicate call produced no layer, undo has nothing to remove.
                if (copy is not null)
                    ActiveScene.Layers.Remove(copy);
            },
            $"{ActiveScene.Layers.Count} layers.",
            "Duplicated " + layer.Name + " with transform and animation metadata.");
        RefreshCollections();
        StatusMessage = $"Duplicated layer {layer.Name}.";
    }
}
