/*
 * Applies transform edits to Layer objects in place: numeric entry, nudges, scale, crop, flip,
 * alignment to the canvas, even spacing, size matching and reset. Values pass through Round, which
 * keeps three decimals with midpoints away from zero, and are clamped where a range applies.
 * ApplyNumeric (and so Nudge), Align and MatchSize skip locked layers; Scale, Crop, Flip,
 * Distribute and Reset change them anyway. Snapshot captures the current values into a separate
 * TransformSnapshot.
 */
namespace Rentator.Core.Studio;

/// <summary>
/// Direct and numeric transform tools: snapshotting, nudging, scaling,
/// cropping, flipping, aligning, distributing, matching sizes, and resetting
/// layer transforms.
/// </summary>
public sealed class TransformToolService
{
    public TransformSnapshot Snapshot(Layer layer)
    {
        return new TransformSnapshot
        {
            LayerId = layer.Id,
            X = layer.X,
            Y = layer.Y,
            Width = layer.Width,
            Height = layer.Height,
            ScaleX = layer.ScaleX,
            ScaleY = layer.ScaleY,
            Rotation = layer.Rotation,
            Opacity = layer.Opacity,
            FlipX = layer.FlipX,
            FlipY = layer.FlipY,
            AnchorX = layer.AnchorX,
            AnchorY = layer.AnchorY,
            Crop = new CropBounds { Left = layer.Crop.Left, Top = layer.Crop.Top, Right = layer.Crop.Right, Bottom = layer.Crop.Bottom },
        };
    }

    /// <summary>
    /// Sets specific transform values on a layer directly (numeric panel
    /// input). Only supplied values change; rotation is reduced modulo 360
    /// degrees, opacity kept within 0–1, and anchor within 0–1.
    /// </summary>
    public void ApplyNumeric(
        Layer layer,
        double? x = null,
        double? y = null,
        double? width = null,
        double? height = null,
        double? rotation = null,
        double? opacity = null,
        double? anchorX = null,
        double? anchorY = null)
    {
        // A locked layer keeps every value, even ones that were supplied.
        if (layer.IsLocked)
        {
            return;
        }

        if (x.HasValue) { layer.X = Round(x.Value); }
        if (y.HasValue) { layer.Y = Round(y.Value); }
        // Width and height never go below 1.
        if (width.HasValue) { layer.Width = Math.Max(1, Round(width.Value)); }
        if (height.HasValue) { layer.Height = Math.Max(1, Round(height.Value)); }
        // C# % keeps the sign, so −450 becomes −90 and 720 becomes 0. The result lies strictly
        // between −360 and 360.
        if (rotation.HasValue) { layer.Rotation = Round(rotation.Value % 360); }
        if (opacity.HasValue) { layer.Opacity = Math.Clamp(Round(opacity.Value), 0, 1); }
        if (anchorX.HasValue) { layer.AnchorX = Math.Clamp(Round(anchorX.Value), 0, 1); }
        if (anchorY.HasValue) { layer.AnchorY = Math.Clamp(Round(anchorY.Value), 0, 1); }
    }

    /// <summary>
    /// Moves a layer by one step in each direction. A large step moves ten
    /// units instead of one (matching common arrow-key nudge behavior).
    /// </summary>
    public void Nudge(Layer layer, double x, double y, bool largeStep = false)
    {
        var step = largeStep ? 10.0 : 1.0;
        // Routed through ApplyNumeric, so locked layers stay put and the result is rounded. The
        // direction values multiply the step: x −1 with largeStep moves 10 units left.
        ApplyNumeric(layer, x: layer.X + x * step, y: layer.Y + y * step);
    }

    public void Scale(Layer layer, double scaleX, double scaleY, bool constrain)
    {
        if (constrain)
        {
            // Constrained scaling copies scaleX into scaleY; the given scaleY is ignored.
            scaleY = scaleX;
        }

        // A floor of 0.01 keeps scale positive. There is no lock check.
        layer.ScaleX = Round(Math.Max(0.01, scaleX));
        layer.ScaleY = Round(Math.Max(0.01, scaleY));
    }

