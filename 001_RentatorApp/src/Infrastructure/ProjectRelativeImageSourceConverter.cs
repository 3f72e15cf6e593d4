/*
 * Multi-binding converters that turn a media path and a project folder into an image, an
 * optionally color-keyed image, or an aspect-correct width for a given height. All three load
 * through ProjectImageCache, and the color-key variant hands the loaded bitmap to
 * TransparentColorKeyBitmapProcessor. Binding values are read by position, and missing positions
 * read as null so the defaults apply.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Rentator.App.Infrastructure;

public sealed class ProjectRelativeImageSourceConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var mediaPath = values.ElementAtOrDefault(0) as string;
        var projectFolder = values.ElementAtOrDefault(1) as string;
        return ProjectImageCache.Load(mediaPath, projectFolder);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        targetTypes.Select(_ => Binding.DoNothing).ToArray();
}

public sealed class TransparentColorImageSourceConverter : IMultiValueConverter
{
    /// <summary>
    /// Positions are 0 path, 1 project folder, 2 enabled flag, 3 key color text, 4 tolerance and 5
    /// softness; a missing or unreadable tolerance falls back to 0.08 and softness to 0.04.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var mediaPath = values.ElementAtOrDefault(0) as string;
        var projectFolder = values.ElementAtOrDefault(1) as string;
        var enabled = ReadBool(values.ElementAtOrDefault(2));
        var color = values.ElementAtOrDefault(3) as string;
        var tolerance = ReadDouble(values.ElementAtOrDefault(4), 0.08);
        var softness = ReadDouble(values.ElementAtOrDefault(5), 0.04);
        return TransparentColorKeyBitmapProcessor.Apply(ProjectImageCache.Load(mediaPath, projectFolder), enabled, color, tolerance, softness);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        targetTypes.Select(_ => Binding.DoNothing).ToArray();

    private static bool ReadBool(object? value) => value switch
    {
        bool b => b,
        string s when bool.TryParse(s, out var b) => b,
        _ => false,
    };

    /// <summary>
    /// Numeric types are widened to double, and strings parse with the invariant culture so "0.1"
    /// reads the same in every locale; anything else returns the fallback.
    /// </summary>
    private static double ReadDouble(object? value, double fallback)
    {
        return value switch
        {
            double d => d,
            float f => f,
            decimal m => (double)m,
            int i => i,
            string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => fallback,
        };
    }
}

internal static class TransparentColorKeyBitmapProcessor
{
    /// <summary>
    /// Equals sqrt(3 × 255²), the RGB distance from black to white, so dividing by it puts every
    /// color distance in the range 0 to 1.
    /// </summary>
    private const double MaxColorDistance = 441.6729559300637;
    /// <summary>
    /// The table holds each source bitmap weakly, so its cached variants live only while that
    /// source is still referenced elsewhere.
    /// </summary>
    private static readonly ConditionalWeakTable<BitmapSource, Dictionary<string, BitmapSource>> Cache = [];

    public static BitmapSource? Apply(BitmapSource? source, Rentator.Core.Studio.TransparentColorKeySettings? key) =>
        Apply(source, key?.IsEnabled ?? false, key?.Color, key?.Tolerance ?? 0.08, key?.Softness ?? 0.04);

    public static BitmapSource? Apply(BitmapSource? source, bool isEnabled, string? color, double tolerance, double softness)
    {
        if (source is null || !isEnabled || !TryParseColor(color, out var keyColor)) return source;
        tolerance = Math.Clamp(tolerance, 0, 1);
        softness = Math.Clamp(softness, 0, 1);
        // The key joins the ARGB hex with tolerance and softness rounded to four decimals, e.g.
        // FF00FF00|0.08|0.04; settings that differ only past the fourth decimal share an entry.
        var cacheKey = FormattableString.Invariant($"{keyColor.A:X2}{keyColor.R:X2}{keyColor.G:X2}{keyColor.B:X2}|{tolerance:0.####}|{softness:0.####}");
        var perSource = Cache.GetValue(source, _ => new Dictionary<string, BitmapSource>(StringComparer.Ordinal));
        // The lock guards the per-source dictionary. Because the bitmap is computed under the
        // lock, a second caller with the same key waits and then reuses the result.
        lock (perSource)
        {
            if (perSource.TryGetValue(cacheKey, out var cached)) return cached;
            var result = ApplyColorKey(source, keyColor, tolerance, softness);
            // Memory stays bounded because all entries are cleared once four variants exist,
            // rather than one being evicted.
            if (perSource.Count >= 4) perSource.Clear();
            perSource[cacheKey] = result;
            return result;
        }
    }

    private static BitmapSource ApplyColorKey(BitmapSource source, Color keyColor, double tolerance, double softness)
    {
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        var stride = width * 4;
        var pixels = new byte[stride * height];
        converted.CopyPixels(pixels, stride, 0);
        for (var index = 0; index < pixels.Length; index += 4)
        {
            byte blue = pixels[index], green = pixels[index + 1], red = pixels[index + 2];
            // Example: with key 00FF00, a pure green pixel has distance 0 and becomes fully
            // transparent, while pure red has distance sqrt(255²+255²)/441.67 ≈ 0.816, well
            // outside the default band.
            var distance = Math.Sqrt(Math.Pow(red - keyColor.R, 2) + Math.Pow(green - keyColor.G, 2) + Math.Pow(blue - keyColor.B, 2)) / MaxColorDistance;
            if (distance <= tolerance) pixels[index + 3] = 0;
            else if (softness > 0 && distance < tolerance + softness)
            {
                // Inside the soft band alpha scales linearly. With tolerance 0.08, softness 0.04
                // and distance 0.10 the factor is 0.5, so alpha 255 becomes 127.5, which rounds to
                // even as 128.
                var alphaFactor = Math.Clamp((distance - tolerance) / softness, 0, 1);
                pixels[index + 3] = (byte)Math.Clamp(Math.Round(pixels[index + 3] * alphaFactor), 0, 255);
            }
        }
        // The pixels are written back at 96 DPI in Bgra32, and freezing the result lets it be used
        // from threads other than the one that created it.
        var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Accepts 6 or 8 hex digits, optionally prefixed by '#' or '0x'; six digits get an opaque FF
    /// alpha, so "#00FF00" parses as FF00FF00, and any other length fails.
    /// </summary>
    private static bool TryParseColor(string? value, out Color color)
    {
        color = Colors.Transparent;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim();
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text[2..];
        else if (text.StartsWith('#')) text = text[1..];
        if (text.Length == 6) text = "FF" + text;
        return text.Length == 8 &&
            byte.TryParse(text[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var alpha) &&
            byte.TryParse(text.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var red) &&
            byte.TryParse(text.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var green) &&
            byte.TryParse(text.Substring(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var blue) &&
            (color = Color.FromArgb(alpha, red, green, blue)) == color;
    }
}

public sealed class ProjectRelativeImageAspectWidthConverter : IMultiValueConverter
{
    /// <summary>
    /// values[0] and values[1] are the path and folder, and the converter parameter gives the
    /// height, defaulting to 32. A 1920×1080 image at height 32 gives about 56.9, never less than
    /// 1; with no image or a zero dimension the result is 0.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var mediaPath = values.ElementAtOrDefault(0) as string;
        var projectFolder = values.ElementAtOrDefault(1) as string;
        var height = ReadDouble(parameter, 32);
        var image = ProjectImageCache.Load(mediaPath, projectFolder);
        if (image is null || image.PixelWidth <= 0 || image.PixelHeight <= 0)
            return 0d;
        return Math.Max(1d, image.PixelWidth * height / image.PixelHeight);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        targetTypes.Select(_ => Binding.DoNothing).ToArray();

    private static double ReadDouble(object? value, double fallback) => value switch
    {
        double d => d,
        float f => f,
        decimal m => (double)m,
        int i => i,
        string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
        _ => fallback,
    };
}
