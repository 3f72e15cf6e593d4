/*
 * Checks AnimationEngineService's keyframe interpolation, presets, copy, paste, reverse and loop,
 * and ObjectMotionEngineService's combination of motion phases. Expected easing values are
 * compared exactly at four decimal places, as the engine returns them.
 */
using Rentator.Core.Studio;

namespace Rentator.Tests.CoreStudio;

public class AnimationEngineServiceTests
{
    private readonly AnimationEngineService _engine = new();

    /// <summary>
    /// At 250 ms of a 0-to-1 span, t is 0.25. Linear gives .25, CubicIn gives .25³ = .015625, shown
    /// as .0156, and CubicOut gives 1 − .75³ = .578125, shown as .5781. An unknown name yields the
    /// CubicOut value.
    /// </summary>
    [Theory]
    [InlineData("Linear", .25)]
    [InlineData("CubicIn", .0156)]
    [InlineData("CubicInOut", .0625)]
    [InlineData("SineInOut", .1464)]
    [InlineData("BackOut", .8174)]
    [InlineData("BounceOut", .4727)]
    [InlineData("CubicOut", .5781)]
    [InlineData("Unknown", .5781)]
    public void InterpolateEasesWithTheTargetKeyframesCurve(string easing, double expected)
    {
        var from = new Keyframe { At = TimeSpan.Zero, Value = 0, Easing = "Linear" };
        // Only the target keyframe's easing varies; the start keyframe stays Linear.
        var to = new Keyframe { At = TimeSpan.FromSeconds(1), Value = 1, Easing = easing };

        Assert.Equal(expected, _engine.Interpolate(from, to, TimeSpan.FromMilliseconds(250)));
    }

    [Fact]
    public void InterpolateClampsOutsideTheSpanAndJumpsOnAnEmptySpan()
    {
        var from = new Keyframe { At = TimeSpan.FromSeconds(1), Value = 10 };
        var to = new Keyframe { At = TimeSpan.FromSeconds(2), Value = 20, Easing = "Linear" };

        // Times before and after the 1–2 s span clamp to 10 and 20, and 1.5 s gives the linear
        // midpoint 15.
        Assert.Equal((10d, 20d, 15d), (_engine.Interpolate(from, to, TimeSpan.Zero), _engine.Interpolate(from, to, TimeSpan.FromSeconds(5)), _engine.Interpolate(from, to, TimeSpan.FromSeconds(1.5))));
        // With the keyframes swapped, the span runs from 2 s back to 1 s, and the result is the
        // second argument's value, 10.
        Assert.Equal(10d, _engine.Interpolate(to, from, TimeSpan.FromSeconds(1.5)));
    }

    [Fact]
    public void PresetsLandAtTheirStartAndBatchApplyStaggersClips()
    {
        var slide = AnimationPresetCatalog.Defaults().Single(preset => preset.Id == "slide");
        var clip = new TimelineClip();

        // The slide preset placed at 2 s adds four keyframes and two motion path points, starting
        // at 2000 ms; the clip gets copies, not the catalog's keyframe objects.
        var added = _engine.ApplyPreset(clip, slide, TimeSpan.FromSeconds(2));

        Assert.Equal([2000d, 2520d, 2000d, 2240d], added.Select(frame => frame.At.TotalMilliseconds));
        Assert.Equal([2000d, 2520d], clip.MotionPath.Select(point => point.At.TotalMilliseconds));
        Assert.NotSame(slide.Keyframes[0], clip.Keyframes[0]);

        var clips = new[] { new TimelineClip(), new TimelineClip(), new TimelineClip() };
        // Each clip starts 100 ms after the previous one: 0, 100 and 200 ms.
        _engine.BatchApply(clips, slide, TimeSpan.FromMilliseconds(100));

        Assert.Equal([0d, 100d, 200d], clips.Select(item => item.Keyframes[0].At.TotalMilliseconds));
    }

