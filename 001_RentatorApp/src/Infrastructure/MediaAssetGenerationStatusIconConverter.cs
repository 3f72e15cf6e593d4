/*
 * Turns a media asset's generation status into a glyph string, with queued, generating and
 * downloading all sharing one glyph, and an empty string when no status is found or the status is
 * not recognized.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Rentator.Core.Studio;

namespace Rentator.App.Infrastructure;

public sealed class MediaAssetGenerationStatusIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not MediaAsset asset || !MediaAssetGenerationStatusReader.TryRead(asset, out var status))
            return "";

        return status.ToLowerInvariant() switch
        {
            "queued" or "generating" or "downloading" => "\uF110",
            "ready" => "\uF058",
            "failed" => "\uF057",
            _ => "",
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
