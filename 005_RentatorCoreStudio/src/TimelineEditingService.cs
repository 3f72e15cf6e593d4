/*
 * Edits the project timeline. It keeps clip and layer selection in step, moves the playhead within
 * the computed playback length, sets loop and zoom, and trims, splits, duplicates and ripple-moves
 * clips. Scrub and StepFrame both clamp against CalculatePlaybackDuration. Split and Duplicate
 * deep-copy a clip through JSON, give it a new id and insert it right after the source, so list
 * order follows creation.
 */
using System.Text.Json;

namespace Rentator.Core.Studio;

public sealed class TimelineEditingService
{
    public void SelectClip(StudioProject project, string clipId)
    {
        // Flags are cleared before the lookup, so an unknown id leaves every clip deselected
        // before First throws.
        foreach (var clip in project.TimelineTracks.SelectMany(track => track.Clips))
            clip.IsSelected = clip.Id == clipId;
        var selected = project.TimelineTracks.SelectMany(track => track.Clips).First(clip => clip.Id == clipId);
        project.Selection.ActiveClipId = selected.Id;
        project.Selection.SelectedClipIds = [selected.Id];
        // Layer selection follows the clip's layer, and a clip without one clears layer selection
        // everywhere.
        if (!string.IsNullOrWhiteSpace(selected.LayerId))
        {
            project.Selection.ActiveLayerId = selected.LayerId;
            project.Selection.SelectedLayerIds = [selected.LayerId!];
            foreach (var layer in project.Scenes.SelectMany(scene => scene.Layers))
                layer.IsSelected = layer.Id == selected.LayerId;
        }
        else
        {
            project.Selection.ActiveLayerId = null;
            project.Selection.SelectedLayerIds.Clear();
            foreach (var layer in project.Scenes.SelectMany(scene => scene.Layers))
                layer.IsSelected = false;
        }
    }

    public void Scrub(StudioProject project, TimeSpan time)
    {
        var total = CalculatePlaybackDuration(project);
        project.TimelineState.CurrentTime = Clamp(time, TimeSpan.Zero, total);
    }

    public TimeSpan CalculatePlaybackDuration(StudioProject project)
    {
        // The length is the longest scene, extended by any later clip end or transition end.
        var total = project.Scenes.Count == 0 ? TimeSpan.Zero : project.Scenes.Max(scene => scene.Duration);
        foreach (var clip in project.TimelineTracks.SelectMany(track => track.Clips))
        {
            var end = clip.Start + clip.Duration;
            if (end > total) total = end;
        }

        foreach (var transition in project.TimelineTracks.SelectMany(track => track.Transitions))
        {
            // Without overlap, a transition runs half its duration past the boundary: a 10s
            // boundary with a 2s duration ends at 11s.
            var end = transition.UsesOverlap ? transition.BoundaryTime : transition.BoundaryTime + TimeSpan.FromTicks(transition.Duration.Ticks / 2);
            if (end > total) total = end;
        }

        return total;
    }

    public void TogglePlayback(StudioProject project)
    {
        project.TimelineState.IsPlaying = !project.TimelineState.IsPlaying;
    }

    public void StepFrame(StudioProject project, int direction)
    {
        // Frames per second is at least 1. A direction of -1 at 25 fps moves back 40ms, and Scrub
        // keeps the result in range.
        var fps = Math.Max(1, project.TimelineState.FramesPerSecond);
        Scrub(project, project.TimelineState.CurrentTime + TimeSpan.FromSeconds(direction / (double)fps));
    }

    public void SetLoop(StudioProject project, TimeSpan start, TimeSpan end)
    {
        project.TimelineState.LoopStart = start;
        // An end not after the start gives a one-second loop.
        project.TimelineState.LoopEnd = end > start ? end : start + TimeSpan.FromSeconds(1);
        project.TimelineState.LoopEnabled = true;
    }

    /// <summary>
    /// Rounded to three decimals, then held between 0.1 and 16.
    /// </summary>
    public void SetZoom(StudioProject project, double zoom) => project.TimelineState.Zoom = Math.Clamp(Math.Round(zoom, 3), 0.1, 16);

    public TimelineClip Trim(TimelineClip clip, TimeSpan newStart, TimeSpan newDuration)
    {
        // InPoint moves by the same amount as the start, so moving from 2s to 3s skips 1s more of
        // the source. A duration of zero or less becomes 1ms.
        clip.InPoint += newStart - clip.Start;
        clip.Start = newStart;
        clip.Duration = newDuration <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : newDuration;
        clip.OutPoint = clip.InPoint + clip.Duration;
        return clip;
    }

    public TimelineClip Split(TimelineTrack track, TimelineClip clip, TimeSpan at)
    {
        if (at <= clip.Start || at >= clip.Start + clip.Duration)
            throw new InvalidOperationException("Split point must be inside the clip.");
        // Example: a clip at 4s, 6s long with InPoint 0, split at 7s gives a first part of 3s with
        // OutPoint 3s, and a second part from 7s with InPoint 3s and OutPoint 6s.
        var firstDuration = at - clip.Start;
        var secondDuration = clip.Duration - firstDuration;
        clip.Duration = firstDuration;
        clip.OutPoint = clip.InPoint + firstDuration;
        // The clone is taken after the first part is shortened, and its timing fields are then
        // overwritten.
        var second = Clone(clip);
        second.Id = Guid.NewGuid().ToString("N");
        second.Name = clip.Name + " split";
        second.Start = at;
        second.Duration = secondDuration;
        second.InPoint = clip.OutPoint;
        second.OutPoint = second.InPoint + secondDuration;
        track.Clips.Insert(track.Clips.IndexOf(clip) + 1, second);
        return second;
    }

    public TimelineClip Duplicate(TimelineTrack track, TimelineClip clip)
    {
        var duplicate = Clone(clip);
        duplicate.Id = Guid.NewGuid().ToString("N");
        duplicate.Name = clip.Name + " copy";
        // The copy starts where the original ends, and clips after it are not moved.
        duplicate.Start = clip.Start + clip.Duration;
        track.Clips.Insert(track.Clips.IndexOf(clip) + 1, duplicate);
        return duplicate;
    }

    public void RippleMove(TimelineTrack track, TimelineClip clip, TimeSpan delta)
    {
        // Clips move in list order from the given clip onward, not by time, and starts below zero
        // are clamped to zero. A clip not in the track gives index -1, so every clip moves.
        var startIndex = track.Clips.IndexOf(clip);
        foreach (var item in track.Clips.Skip(startIndex))
        {
            item.Start += delta;
            if (item.Start < TimeSpan.Zero) item.Start = TimeSpan.Zero;
        }
    }

    private static TimelineClip Clone(TimelineClip source)
    {
        var json = JsonSerializer.Serialize(source);
        return JsonSerializer.Deserialize<TimelineClip>(json)!;
    }

    /// <summary>
    /// Expects min not to be above max.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max) => value < min ? min : value > max ? max : value;
}