    [Fact]
    public void CopyPasteReverseAndLoop()
    {
        var clip = new TimelineClip { Keyframes = [new Keyframe { At = TimeSpan.Zero, Property = "x", Value = 0 }, new Keyframe { At = TimeSpan.FromMilliseconds(500), Property = "x", Value = 1 }] };
        var target = new TimelineClip();

        var copied = _engine.CopyAnimation(clip);
        // Pasting at 1 s shifts the copied 0 and 500 ms keyframes to 1000 and 1500 ms.
        _engine.PasteAnimation(target, copied, TimeSpan.FromSeconds(1));
        // Reverse keeps the times and swaps the values, so 0 then 1 becomes 1 then 0.
        _engine.Reverse(clip);

        Assert.Equal([1000d, 1500d], target.Keyframes.Select(frame => frame.At.TotalMilliseconds));
        Assert.Equal([(0d, 1d), (500d, 0d)], clip.Keyframes.Select(frame => (frame.At.TotalMilliseconds, frame.Value)));

        // Three cycles of the 500 ms animation give keyframe pairs at 0–500, 500–1000 and
        // 1000–1500 ms, and the clip is flagged as looping.
        _engine.Loop(clip, 3);

        Assert.Equal([0d, 500d, 500d, 1000d, 1000d, 1500d], clip.Keyframes.Select(frame => frame.At.TotalMilliseconds));
        Assert.True(clip.IsLoopEnabled);
    }

    [Fact]
    public void SampleDoodleRevealIsEasedWithItsSineCurve()
    {
        var workflow = DesktopExperienceCatalog.SampleWorkflows().Single(item => item.Id == "doodle-video");
        // Takes the only keyframed clip on the first track of the doodle-video sample; at 1125 ms
        // its sine easing must land exactly halfway.
        var keyframes = SampleProjectFactory.CreateSampleProject(workflow).TimelineTracks[0].Clips.Single(clip => clip.Keyframes.Count > 0).Keyframes;

        Assert.Equal(.5, _engine.Interpolate(keyframes[0], keyframes[1], TimeSpan.FromMilliseconds(1125)));
    }

    [Fact]
    public void ObjectMotionsCombineInOutAndLoopPhasesAtClipTime()
    {
        var clip = new TimelineClip { Duration = TimeSpan.FromSeconds(2), Motions = [Motion("position-left-in", 0, 700), Motion("fade-out", 1000, 520), Motion("loop-blink", 0, 600)] };
        var engine = new ObjectMotionEngineService();

        // At 150 ms the in phase is 150/700 of the way through, which gives the expected X. By
        // 1800 ms the in phase is over, so X is 0, and the fade-out that ran from 1000 to 1520 ms
        // has left opacity at 0. At 450 ms the blink loop alone sets opacity to .28.
        var early = engine.Evaluate(clip, TimeSpan.FromMilliseconds(150), 400, 100);
        var late = engine.Evaluate(clip, TimeSpan.FromMilliseconds(1800), 400, 100);

        Assert.Equal(-472 * Math.Pow(1 - 150 / 700d, 3), early.X, 6);
        Assert.Equal(1d, early.Opacity);
        Assert.Equal((0d, 0d), (late.X, late.Opacity));
        Assert.Equal(.28, engine.Evaluate(clip, TimeSpan.FromMilliseconds(450), 400, 100).Opacity);
        Assert.Equal(ObjectMotionTransform.Identity, engine.Evaluate(null, TimeSpan.Zero, 400, 100));
    }

    private static MotionInstance Motion(string presetId, int startMs, int durationMs)
    {
        var preset = ObjectMotionCatalog.Find(presetId)!;
        return new MotionInstance { PresetId = preset.Id, Phase = preset.Phase, Category = preset.Category, Name = preset.Name, Easing = preset.Easing, Start = TimeSpan.FromMilliseconds(startMs), Duration = TimeSpan.FromMilliseconds(durationMs) };
    }
}
