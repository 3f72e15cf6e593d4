/*
 * Computes eased values between keyframes and copies keyframe lists onto timeline clips with time
 * offsets. ApplyPreset shifts a preset's keyframes and motion path by a start time and appends
 * them, and BatchApply calls it once per clip with a growing offset. CopyAnimation and
 * PasteAnimation build new Keyframe objects, which Loop relies on to repeat a clip's animation.
 * Reverse instead rewrites the times of the existing keyframes in place.
 */
using System.Text.Json;

namespace Rentator.Core.Studio;

public sealed class AnimationEngineService
{
    /// <summary>
    /// Uses the easing named on the target keyframe. Progress is clamped to 0–1, so times outside
    /// the pair hold the end values. Example: 0 at 0ms to 10 at 1000ms, linear, at 250ms gives 2.5.
    /// </summary>
    public double Interpolate(Keyframe from, Keyframe to, TimeSpan at)
    {
        // Equal or inverted times would divide by zero or give negative progress, so the target
        // value is returned.
        if (to.At <= from.At) return to.Value;
        var progress = Math.Clamp((at - from.At).TotalMilliseconds / (to.At - from.At).TotalMilliseconds, 0, 1);
        return Math.Round(from.Value + (to.Value - from.Value) * Ease(progress, to.Easing), 4);
    }

    public IReadOnlyList<Keyframe> ApplyPreset(TimelineClip clip, AnimationPreset preset, TimeSpan start)
    {
        var added = preset.Keyframes.Select(frame => new Keyframe
        {
            At = start + frame.At,
            Property = frame.Property,
            Value = frame.Value,
            Easing = frame.Easing
        }).ToList();
        clip.Keyframes.AddRange(added);
        clip.MotionPath.AddRange(preset.MotionPath.Select(point => new MotionPathPoint { At = start + point.At, X = point.X, Y = point.Y }));
        clip.IsLoopEnabled = preset.Loop;
        return added;
    }

    public void BatchApply(IReadOnlyList<TimelineClip> clips, AnimationPreset preset, TimeSpan stagger)
    {
        // Clip i starts at stagger × i, so with 100ms the third clip gets 200ms.
        for (var i = 0; i < clips.Count; i++)
            ApplyPreset(clips[i], preset, TimeSpan.FromMilliseconds(stagger.TotalMilliseconds * i));
    }

    public IReadOnlyList<Keyframe> CopyAnimation(TimelineClip clip) => clip.Keyframes.Select(frame => new Keyframe { At = frame.At, Property = frame.Property, Value = frame.Value, Easing = frame.Easing }).ToList();
    public void PasteAnimation(TimelineClip clip, IReadOnlyList<Keyframe> copied, TimeSpan offset) => clip.Keyframes.AddRange(copied.Select(frame => new Keyframe { At = frame.At + offset, Property = frame.Property, Value = frame.Value, Easing = frame.Easing }));

    public void Reverse(TimelineClip clip)
    {
        // Times are mirrored around the last keyframe: 0, 200 and 1000ms become 1000, 800 and 0ms,
        // then are re-sorted.
        var duration = clip.Keyframes.Count == 0 ? clip.Duration : clip.Keyframes.Max(frame => frame.At);
        foreach (var frame in clip.Keyframes)
            frame.At = duration - frame.At;
        clip.Keyframes = clip.Keyframes.OrderBy(frame => frame.At).ToList();
    }

    public void Loop(TimelineClip clip, int count)
    {
        // The copy is taken once, so each pass pastes the original frames rather than earlier
        // pastes. With the last keyframe at 2s and a count of 3, copies land at 2s and 4s offsets.
        // A count of 1 or less adds nothing but still turns looping on.
        var copied = CopyAnimation(clip);
        var duration = copied.Count == 0 ? clip.Duration : copied.Max(frame => frame.At);
        for (var i = 1; i < count; i++)
            PasteAnimation(clip, copied, TimeSpan.FromMilliseconds(duration.TotalMilliseconds * i));
        clip.IsLoopEnabled = true;
    }

    private static double Ease(double t, string easing) => easing.ToLowerInvariant() switch
    {
        "linear" => t,
        "cubicin" => t * t * t,
        "cubicinout" => t < .5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2,
        "backout" => 1 + 2.70158 * Math.Pow(t - 1, 3) + 1.70158 * Math.Pow(t - 1, 2),
        "bounceout" => BounceOut(t),
        "sineinout" => -(Math.Cos(Math.PI * t) - 1) / 2,
        _ => 1 - Math.Pow(1 - t, 3)
    };

    private static double BounceOut(double t)
    {
        // The curve is built from four parabola pieces, and the last piece reaches 1 at t = 1.
        const double n1 = 7.5625, d1 = 2.75;
        if (t < 1 / d1) return n1 * t * t;
        if (t < 2 / d1) { t -= 1.5 / d1; return n1 * t * t + .75; }
        if (t < 2.5 / d1) { t -= 2.25 / d1; return n1 * t * t + .9375; }
        t -= 2.625 / d1;
        return n1 * t * t + .984375;
    }
}
