/*
 * Builds a diagonal gradient brush for a timeline preview frame, cycling through six dark base
 * colors by index and crossing each with the same translucent blue band.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Rentator.App.Infrastructure;

public sealed class TimelinePreviewFrameBrushConverter : IValueConverter
{
    private static readonly Color[] FrameColors =
    [
        Color.FromRgb(35, 49, 62),
        Color.FromRgb(45, 73, 83),
        Color.FromRgb(31, 62, 78),
        Color.FromRgb(56, 71, 82),
        Color.FromRgb(42, 86, 78),
        Color.FromRgb(29, 57, 72),
    ];

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Accepts an int or an integer string in the invariant culture; anything else uses index
        // 0.
        var index = value switch
        {
            int intValue => intValue,
            string text when int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => 0,
        };

        // Math.Abs keeps negative indexes in range, so index 7 and index -7 both pick the second
        // color.
        var color = FrameColors[Math.Abs(index) % FrameColors.Length];
        var diagonal = Color.FromArgb(180, 78, 161, 211);
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
        };
        // The base color holds solid up to 0.58, switches to the blue band from 0.62, then fades
        // toward the base color at alpha 220 in the bottom-right corner.
        brush.GradientStops.Add(new GradientStop(color, 0));
        brush.GradientStops.Add(new GradientStop(color, 0.58));
        brush.GradientStops.Add(new GradientStop(diagonal, 0.62));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(220, color.R, color.G, color.B), 1));
        return brush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