    public void Crop(Layer layer, double left, double top, double right, double bottom)
    {
        // Each side is a fraction clamped separately to 0–0.95; the sides are not checked against
        // each other.
        layer.Crop.Left = Math.Clamp(Round(left), 0, 0.95);
        layer.Crop.Top = Math.Clamp(Round(top), 0, 0.95);
        layer.Crop.Right = Math.Clamp(Round(right), 0, 0.95);
        layer.Crop.Bottom = Math.Clamp(Round(bottom), 0, 0.95);
    }

    public void Flip(Layer layer, bool horizontal, bool vertical)
    {
        if (horizontal)
        {
            layer.FlipX = !layer.FlipX;
        }
        if (vertical)
        {
            layer.FlipY = !layer.FlipY;
        }
    }

    public void Align(IEnumerable<Layer> layers, string mode, double canvasWidth, double canvasHeight)
    {
        // Locked layers are skipped. Each layer aligns to the canvas, not to the others.
        foreach (var layer in layers.Where(layer => !layer.IsLocked))
        {
            // The mode is matched case-insensitively, and unknown modes change nothing. Left and
            // top assign 0 directly; the others go through Round.
            switch (mode.ToLowerInvariant())
            {
                case "left":
                    layer.X = 0;
                    break;
                case "center":
                    layer.X = Round((canvasWidth - layer.Width) / 2);
                    break;
                case "right":
                    layer.X = Round(canvasWidth - layer.Width);
                    break;
                case "top":
                    layer.Y = 0;
                    break;
                case "middle":
                    layer.Y = Round((canvasHeight - layer.Height) / 2);
                    break;
                case "bottom":
                    layer.Y = Round(canvasHeight - layer.Height);
                    break;
            }
        }
    }

    /// <summary>
    /// Spaces layers evenly along an axis, keeping the first and last layer
    /// fixed. Fewer than three layers are left unchanged.
    /// </summary>
    public void Distribute(IReadOnlyList<Layer> layers, string axis)
    {
        if (layers.Count < 3)
        {
            return;
        }

        // Any axis other than "Vertical" is treated as horizontal. Layers are sorted by position,
        // not list order, and locks are not checked.
        var ordered = axis.Equals("Vertical", StringComparison.OrdinalIgnoreCase)
            ? layers.OrderBy(layer => layer.Y).ToList()
            : layers.OrderBy(layer => layer.X).ToList();
        var start = axis.Equals("Vertical", StringComparison.OrdinalIgnoreCase) ? ordered[0].Y : ordered[0].X;
        var end = axis.Equals("Vertical", StringComparison.OrdinalIgnoreCase) ? ordered[^1].Y : ordered[^1].X;
        // Top-left positions are spaced evenly, not the gaps between layers. For x 0, 50 and 300
        // the step is 150, so the middle layer moves to 150.
        var step = (end - start) / (ordered.Count - 1);
        for (var index = 1; index < ordered.Count - 1; index++)
        {
            if (axis.Equals("Vertical", StringComparison.OrdinalIgnoreCase))
            {
                ordered[index].Y = Round(start + step * index);
            }
            else
            {
                ordered[index].X = Round(start + step * index);
            }
        }
    }

    public void MatchSize(IReadOnlyList<Layer> layers)
    {
        if (layers.Count < 2)
        {
            return;
        }

        // The first layer sets the size even if it is locked; locked layers after it keep their
        // own size.
        var source = layers[0];
        foreach (var layer in layers.Skip(1).Where(layer => !layer.IsLocked))
        {
            layer.Width = source.Width;
            layer.Height = source.Height;
        }
    }

    public void Reset(Layer layer)
    {
        // Position and size are untouched, and the anchor returns to the center.
        layer.ScaleX = 1;
        layer.ScaleY = 1;
        layer.Rotation = 0;
        layer.Opacity = 1;
        layer.FlipX = false;
        layer.FlipY = false;
        layer.Crop = new CropBounds();
        layer.AnchorX = 0.5;
        layer.AnchorY = 0.5;
    }

    /// <summary>
    /// 0.0005 rounds to 0.001, and −0.0005 to −0.001.
    /// </summary>
    private static double Round(double value) => Math.Round(value, 3, MidpointRounding.AwayFromZero);
}
