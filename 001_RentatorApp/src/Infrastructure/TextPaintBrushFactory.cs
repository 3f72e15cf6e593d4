using System.Windows;
using System.Windows.Media;
using Rentator.Core.Studio;

namespace Rentator.App.Infrastructure;

/// <summary>
/// Turns a <see cref="TextPaint"/> into a frozen WPF brush. Kinds are Solid, Linear (a gradient
/// from the primary to the secondary colour along <see cref="TextPaint.GradientAngle"/>, in degrees
/// clockwise from the +x axis) and Radial (primary at the centre, secondary at the corners), the
/// same rules the export compositor paints by.
/// </summary>
public static class TextPaintBrushFactory
{
    /// <summary>Distance from the centre to a corner of the unit box, where Radial reaches the secondary colour.</summary>
    private const double RadialRadius = 0.70710678118;

    /// <summary>
    /// Without a paint, or with a paint whose primary colour can't be read, the primary colour is
    /// <paramref name="primaryFallbackColor"/>, and <paramref name="defaultColor"/> when that can't
    /// be read either. A secondary colour that can't be read repeats the primary.
    /// </summary>
    public static Brush Create(TextPaint? paint, string primaryFallbackColor, string defaultColor)
    {
        var primary = TryParseColor(paint?.PrimaryColor)
            ?? TryParseColor(primaryFallbackColor)
            ?? TryParseColor(defaultColor)
            ?? Colors.Transparent;
        var kind = NormalizeKind(paint?.Kind);
        if (paint is null || kind == "Solid")
            return Freeze(new SolidColorBrush(primary));

        var secondary = TryParseColor(paint.SecondaryColor) ?? primary;
        if (kind == "Radial")
        {
            return Freeze(new RadialGradientBrush(primary, secondary)
            {
                Center = new Point(0.5, 0.5),
                GradientOrigin = new Point(0.5, 0.5),
                RadiusX = RadialRadius,
                RadiusY = RadialRadius,
            });
        }

        // Start and end sit half a unit either side of the centre along the angle, so the colour at
        // a point is its projection onto that direction. Example: 0 degrees runs left to right, 90
        // runs top to bottom.
        var radians = paint.GradientAngle * Math.PI / 180d;
        var dx = Math.Cos(radians) / 2;
        var dy = Math.Sin(radians) / 2;
        return Freeze(new LinearGradientBrush(primary, secondary, new Point(0.5 - dx, 0.5 - dy), new Point(0.5 + dx, 0.5 + dy)));
    }

    /// <summary>
    /// "linear" and "gradient" give Linear, "radial" gives Radial, anything else (blank included)
    /// Solid; case and surrounding spaces are ignored.
    /// </summary>
    public static string NormalizeKind(string? kind) => kind?.Trim().ToLowerInvariant() switch
    {
        "linear" or "gradient" => "Linear",
        "radial" => "Radial",
        _ => "Solid",
    };

    private static Color? TryParseColor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        try
        {
            return ColorConverter.ConvertFromString(value.Trim()) as Color?;
        }
        catch (FormatException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
