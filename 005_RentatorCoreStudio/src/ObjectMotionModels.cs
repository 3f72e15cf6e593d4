/*
 * Holds a fixed catalog of In, Out and Loop animation presets and an engine that turns a clip's
 * motion instances into one combined transform for a given local time. Evaluate sorts the clip's
 * motions by start, evaluates each one and folds the results together with Combine. In and Out
 * motions turn elapsed time into a clamped 0–1 value, ease it, then map it to offsets by category
 * and name. Loop motions instead repeat a sine cycle and pick their shape by preset id. The
 * catalog list is static and built once; the engine keeps no state between calls.
 */
using System.Collections.Generic;
using System.Linq;

namespace Rentator.Core.Studio;

/// <summary>
/// One frame's transform: offsets, per-axis scales, rotation, opacity and per-axis skew. Identity
/// has zero offsets, rotation and skew and unit scales and opacity, so it changes nothing when
/// combined.
/// </summary>
public sealed record ObjectMotionTransform(
    double X,
    double Y,
    double ScaleX,
    double ScaleY,
    double Rotation,
    double Opacity,
    double SkewX,
    double SkewY)
{
    public static ObjectMotionTransform Identity { get; } = new(0, 0, 1, 1, 0, 1, 0, 0);

    /// <summary>
    /// Offsets, rotation and skew add, while scales and opacity multiply. For example, two motions
    /// with opacity 0.5 give 0.25, and X offsets 10 and -4 give 6. Each field's operation is
    /// commutative, so swapping the two operands gives the same values.
    /// </summary>
    public ObjectMotionTransform Combine(ObjectMotionTransform other) =>
        new(
            X + other.X,
            Y + other.Y,
            ScaleX * other.ScaleX,
            ScaleY * other.ScaleY,
            Rotation + other.Rotation,
            Opacity * other.Opacity,
            SkewX + other.SkewX,
            SkewY + other.SkewY);
}

