/*
 * Tests the transform tools applied directly to layers: numeric entry, nudging, scaling, cropping,
 * flipping, snapshots and reset, plus aligning, distributing and size matching across several
 * layers. The expected values show setters rounding to three decimals and clamping to ranges, and
 * they show that nudge, align and size matching skip locked layers.
 */
using Rentator.Core.Studio;

namespace Rentator.Tests.CoreStudio;

public class TransformToolServiceTests
{
    private readonly TransformToolService _tools = new();

    [Fact]
    public void NumericInputRoundsAndKeepsValuesInRangeAndNudgeMovesOneOrTenUnits()
    {
        var layer = new Layer { X = 10, Y = 20, Width = 100, Height = 50 };

        // x rounds to 1.235 and width 0 is raised to 1. Rotation -450 wraps to -90, opacity caps
        // at 1, anchor X floors at 0, and anchor Y keeps its default of 0.5.
        _tools.ApplyNumeric(layer, x: 1.23456, width: 0, rotation: -450, opacity: 1.5, anchorX: -2);
        _tools.Nudge(layer, 1, -1);
        // A nudge moves 1 unit, or 10 with the large step: x ends at 1.235 + 1 = 2.235 and y at 20
        // - 1 + 10 = 29.
        _tools.Nudge(layer, 0, 1, largeStep: true);

        Assert.Equal((2.235, 29d, 1d, 50d), (layer.X, layer.Y, layer.Width, layer.Height));
        Assert.Equal((-90d, 1d, 0d, .5), (layer.Rotation, layer.Opacity, layer.AnchorX, layer.AnchorY));
        layer.IsLocked = true;
        // A locked layer ignores nudges.
        _tools.Nudge(layer, 5, 5);
        Assert.Equal(2.235, layer.X);
    }

    [Fact]
    public void ScaleCropFlipAndResetWithTheSnapshotTakenBefore()
    {
        var layer = new Layer { X = 30, Y = 40, Width = 200, Height = 100 };
        // The snapshot keeps its own crop values, because later crop changes do not show up in it.
        var before = _tools.Snapshot(layer);

        // With constrain on, the first factor applies to both axes and the 5 is ignored.
        _tools.Scale(layer, 2, 5, constrain: true);
        // Each crop side is clamped between 0 and 0.95 and rounded to three decimals.
        _tools.Crop(layer, -1, 0.2, 2, 0.12345);
        _tools.Flip(layer, horizontal: true, vertical: false);

        Assert.Equal((2d, 2d, true, false), (layer.ScaleX, layer.ScaleY, layer.FlipX, layer.FlipY));
        Assert.Equal((0d, .2, .95, .123), (layer.Crop.Left, layer.Crop.Top, layer.Crop.Right, layer.Crop.Bottom));
        Assert.Equal(0d, before.Crop.Right);
        // Unconstrained scaling floors each axis at 0.01, even for negative input.
        _tools.Scale(layer, -3, 0, constrain: false);
        Assert.Equal((.01, .01), (layer.ScaleX, layer.ScaleY));

        // Reset restores scale, flip and crop but leaves position and size alone.
        _tools.Reset(layer);

        Assert.Equal((1d, 1d, false, 0d, 30d, 200d), (layer.ScaleX, layer.ScaleY, layer.FlipX, layer.Crop.Right, layer.X, layer.Width));
    }

    [Theory]
    [InlineData("left", 0, 40)]
    [InlineData("CENTER", 860, 40)]
    [InlineData("right", 1720, 40)]
    [InlineData("top", 30, 0)]
    [InlineData("middle", 30, 490)]
    [InlineData("bottom", 30, 980)]
    [InlineData("diagonal", 30, 40)]
    public void AlignMovesUnlockedLayersToTheCanvas(string mode, double x, double y)
    {
        var layer = new Layer { X = 30, Y = 40, Width = 200, Height = 100 };
        var locked = new Layer { X = 30, Y = 40, Width = 200, Height = 100, IsLocked = true };

        // On a 1920 by 1080 canvas, a 200 by 100 layer centres at (1920 - 200) / 2 = 860 and sits
        // in the middle at (1080 - 100) / 2 = 490. Modes ignore case, an unknown mode leaves the
        // layer where it is, and the locked layer never moves.
        _tools.Align([layer, locked], mode, 1920, 1080);

        Assert.Equal((x, y), (layer.X, layer.Y));
        Assert.Equal((30d, 40d), (locked.X, locked.Y));
    }

    [Fact]
    public void DistributeSpacesInnerLayersAndMatchSizeCopiesTheFirstLayersSize()
    {
        var (a, b, c) = (new Layer { X = 300, Y = 9 }, new Layer { X = 0, Y = 0, Width = 80, Height = 40 }, new Layer { X = 50, Y = 100, IsLocked = true });

        // The outermost layers, b at 0 and a at 300, stay where they are, and the inner one moves
        // to the midpoint, 150.
        _tools.Distribute([a, b, c], "Horizontal");
        Assert.Equal((300d, 0d, 150d), (a.X, b.X, c.X));
        // Vertically, b at 0 and c at 100 are the ends, so a moves to 50.
        _tools.Distribute([a, b, c], "vertical");
        Assert.Equal(50d, a.Y);
        // With only two layers there is no inner layer to space, so nothing moves.
        _tools.Distribute([a, b], "Horizontal");
        Assert.Equal(300d, a.X);

        // The first listed layer is the reference: a takes b's 80 by 40, while the locked c keeps
        // its zero width.
        _tools.MatchSize([b, a, c]);

        Assert.Equal((80d, 40d, 0d), (a.Width, a.Height, c.Width));
    }
}
