/*
 * Checks that LayerAnimationEvaluator draws a layer's values from a clip's enabled animation keys
 * and falls back to the layer's own values when there is no clip or the animation is off. Also
 * checks how time keys are labelled and which keys can be deleted.
 */
using Rentator.Core.Studio;

namespace Rentator.Tests.Rendering;

/// <summary>The per-clip layer animation the export compositor draws through.</summary>
public sealed class LayerAnimationEvaluatorTests
{
    /// <summary>
    /// At -1 s and at 3 s, outside the keys, the first and last key values hold. At 0.5 s, CubicIn
    /// on the 1 s key gives 0.5³ = 0.125 of the way from 0 to 100, so X is 12.5.
    /// </summary>
    [Theory]
    [InlineData(-1.0, 0.0, "#FF0000")]
    [InlineData(0.5, 12.5, "#FFDF0020")]
    [InlineData(3.0, 100.0, "#0000FF")]
    public void EnabledPropertiesFollowTheirKeysWithTheLaterKeysEasing(double seconds, double x, string fill)
    {
        var layer = new Layer { X = 7, Rotation = 15, Opacity = 0.8 };
        // The keys are listed out of time order, so the evaluator has to order them by At itself.
        var clip = new TimelineClip
        {
            LayerAnimation = new LayerPropertyAnimation
            {
                IsEnabled = true,
                EnabledProperties = LayerAnimationProperty.Position | LayerAnimationProperty.Fill,
                TimeKeys =
                [
                    new LayerAnimationTimeKey { At = TimeSpan.FromSeconds(2), Values = { Opacity = 0.1 } },
                    new LayerAnimationTimeKey { At = TimeSpan.Zero, Values = { X = 0, FillColor = "#FF0000", Rotation = 90 } },
                    new LayerAnimationTimeKey { At = TimeSpan.FromSeconds(1), Easing = "CubicIn", Values = { X = 100, FillColor = "#0000FF" } }
                ]
            }
        };

        var state = LayerAnimationEvaluator.Evaluate(layer, clip, TimeSpan.FromSeconds(seconds));

        Assert.Equal((x, fill), (state.X, state.FillColor));
        // Keys without a value and properties not enabled keep the layer's own values.
        Assert.Equal((0d, 15d, 0.8), (state.Y, state.Rotation, state.Opacity));
        // Once the animation is disabled, the result must equal the layer's own state, compared by
        // value.
        clip.LayerAnimation.IsEnabled = false;
        Assert.Equal(LayerAnimationState.FromLayer(layer), LayerAnimationEvaluator.Evaluate(layer, clip, TimeSpan.FromSeconds(seconds)));
    }

    [Fact]
    public void ALayerWithoutAClipKeepsItsOwnValues()
    {
        var layer = new Layer { X = 7, Y = 9, Rotation = 15, Opacity = 0.8 };
        Assert.Equal(LayerAnimationState.FromLayer(layer), LayerAnimationEvaluator.Evaluate(layer, null, TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void KeysAreLabelledByTime_AndOnlyInnerKeysCanBeDeleted()
    {
        var inner = new LayerAnimationTimeKey { At = TimeSpan.FromMilliseconds(65_430) };
        // 65,430 ms is labelled as minutes, seconds and hundredths: "01:05.43". A boundary key
        // cannot be deleted.
        Assert.Equal(("01:05.43", true, false), (inner.TimeLabel, inner.CanDelete, new LayerAnimationTimeKey { IsBoundary = true }.CanDelete));
    }
}