public static class ObjectMotionCatalog
{
    public static IReadOnlyList<string> Phases { get; } = new[] { "In", "Out", "Loop" };
    public static IReadOnlyList<ObjectMotionPreset> Defaults() => Presets;
    /// <summary>
    /// Filters by phase ignoring case, then removes duplicate categories ignoring case, in
    /// first-seen order of the preset list. For "In" this gives Position, Scale, Fade, Rotation,
    /// Skew, Distort; for an unknown phase it gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> Categories(string phase) => Presets.Where(item => item.Phase.Equals(phase, System.StringComparison.OrdinalIgnoreCase)).Select(item => item.Category).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
    /// <summary>
    /// Builds a new list on each call; the result is empty when the phase or category has no match.
    /// </summary>
    public static IReadOnlyList<ObjectMotionPreset> For(string phase, string category) => Presets.Where(item => item.Phase.Equals(phase, System.StringComparison.OrdinalIgnoreCase) && item.Category.Equals(category, System.StringComparison.OrdinalIgnoreCase)).ToList();
    /// <summary>
    /// Matches the id ignoring case and returns null when no preset has it.
    /// </summary>
    public static ObjectMotionPreset? Find(string presetId) => Presets.FirstOrDefault(item => item.Id.Equals(presetId, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The order of entries decides the order that Categories returns. Ids are unique here, so
    /// Find's first match is the only match.
    /// </summary>
    private static readonly IReadOnlyList<ObjectMotionPreset> Presets = new[]
    {
        InOut("position-right-in", "In", "Position", "Right", "CubicOut", 700),
        InOut("position-left-in", "In", "Position", "Left", "CubicOut", 700),
        InOut("position-bottom-in", "In", "Position", "Bottom", "CubicOut", 700),
        InOut("position-top-in", "In", "Position", "Top", "CubicOut", 700),
        InOut("position-back-right-in", "In", "Position", "Back Right", "BackOut", 700),
        InOut("position-back-left-in", "In", "Position", "Back Left", "BackOut", 700),
        InOut("position-back-bottom-in", "In", "Position", "Back Bottom", "BackOut", 700),
        InOut("position-back-top-in", "In", "Position", "Back Top", "BackOut", 700),
        InOut("position-bounce-right-in", "In", "Position", "Bounce Right", "BounceOut", 850),
        InOut("position-bounce-left-in", "In", "Position", "Bounce Left", "BounceOut", 850),
        InOut("position-bounce-bottom-in", "In", "Position", "Bounce Bottom", "BounceOut", 850),
        InOut("position-bounce-top-in", "In", "Position", "Bounce Top", "BounceOut", 850),
        InOut("position-elastic-right-in", "In", "Position", "Elastic Right", "ElasticOut", 950),
        InOut("position-elastic-left-in", "In", "Position", "Elastic Left", "ElasticOut", 950),
        InOut("position-elastic-bottom-in", "In", "Position", "Elastic Bottom", "ElasticOut", 950),
        InOut("position-elastic-top-in", "In", "Position", "Elastic Top", "ElasticOut", 950),
        InOut("scale-up-in", "In", "Scale", "Up", "CubicOut", 700),
        InOut("scale-down-in", "In", "Scale", "Down", "CubicOut", 700),
        InOut("scale-back-up-in", "In", "Scale", "Back Up", "BackOut", 700),
        InOut("scale-back-down-in", "In", "Scale", "Back Down", "BackOut", 700),
        InOut("scale-bounce-up-in", "In", "Scale", "Bounce Up", "BounceOut", 850),
        InOut("scale-bounce-down-in", "In", "Scale", "Bounce Down", "BounceOut", 850),
        InOut("scale-elastic-up-in", "In", "Scale", "Elastic Up", "ElasticOut", 950),
        InOut("scale-elastic-down-in", "In", "Scale", "Elastic Down", "ElasticOut", 950),
        InOut("fade-in", "In", "Fade", "Fade In", "CubicOut", 520),
        InOut("rotation-clockwise-in", "In", "Rotation", "Clockwise", "BackOut", 700),
        InOut("rotation-counter-clockwise-in", "In", "Rotation", "Counter Clockwise", "BackOut", 700),
        InOut("rotation-spin-in", "In", "Rotation", "Spin In", "CubicOut", 900),
        InOut("skew-left-in", "In", "Skew", "Left", "CubicOut", 700),
        InOut("skew-right-in", "In", "Skew", "Right", "CubicOut", 700),
        InOut("skew-top-in", "In", "Skew", "Top", "CubicOut", 700),
        InOut("skew-bottom-in", "In", "Skew", "Bottom", "CubicOut", 700),
        InOut("distort-wide-in", "In", "Distort", "Wide", "BackOut", 700),
        InOut("distort-tall-in", "In", "Distort", "Tall", "BackOut", 700),
        InOut("position-right-out", "Out", "Position", "Right", "CubicIn", 700),
        InOut("position-left-out", "Out", "Position", "Left", "CubicIn", 700),
        InOut("position-bottom-out", "Out", "Position", "Bottom", "CubicIn", 700),
        InOut("position-top-out", "Out", "Position", "Top", "CubicIn", 700),
        InOut("position-back-right-out", "Out", "Position", "Back Right", "BackIn", 700),
        InOut("position-back-left-out", "Out", "Position", "Back Left", "BackIn", 700),
        InOut("position-back-bottom-out", "Out", "Position", "Back Bottom", "BackIn", 700),
        InOut("position-back-top-out", "Out", "Position", "Back Top", "BackIn", 700),
        InOut("position-bounce-right-out", "Out", "Position", "Bounce Right", "BounceIn", 850),
        InOut("position-bounce-left-out", "Out", "Position", "Bounce Left", "BounceIn", 850),
        InOut("position-bounce-bottom-out", "Out", "Position", "Bounce Bottom", "BounceIn", 850),
        InOut("position-bounce-top-out", "Out", "Position", "Bounce Top", "BounceIn", 850),
        InOut("position-elastic-right-out", "Out", "Position", "Elastic Right", "ElasticIn", 950),
        InOut("position-elastic-left-out", "Out", "Position", "Elastic Left", "ElasticIn", 950),
        InOut("position-elastic-bottom-out", "Out", "Position", "Elastic Bottom", "ElasticIn", 950),
        InOut("position-elastic-top-out", "Out", "Position", "Elastic Top", "ElasticIn", 950),
        InOut("scale-up-out", "Out", "Scale", "Up", "CubicIn", 700),
        InOut("scale-down-out", "Out", "Scale", "Down", "CubicIn", 700),
        InOut("scale-back-up-out", "Out", "Scale", "Back Up", "BackIn", 700),
        InOut("scale-back-down-out", "Out", "Scale", "Back Down", "BackIn", 700),
        InOut("scale-bounce-up-out", "Out", "Scale", "Bounce Up", "BounceIn", 850),
        InOut("scale-bounce-down-out", "Out", "Scale", "Bounce Down", "BounceIn", 850),
        InOut("scale-elastic-up-out", "Out", "Scale", "Elastic Up", "ElasticIn", 950),
        InOut("scale-elastic-down-out", "Out", "Scale", "Elastic Down", "ElasticIn", 950),
        InOut("fade-out", "Out", "Fade", "Fade Out", "CubicIn", 520),
        InOut("rotation-clockwise-out", "Out", "Rotation", "Clockwise", "CubicIn", 700),
        InOut("rotation-counter-clockwise-out", "Out", "Rotation", "Counter Clockwise", "CubicIn", 700),
        InOut("rotation-spin-out", "Out", "Rotation", "Spin Out", "CubicIn", 900),
        InOut("skew-left-out", "Out", "Skew", "Left", "CubicIn", 700),
        InOut("skew-right-out", "Out", "Skew", "Right", "CubicIn", 700),
        InOut("skew-top-out", "Out", "Skew", "Top", "CubicIn", 700),
        InOut("skew-bottom-out", "Out", "Skew", "Bottom", "CubicIn", 700),
        InOut("distort-wide-out", "Out", "Distort", "Wide", "CubicIn", 700),
        InOut("distort-tall-out", "Out", "Distort", "Tall", "CubicIn", 700),
        Loop("loop-swing-x", "Position", "Swing X", 900),
        Loop("loop-swing-y", "Position", "Swing Y", 900),
        Loop("loop-scale-in-out", "Scale", "In & Out", 900),
        Loop("loop-scale-out-in", "Scale", "Out & In", 900),
        Loop("loop-scale-x-only", "Scale", "X Only", 900),
        Loop("loop-scale-y-only", "Scale", "Y Only", 900),
        Loop("loop-scale-opposite", "Scale", "Opposite", 900),
        Loop("loop-blink", "Fade", "Blink", 600),
        Loop("loop-rotation-swing", "Rotation", "Swing", 900),
        Loop("loop-skew-x", "Skew", "Skew X", 900),
        Loop("loop-skew-y", "Skew", "Skew Y", 900)
    };

    /// <summary>
    /// Wraps a millisecond count in a TimeSpan as the preset's default duration; 700 ms is used
    /// when none is given.
    /// </summary>
    private static ObjectMotionPreset InOut(string id, string phase, string category, string name, string easing, int durationMs = 700) =>
        new() { Id = id, Phase = phase, Category = category, Name = name, Easing = easing, DefaultDuration = System.TimeSpan.FromMilliseconds(durationMs) };

    /// <summary>
    /// Loop presets always get phase "Loop" and easing "SineInOut"; the engine picks their shape by
    /// Id, so each Id needs a matching case in BuildLoopTransform.
    /// </summary>
    private static ObjectMotionPreset Loop(string id, string category, string name, int durationMs = 900) =>
        new() { Id = id, Phase = "Loop", Category = category, Name = name, Easing = "SineInOut", DefaultDuration = System.TimeSpan.FromMilliseconds(durationMs) };
}

public sealed class ObjectMotionEngineService
{
    /// <summary>
    /// Returns Identity for a null clip or one without motions. Otherwise every motion's transform
    /// is combined in start order, so overlapping motions stack: two Position motions add their
    /// offsets.
    /// </summary>
    public ObjectMotionTransform Evaluate(TimelineClip? clip, System.TimeSpan localTime, double layerWidth, double layerHeight)
    {
        if (clip is null || clip.Motions.Count == 0) return ObjectMotionTransform.Identity;
        var transform = ObjectMotionTransform.Identity;
        foreach (var motion in clip.Motions.OrderBy(item => item.Start))
        {
            var local = EvaluateMotion(motion, localTime, layerWidth, layerHeight);
            transform = transform.Combine(local);
        }
        return transform;
    }

    private static ObjectMotionTransform EvaluateMotion(MotionInstance motion, System.TimeSpan localTime, double layerWidth, double layerHeight)
    {
        // Keeps the divisor at least 1 ms, so a zero-length motion does not divide by zero.
        var durationMs = System.Math.Max(1, motion.Duration.TotalMilliseconds);
        var start = motion.Start;
        var end = motion.Start + motion.Duration;
        var isOut = motion.Phase.Equals("Out", System.StringComparison.OrdinalIgnoreCase);
        var isLoop = motion.Phase.Equals("Loop", System.StringComparison.OrdinalIgnoreCase);

        // Before its start, an In or Out motion has no effect.
        if (!isLoop && localTime < start) return ObjectMotionTransform.Identity;
        // After its end, an Out motion holds its finished state (eased value 1, fully away), while
        // an In motion returns Identity because it has come to rest.
        if (!isLoop && localTime > end) return isOut ? BuildPresetTransform(motion, 1, layerWidth, layerHeight) : ObjectMotionTransform.Identity;

        double cycle;
        if (isLoop)
        {
            // A loop only acts inside its own start-to-end window.
            if (localTime < start || localTime > end) return ObjectMotionTransform.Identity;
            // Wraps elapsed time into one cycle. For example, with a 900 ms duration, 1350 ms
            // after start gives 450 ms, so cycle is 0.5. At exactly the end time, the remainder is
            // 0 and the cycle restarts at 0.
            var local = (localTime - start).TotalMilliseconds % durationMs;
            cycle = local / durationMs;
            return BuildLoopTransform(motion, cycle, layerWidth, layerHeight);
        }

        // Normalizes elapsed time. For example, 350 ms into a 700 ms motion gives 0.5. Clamping
        // also covers the end instant, where t is exactly 1.
        var t = (localTime - start).TotalMilliseconds / durationMs;
        t = System.Math.Clamp(t, 0, 1);
        var eased = Ease(t, motion.Easing);
        return BuildPresetTransform(motion, eased, layerWidth, layerHeight);
    }

    private static ObjectMotionTransform BuildPresetTransform(MotionInstance motion, double eased, double width, double height)
    {
        var isOut = motion.Phase.Equals("Out", System.StringComparison.OrdinalIgnoreCase);
        // In motions start fully displaced and settle at rest, so displacement is 1 - eased. Out
        // motions move away as eased grows. For example, an In motion with eased 0.25 is still 75%
        // displaced.
        var progress = isOut ? eased : 1 - eased;
        var preset = motion.Name.ToLowerInvariant();
        // Travel distance is 118% of the layer size, with a floor of 160 by 120. A 100-wide layer
        // gives 160 rather than 118; a 500-wide layer gives 590.
        var distanceX = System.Math.Max(width * 1.18, 160);
        var distanceY = System.Math.Max(height * 1.18, 120);

        // Fade uses the eased value directly instead of progress: In fades opacity from 0 to 1,
        // and Out fades from 1 to 0. An unknown category gives Identity.
        return motion.Category.ToLowerInvariant() switch
        {
            "position" => Position(preset, progress, distanceX, distanceY),
            "scale" => Scale(preset, progress),
            "fade" => new ObjectMotionTransform(0, 0, 1, 1, 0, isOut ? 1 - eased : eased, 0, 0),
            "rotation" => Rotation(preset, progress),
            "skew" => Skew(preset, progress),
            "distort" => Distort(preset, progress),
            _ => ObjectMotionTransform.Identity
        };
    }

    private static ObjectMotionTransform BuildLoopTransform(MotionInstance motion, double cycle, double width, double height)
    {
        // wave swings from -1 to 1 and back in each cycle; pulse is the same curve moved into 0 to
        // 1. Scale loops therefore move between 0.94 and 1.06. Blink shows full opacity while
        // pulse is above 0.45 and 0.28 otherwise.
        var wave = System.Math.Sin(cycle * System.Math.PI * 2);
        var pulse = (System.Math.Sin(cycle * System.Math.PI * 2) + 1) / 2;
        return motion.PresetId.ToLowerInvariant() switch
        {
            "loop-swing-x" => new ObjectMotionTransform(width * 0.045 * wave, 0, 1, 1, 0, 1, 0, 0),
            "loop-swing-y" => new ObjectMotionTransform(0, height * 0.055 * wave, 1, 1, 0, 1, 0, 0),
            "loop-scale-in-out" => new ObjectMotionTransform(0, 0, 0.94 + 0.12 * pulse, 0.94 + 0.12 * pulse, 0, 1, 0, 0),
            "loop-scale-out-in" => new ObjectMotionTransform(0, 0, 1.06 - 0.12 * pulse, 1.06 - 0.12 * pulse, 0, 1, 0, 0),
            "loop-scale-x-only" => new ObjectMotionTransform(0, 0, 0.94 + 0.12 * pulse, 1, 0, 1, 0, 0),
            "loop-scale-y-only" => new ObjectMotionTransform(0, 0, 1, 0.94 + 0.12 * pulse, 0, 1, 0, 0),
            "loop-scale-opposite" => new ObjectMotionTransform(0, 0, 0.94 + 0.12 * pulse, 1.06 - 0.12 * pulse, 0, 1, 0, 0),
            "loop-blink" => new ObjectMotionTransform(0, 0, 1, 1, 0, pulse > 0.45 ? 1 : 0.28, 0, 0),
            "loop-rotation-swing" => new ObjectMotionTransform(0, 0, 1, 1, wave * 7.5, 1, 0, 0),
            "loop-skew-x" => new ObjectMotionTransform(0, 0, 1, 1, 0, 1, wave * 9, 0),
            "loop-skew-y" => new ObjectMotionTransform(0, 0, 1, 1, 0, 1, 0, wave * 9),
            _ => ObjectMotionTransform.Identity
        };
    }

    /// <summary>
    /// The direction is the lowercased preset name, so words such as "back" or "bounce" do not
    /// change the offset; the easing does that. "left" overrides "right", and "top" or "up"
    /// overrides "bottom" or "down". For example, "bounce bottom" at progress 0.5 with a distanceY
    /// of 240 gives Y 120.
    /// </summary>
    private static ObjectMotionTransform Position(string direction, double progress, double distanceX, double distanceY)
    {
        var backX = direction.Contains("right", System.StringComparison.OrdinalIgnoreCase) ? distanceX : 0;
        backX = direction.Contains("left", System.StringComparison.OrdinalIgnoreCase) ? -distanceX : backX;
        var backY = direction.Contains("bottom", System.StringComparison.OrdinalIgnoreCase) || direction.Contains("down", System.StringComparison.OrdinalIgnoreCase) ? distanceY : 0;
        backY = direction.Contains("top", System.StringComparison.OrdinalIgnoreCase) || direction.Contains("up", System.StringComparison.OrdinalIgnoreCase) ? -distanceY : backY;
        return new ObjectMotionTransform(backX * progress, backY * progress, 1, 1, 0, 1, 0, 0);
    }

    /// <summary>
    /// Names containing "down" move toward 1.42; all others move toward 0.18. The scale is
    /// interpolated from 1. For example, "up" at progress 0.5 gives 1 + (0.18 - 1) * 0.5 = 0.59.
    /// </summary>
    private static ObjectMotionTransform Scale(string direction, double progress)
    {
        var target = direction.Contains("down", System.StringComparison.OrdinalIgnoreCase) ? 1.42 : 0.18;
        var scale = 1 + (target - 1) * progress;
        return new ObjectMotionTransform(0, 0, scale, scale, 0, 1, 0, 0);
    }

    /// <summary>
    /// Clockwise names use 95 and names containing "counter" use -95. "spin" multiplies this by
    /// 3.2, so "spin in" starts at 304 at progress 1.
    /// </summary>
    private static ObjectMotionTransform Rotation(string direction, double progress)
    {
        var start = direction.Contains("counter", System.StringComparison.OrdinalIgnoreCase) ? -95d : 95d;
        if (direction.Contains("spin", System.StringComparison.OrdinalIgnoreCase)) start *= 3.2;
        return new ObjectMotionTransform(0, 0, 1, 1, start * progress, 1, 0, 0);
    }

    /// <summary>
    /// Left and top tilt negatively. Top and bottom skew on Y and all other names on X, up to 18 at
    /// progress 1.
    /// </summary>
    private static ObjectMotionTransform Skew(string direction, double progress)
    {
        var value = direction.Contains("left", System.StringComparison.OrdinalIgnoreCase) || direction.Contains("top", System.StringComparison.OrdinalIgnoreCase) ? -1 : 1;
        return direction.Contains("top", System.StringComparison.OrdinalIgnoreCase) || direction.Contains("bottom", System.StringComparison.OrdinalIgnoreCase)
            ? new ObjectMotionTransform(0, 0, 1, 1, 0, 1, 0, value * 18 * progress)
            : new ObjectMotionTransform(0, 0, 1, 1, 0, 1, value * 18 * progress, 0);
    }

    /// <summary>
    /// At progress 1, "wide" gives scale 1.34 by 0.82 with skew 8. Any other name gives the tall
    /// mirror: 0.82 by 1.34 with skew -8.
    /// </summary>
    private static ObjectMotionTransform Distort(string direction, double progress)
    {
        var wide = direction.Contains("wide", System.StringComparison.OrdinalIgnoreCase);
        var scaleX = wide ? 1 + 0.34 * progress : 1 - 0.18 * progress;
        var scaleY = wide ? 1 - 0.18 * progress : 1 + 0.34 * progress;
        return new ObjectMotionTransform(0, 0, scaleX, scaleY, 0, 1, wide ? 8 * progress : -8 * progress, 0);
    }

    /// <summary>
    /// Matching ignores case. "CubicOut" and any unknown name fall to the default arm, which is
    /// cubic ease-out. Back curves overshoot: backout starts at 0 and ends at 1 but rises above 1
    /// in between, and backin dips below 0 early on. The In variants of bounce and elastic mirror
    /// the Out curve as 1 - f(1 - t).
    /// </summary>
    internal static double Ease(double t, string easing) => easing.ToLowerInvariant() switch
    {
        "linear" => t,
        "cubicin" => t * t * t,
        "cubicinout" => t < 0.5 ? 4 * t * t * t : 1 - System.Math.Pow(-2 * t + 2, 3) / 2,
        "backout" => 1 + 2.70158 * System.Math.Pow(t - 1, 3) + 1.70158 * System.Math.Pow(t - 1, 2),
        "backin" => 2.70158 * t * t * t - 1.70158 * t * t,
        "bounceout" => BounceOut(t),
        "bouncein" => 1 - BounceOut(1 - t),
        "elasticout" => ElasticOut(t),
        "elasticin" => 1 - ElasticOut(1 - t),
        "sineinout" => -(System.Math.Cos(System.Math.PI * t) - 1) / 2,
        _ => 1 - System.Math.Pow(1 - t, 3)
    };

    /// <summary>
    /// Joins four parabolas that split at t = 1/2.75, 2/2.75 and 2.5/2.75, and each segment peaks
    /// lower than the last. The last segment reaches exactly 1 at t = 1: 7.5625 * (0.375/2.75)^2 +
    /// 0.984375 = 1.
    /// </summary>
    private static double BounceOut(double t)
    {
        const double n1 = 7.5625;
        const double d1 = 2.75;
        if (t < 1 / d1) return n1 * t * t;
        if (t < 2 / d1) return n1 * (t -= 1.5 / d1) * t + 0.75;
        if (t < 2.5 / d1) return n1 * (t -= 2.25 / d1) * t + 0.9375;
        return n1 * (t -= 2.625 / d1) * t + 0.984375;
    }

    /// <summary>
    /// Returns the endpoints 0 and 1 unchanged. In between, a decaying power of two scales a sine
    /// that repeats every 0.3 of t, so the value rings around 1 and settles there.
    /// </summary>
    private static double ElasticOut(double t) => t <= 0 || t >= 1 ? t : System.Math.Pow(2, -10 * t) * System.Math.Sin((t * 10 - 0.75) * (2 * System.Math.PI / 3)) + 1;
}
