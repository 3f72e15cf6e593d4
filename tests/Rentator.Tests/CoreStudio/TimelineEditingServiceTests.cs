/*
 * Tests timeline editing: clip selection and its effect on layer selection, scrubbing and frame
 * stepping bounded by the content length, playback, loop and zoom settings, and trim, split,
 * duplicate and ripple move on a track. The selection and scrubbing tests use the starter project,
 * whose clips link to scene layers, while the clip test builds its own track so every start and
 * duration is known.
 */
using Rentator.Core.Studio;

namespace Rentator.Tests.CoreStudio;

public class TimelineEditingServiceTests
{
    private readonly TimelineEditingService _timeline = new();

    [Fact]
    public void SelectingAClipSelectsItsLayerAndAClipWithoutLayerClearsLayerSelection()
    {
        var project = ProjectFactory.CreateStarterProject();
        var mediaLayer = project.Scenes[0].Layers[1];
        var mediaClip = project.TimelineTracks[1].Clips[0];

        _timeline.SelectClip(project, mediaClip.Id);

        // Selecting the media clip also selects its linked layer, and only that layer.
        Assert.Equal((mediaClip.Id, mediaLayer.Id), (project.Selection.ActiveClipId, project.Selection.ActiveLayerId));
        Assert.Equal([false, true, false], project.Scenes[0].Layers.Select(layer => layer.IsSelected));

        // The clip on the fourth track has no layer, so selecting it clears the layer selection
        // and deselects the previous clip.
        _timeline.SelectClip(project, project.TimelineTracks[3].Clips[0].Id);

        Assert.Null(project.Selection.ActiveLayerId);
        Assert.Empty(project.Selection.SelectedLayerIds);
        Assert.False(mediaClip.IsSelected);
        // An unknown clip id throws.
        Assert.Throws<InvalidOperationException>(() => _timeline.SelectClip(project, "missing"));
    }

    [Fact]
    public void ScrubAndStepStayWithinTheContentIncludingTransitionsThatRunPastTheEnd()
    {
        var project = ProjectFactory.CreateStarterProject();
        project.TimelineTracks[0].Transitions.Add(new TimelineTransition { BoundaryTime = TimeSpan.FromSeconds(8), Duration = TimeSpan.FromSeconds(2) });

        // Scrubbing past the end stops at 9 seconds, later than the 8-second boundary, because the
        // added 2-second transition extends the reachable end.
        _timeline.Scrub(project, TimeSpan.FromSeconds(20));
        Assert.Equal(TimeSpan.FromSeconds(9), project.TimelineState.CurrentTime);
        _timeline.Scrub(project, TimeSpan.FromSeconds(-1));
        _timeline.StepFrame(project, 3);
        // Negative time clamps to zero. Three frames then reach 0.1 seconds, which matches 30
        // frames per second.
        Assert.Equal(TimeSpan.FromSeconds(0.1), project.TimelineState.CurrentTime);
        project.TimelineState.FramesPerSecond = 0;
        // With zero frames per second, stepping back still stays at zero rather than failing.
        _timeline.StepFrame(project, -1);
        Assert.Equal(TimeSpan.Zero, project.TimelineState.CurrentTime);
    }

    [Fact]
    public void PlaybackLoopAndZoomSettings()
    {
        var project = ProjectFactory.CreateBlankProject();

        _timeline.TogglePlayback(project);
        Assert.True(project.TimelineState.IsPlaying);
        _timeline.TogglePlayback(project);
        Assert.False(project.TimelineState.IsPlaying);
        _timeline.SetLoop(project, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(2));
        // A loop end that falls before its start is moved to one second after the start.
        Assert.Equal((true, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(4)), (project.TimelineState.LoopEnabled, project.TimelineState.LoopStart, project.TimelineState.LoopEnd));
        _timeline.SetZoom(project, 2.34567);
        // Zoom is rounded to three decimals and capped at 16.
        Assert.Equal(2.346, project.TimelineState.Zoom);
        _timeline.SetZoom(project, 40);
        Assert.Equal(16, project.TimelineState.Zoom);
    }

    [Fact]
    public void TrimSplitDuplicateAndRippleMove()
    {
        var clip = new TimelineClip { Name = "Clip", Start = TimeSpan.FromSeconds(2), Duration = TimeSpan.FromSeconds(6), Keyframes = [new Keyframe { Property = "x", Value = 1 }] };
        var last = new TimelineClip { Start = TimeSpan.FromSeconds(20), Duration = TimeSpan.FromSeconds(1) };
        var track = new TimelineTrack { Clips = [clip, last] };

        // Trim takes a new start and a duration. Starting at 3 instead of 2 sets the in point to
        // 1, and a duration of 5 puts the out point at 6.
        _timeline.Trim(clip, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(5));
        Assert.Equal((TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(6)), (clip.InPoint, clip.OutPoint));

        // Splitting at 5 seconds leaves the first part running 3 to 5, with out point 1 + 2 = 3.
        // The new clip takes the rest, 5 to 8 with source range 3 to 6, and is inserted after the
        // original.
        var second = _timeline.Split(track, clip, TimeSpan.FromSeconds(5));
        Assert.Equal([clip, second, last], track.Clips);
        Assert.Equal((TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3)), (clip.Duration, clip.OutPoint));
        Assert.Equal(("Clip split", TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(6)), (second.Name, second.Start, second.Duration, second.InPoint, second.OutPoint));
        // Five seconds is now the first part's end rather than a point inside it, so a second
        // split there throws.
        Assert.Throws<InvalidOperationException>(() => _timeline.Split(track, clip, TimeSpan.FromSeconds(5)));

        // The copy goes right after its source, starts at the source's end (5 + 3 = 8) and has its
        // own keyframe objects.
        var copy = _timeline.Duplicate(track, second);
        Assert.Equal((2, TimeSpan.FromSeconds(8)), (track.Clips.IndexOf(copy), copy.Start));
        Assert.NotSame(second.Keyframes[0], copy.Keyframes[0]);

        // Shifting by -6 moves the clip and every clip after it. 5 clamps to 0, the copy moves
        // from 8 to 2 and the last clip from 20 to 14, while the earlier clip at 3 stays put.
        _timeline.RippleMove(track, second, TimeSpan.FromSeconds(-6));
        Assert.Equal([3d, 0d, 2d, 14d], track.Clips.Select(item => item.Start.TotalSeconds));
        // A zero duration is raised to one millisecond.
        _timeline.Trim(last, last.Start, TimeSpan.Zero);
        Assert.Equal(TimeSpan.FromMilliseconds(1), last.Duration);
    }
}
