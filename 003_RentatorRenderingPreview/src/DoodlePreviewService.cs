/*
 * Builds a two-keyframe reveal that moves doodleRevealProgress from 0 to 1, starting after the
 * pause.
 */
namespace Rentator.Rendering.Preview;

public sealed class DoodlePreviewService
{
    public IReadOnlyList<Rentator.Core.Studio.Keyframe> BuildRevealKeyframes(Rentator.Core.Studio.DoodleRevealSettings settings, TimeSpan totalDuration)
    {
        // The speed is floored at 0.25 and the result at 350 ms: 2000 ms at speed 2 gives 1000 ms.
        var drawDuration = TimeSpan.FromMilliseconds(Math.Max(350, totalDuration.TotalMilliseconds / Math.Max(0.25, settings.StrokeSpeed)));
        return
        [
            new Rentator.Core.Studio.Keyframe { At = settings.PauseBefore, Property = "doodleRevealProgress", Value = 0, Easing = "Linear" },
            new Rentator.Core.Studio.Keyframe { At = settings.PauseBefore + drawDuration, Property = "doodleRevealProgress", Value = 1, Easing = "SineInOut" }
        ];
    }
}
